/* Stands in for kernel32.dll (Windows): the functions memo_terminal calls. The process snapshot
   and OpenProcess read /proc; the pseudo console (ConPTY) runs the command line with /bin/sh -c on
   a real pty; pipes, processes and consoles live in this file's own handle table. */
#include "w32.h"
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <pty.h>
#include <signal.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <termios.h>
#include <time.h>

#define PID_HANDLE 0x40000000 /* OpenProcess gives PID_HANDLE + pid; ntdll reads the pid back */
#define LOCK pthread_mutex_lock(&mu)
#define UNLOCK pthread_mutex_unlock(&mu)

enum { H_PIPE = 1, H_PROC, H_THREAD, H_SNAP, H_PCON };
typedef struct { HANDLE h; int type, fd, busy, dead; void *p; } ent;
typedef struct { pid_t pid; int done, code, killed, refs; } proc;
typedef struct { int m, s, in, out, wr, ww, refs; pid_t sid; char name[128]; } pcon;
typedef struct { int n, i; struct { DWORD pid, ppid, threads; char name[260]; } e[]; } snap;
typedef struct { int16_t X, Y; } COORD;
typedef struct { DWORD n, used; struct { uintptr_t attr; void *val; size_t size; } e[]; } attrs;
typedef struct {
    DWORD cb; WCHAR *res, *desk, *title; DWORD x, y, xs, ys, xc, yc, fill, flags;
    uint16_t show, cbr2; void *r2; HANDLE in, out, err; attrs *list;
} STARTUPINFOEXW;
typedef struct { HANDLE proc, thread; DWORD pid, tid; } PROCESS_INFORMATION;
typedef struct {
    DWORD dwSize, cntUsage, th32ProcessID; uintptr_t th32DefaultHeapID;
    DWORD th32ModuleID, cntThreads, th32ParentProcessID; int32_t pcPriClassBase; DWORD dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;

static ent tab[1024];
static HANDLE next_h = 4; /* handle values are never reused */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;

static HANDLE h_new(int type, int fd, void *p) /* with mu held */
{
    for (int i = 0; i < 1024; i++)
        if (!tab[i].h) { tab[i] = (ent){ next_h, type, fd, 0, 0, p }; next_h += 4; return tab[i].h; }
    return FAIL(4);
}
static ent *h_get(HANDLE h, int type)
{
    for (int i = 0; h && i < 1024; i++)
        if (tab[i].h == h && !tab[i].dead && (tab[i].type == type || !type)) return &tab[i];
    return NULL;
}
static void proc_unref(proc *p) { if (!--p->refs) free(p); }
static void pcon_unref(pcon *c)
{
    if (--c->refs) return;
    int fds[] = { c->m, c->s, c->in, c->out, c->wr, c->ww };
    for (int i = 0; i < 6; i++) if (fds[i] >= 0) close(fds[i]);
    free(c);
}
static void spawn(void *(*fn)(void *), void *arg) /* detached, with signals left to Mono's threads */
{
    pthread_t t; sigset_t all, old;
    sigfillset(&all);
    pthread_sigmask(SIG_SETMASK, &all, &old);
    pthread_create(&t, NULL, fn, arg);
    pthread_detach(t);
    pthread_sigmask(SIG_SETMASK, &old, NULL);
}

BOOL CloseHandle(HANDLE h)
{
    if (h > PID_HANDLE && h < PID_HANDLE + (1 << 22)) return 1;
    LOCK;
    ent *e = h_get(h, 0);
    if (e && e->type == H_PCON) e = NULL;
    if (e && e->busy) e->dead = 1;
    else if (e) {
        if (e->type == H_PIPE) close(e->fd);
        if (e->type == H_PROC) proc_unref(e->p);
        if (e->type == H_SNAP) free(e->p);
        e->h = 0;
    }
    UNLOCK;
    return e ? 1 : FAIL(6);
}

void *LocalFree(void *p) { free(p); return NULL; }

HANDLE OpenProcess(DWORD rights, BOOL inherit, int pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && pid < (1 << 22) && !access(path, F_OK) ? PID_HANDLE + pid : FAIL(87);
}

/* ---- process snapshot ---- */
HANDLE CreateToolhelp32Snapshot(DWORD flags, DWORD pid)
{
    DIR *d = opendir("/proc");
    if (!d) return (HANDLE)FAIL(5) - 1;
    snap *s = calloc(1, sizeof *s);
    int cap = 0;
    struct dirent *de;
    while ((de = readdir(d))) {
        int id = atoi(de->d_name), ppid = 0;
        long thr = 1;
        char path[64], buf[1024], *q;
        snprintf(path, sizeof path, "/proc/%d/stat", id);
        if (id <= 0 || !slurp(path, buf, sizeof buf) || !(q = strrchr(buf, ')'))) continue;
        sscanf(q + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %ld", &ppid, &thr);
        if (s->n == cap) s = realloc(s, sizeof *s + (cap = cap ? cap * 2 : 256) * sizeof s->e[0]);
        s->e[s->n].pid = id; s->e[s->n].ppid = ppid; s->e[s->n].threads = thr;
        proc_exe_name(id, s->e[s->n++].name, 260);
    }
    closedir(d);
    LOCK;
    HANDLE h = h_new(H_SNAP, -1, s);
    UNLOCK;
    if (!h) free(s);
    return h ? h : -1;
}

static BOOL snap_entry(HANDLE h, PROCESSENTRY32W *pe, int first)
{
    if (!pe || pe->dwSize < sizeof *pe) return FAIL(24);
    LOCK;
    ent *e = h_get(h, H_SNAP);
    snap *s = e ? e->p : NULL;
    if (s && first) s->i = 0;
    int ok = s && s->i < s->n;
    if (ok) {
        memset((char *)pe + 4, 0, sizeof *pe - 4);
        pe->th32ProcessID = s->e[s->i].pid;
        pe->th32ParentProcessID = s->e[s->i].ppid;
        pe->cntThreads = s->e[s->i].threads;
        pe->pcPriClassBase = 8;
        u2w(s->e[s->i++].name, -1, pe->szExeFile, 260);
    }
    UNLOCK;
    return ok ? 1 : FAIL(s ? 18 : 6);
}
BOOL Process32FirstW(HANDLE h, PROCESSENTRY32W *pe) { return snap_entry(h, pe, 1); }
BOOL Process32NextW(HANDLE h, PROCESSENTRY32W *pe) { return snap_entry(h, pe, 0); }

/* ---- pipes ---- */
BOOL CreatePipe(HANDLE *r, HANDLE *w, void *sa, DWORD size)
{
    int p[2];
    if (pipe2(p, O_CLOEXEC)) return FAIL(8);
    LOCK;
    *r = h_new(H_PIPE, p[0], NULL);
    *w = h_new(H_PIPE, p[1], NULL);
    UNLOCK;
    return 1;
}

static int io_begin(HANDLE h, int *fd)
{
    LOCK;
    ent *e = h_get(h, H_PIPE);
    if (e) { e->busy++; *fd = e->fd; }
    UNLOCK;
    return e ? (int)(e - tab) : -1;
}
static void io_end(int i)
{
    LOCK;
    if (!--tab[i].busy && tab[i].dead) { close(tab[i].fd); tab[i].h = 0; tab[i].dead = 0; }
    UNLOCK;
}

BOOL ReadFile(HANDLE h, void *buf, DWORD n, DWORD *got, void *ov)
{
    int fd, i = io_begin(h, &fd);
    ssize_t r = -1;
    if (got) *got = 0;
    if (i < 0) return FAIL(6);
    do r = read(fd, buf, n); while (r < 0 && errno == EINTR);
    io_end(i);
    if (r > 0 && got) *got = r;
    return r > 0 || (r == 0 && n == 0) ? 1 : FAIL(109); /* ERROR_BROKEN_PIPE */
}

static int put(int fd, const char *b, size_t n)
{
    while (n > 0) {
        ssize_t w = write(fd, b, n);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) return 0;
        b += w; n -= w;
    }
    return 1;
}

BOOL WriteFile(HANDLE h, const void *buf, DWORD n, DWORD *put_n, void *ov)
{
    int fd, i = io_begin(h, &fd), ok;
    if (put_n) *put_n = 0;
    if (i < 0) return FAIL(6);
    ok = put(fd, buf, n);
    io_end(i);
    if (ok && put_n) *put_n = n;
    return ok ? 1 : FAIL(232); /* ERROR_NO_DATA: the pipe is being closed */
}

/* ---- pseudo console ---- */
static int readable(pcon *c, int fd) /* 0 once the console is being closed */
{
    struct pollfd p[2] = { { fd, POLLIN, 0 }, { c->wr, POLLIN, 0 } };
    while (poll(p, 2, -1) < 0) if (errno != EINTR) return 0;
    return !p[1].revents;
}
static void pump(pcon *c, int from, int to, int *own)
{
    char b[8192];
    ssize_t n;
    while (readable(c, from)) {
        if ((n = read(from, b, sizeof b)) < 0 && errno == EINTR) continue;
        if (n <= 0 || !put(to, b, n)) break;
    }
    LOCK;
    close(*own); *own = -1; /* the end this side owns: EOF for whoever reads or writes it */
    pcon_unref(c);
    UNLOCK;
}
static void *pump_in(void *a) { pcon *c = a; pump(c, c->in, c->m, &c->in); return NULL; }
static void *pump_out(void *a) { pcon *c = a; pump(c, c->m, c->out, &c->out); return NULL; }

int32_t CreatePseudoConsole(COORD size, HANDLE hin, HANDLE hout, DWORD flags, HANDLE *ph)
{
    struct winsize ws = { size.Y, size.X, 0, 0 };
    struct termios t;
    pcon *c = calloc(1, sizeof *c);
    int w[2] = { -1, -1 };
    LOCK;
    ent *ei = h_get(hin, H_PIPE), *eo = h_get(hout, H_PIPE);
    c->in = ei ? fcntl(ei->fd, F_DUPFD_CLOEXEC, 3) : -1;
    c->out = eo ? fcntl(eo->fd, F_DUPFD_CLOEXEC, 3) : -1;
    UNLOCK;
    c->m = c->s = -1;
    if (size.X <= 0 || size.Y <= 0 || c->in < 0 || c->out < 0 || pipe2(w, O_CLOEXEC)
        || openpty(&c->m, &c->s, c->name, NULL, &ws)) {
        c->refs = 1; c->wr = w[0]; c->ww = w[1];
        pcon_unref(c);
        return (int32_t)0x80070057; /* E_INVALIDARG */
    }
    fcntl(c->m, F_SETFD, FD_CLOEXEC);
    fcntl(c->s, F_SETFD, FD_CLOEXEC);
    if (!tcgetattr(c->s, &t)) { t.c_iflag |= IUTF8; tcsetattr(c->s, TCSANOW, &t); }
    c->wr = w[0]; c->ww = w[1]; c->refs = 3;
    LOCK;
    *ph = h_new(H_PCON, -1, c);
    UNLOCK;
    spawn(pump_in, c);
    spawn(pump_out, c);
    return 0;
}

int32_t ResizePseudoConsole(HANDLE h, COORD size)
{
    struct winsize ws = { size.Y, size.X, 0, 0 };
    LOCK;
    ent *e = h_get(h, H_PCON);
    int ok = e && size.X > 0 && size.Y > 0 && !ioctl(((pcon *)e->p)->m, TIOCSWINSZ, &ws);
    UNLOCK;
    return ok ? 0 : (int32_t)0x80070057;
}

/* Ends the console: its processes get a hang-up, both pumps stop and close their pipe ends. */
void ClosePseudoConsole(HANDLE h)
{
    LOCK;
    ent *e = h_get(h, H_PCON);
    if (e) {
        pcon *c = e->p;
        e->h = 0;
        if (c->sid > 0) kill(-c->sid, SIGHUP);
        close(c->ww); c->ww = -1;
        pcon_unref(c);
    }
    UNLOCK;
}

/* ---- process attribute list (only the pseudo console attribute is read) ---- */
BOOL InitializeProcThreadAttributeList(attrs *l, DWORD count, DWORD flags, size_t *size)
{
    size_t need = sizeof(attrs) + count * sizeof l->e[0];
    if (!l || *size < need) { *size = need; return FAIL(122); }
    l->n = count; l->used = 0;
    return 1;
}
BOOL UpdateProcThreadAttribute(attrs *l, DWORD flags, uintptr_t attr, void *val, size_t size, void *prev, size_t *ret)
{
    if (l->used >= l->n) return FAIL(122);
    l->e[l->used].attr = attr; l->e[l->used].val = val; l->e[l->used++].size = size;
    return 1;
}
void DeleteProcThreadAttributeList(attrs *l) { (void)l; }

/* ---- processes ---- */
static void *reaper(void *a)
{
    proc *p = a;
    int st = 0;
    pid_t r;
    do r = waitpid(p->pid, &st, 0); while (r < 0 && errno == EINTR);
    LOCK;
    if (!p->killed) p->code = r < 0 ? 0 : WIFEXITED(st) ? WEXITSTATUS(st) : 128 + WTERMSIG(st);
    p->done = 1;
    pthread_cond_broadcast(&cv);
    proc_unref(p);
    UNLOCK;
    return NULL;
}

/* The environment for execve: a Windows block (UTF-16 with CREATE_UNICODE_ENVIRONMENT, else
   8-bit; "k=v\0...\0\0") or this process's own; TERM is added, as a console speaks xterm. */
static char **make_env(const void *blk, int wide)
{
    extern char **environ;
    char **v = NULL;
    int n = 0, term = 0;
    for (int i = 0;; i++) {
        char *s;
        if (!blk) { if (!environ[i]) break; s = strdup(environ[i]); }
        else if (wide) {
            const WCHAR *w = blk;
            if (!*w) break;
            s = w2u(w, -1);
            while (*w++) ;
            blk = w;
        } else {
            const char *a = blk;
            if (!*a) break;
            s = strdup(a);
            blk = a + strlen(a) + 1;
        }
        if (*s == '=') { free(s); continue; } /* Windows' hidden per-drive entries */
        term |= !strncmp(s, "TERM=", 5);
        v = realloc(v, (n + 3) * sizeof *v);
        v[n++] = s;
    }
    if (!v) v = malloc(3 * sizeof *v);
    if (!term) v[n++] = strdup("TERM=xterm-256color");
    v[n] = NULL;
    return v;
}

BOOL CreateProcessW(const WCHAR *app, WCHAR *cmdline, void *pa, void *ta, BOOL inherit, DWORD flags,
                    void *env, const WCHAR *dir, STARTUPINFOEXW *si, PROCESS_INFORMATION *pi)
{
    pcon *c = NULL;
    struct stat st;
    LOCK;
    for (DWORD i = 0; (flags & 0x80000) && si->list && i < si->list->used; i++) {
        ent *e = si->list->e[i].attr == 0x20016 ? h_get((HANDLE)si->list->e[i].val, H_PCON) : NULL;
        if (e) { c = e->p; c->refs++; }
    }
    int tty = c ? c->s : -1;
    UNLOCK;
    char *cmd = w2u(cmdline && *cmdline ? cmdline : app, -1), *cwd = dir ? w2u(dir, -1) : NULL;
    char **envp = make_env(env, flags & 0x400), *argv[] = { "/bin/sh", "-c", cmd, NULL };
    pid_t pid = -1;
    int err = cwd && (stat(cwd, &st) || !S_ISDIR(st.st_mode)) ? 267 : 0; /* ERROR_DIRECTORY */
    if (!err && (pid = fork()) == 0) {
        struct sigaction dfl = { .sa_handler = SIG_DFL };
        sigset_t none;
        sigemptyset(&none);
        for (int s = 1; s < NSIG; s++) sigaction(s, &dfl, NULL);
        sigprocmask(SIG_SETMASK, &none, NULL);
        if (c) {
            setsid();
            if (tty < 0) tty = open(c->name, O_RDWR);
            ioctl(tty, TIOCSCTTY, 0);
            dup2(tty, 0); dup2(tty, 1); dup2(tty, 2);
        }
        if (syscall(SYS_close_range, 3, ~0U, 0)) for (int fd = 3; fd < 65536; fd++) close(fd);
        if (cwd && chdir(cwd)) _exit(127);
        execve(argv[0], argv, envp);
        _exit(127);
    }
    if (pid < 0 && !err) err = 8;
    for (char **e = envp; *e; e++) free(*e);
    free(envp); free(cmd); free(cwd);
    LOCK;
    if (c) {
        if (pid > 0 && !c->sid) c->sid = pid;
        if (pid > 0 && c->s >= 0) { close(c->s); c->s = -1; } /* the child holds the pty now */
        pcon_unref(c);
    }
    proc *p = NULL;
    if (pid > 0) {
        p = calloc(1, sizeof *p);
        p->pid = pid; p->refs = 2;
        pi->proc = h_new(H_PROC, -1, p);
        pi->thread = h_new(H_THREAD, -1, NULL);
        pi->pid = pi->tid = pid;
    }
    UNLOCK;
    if (p) spawn(reaper, p);
    return p ? 1 : FAIL(err);
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_sec += ms / 1000;
    if ((t.tv_nsec += ms % 1000 * 1000000L) >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
    LOCK;
    ent *e = h_get(h, H_PROC);
    if (!e) { UNLOCK; return FAIL(6) - 1; } /* WAIT_FAILED */
    proc *p = e->p;
    int rc = 0;
    p->refs++;
    while (!p->done && rc != ETIMEDOUT)
        rc = ms == 0xFFFFFFFF ? pthread_cond_wait(&cv, &mu) : pthread_cond_timedwait(&cv, &mu, &t);
    DWORD r = p->done ? 0 : 0x102; /* WAIT_OBJECT_0, WAIT_TIMEOUT */
    proc_unref(p);
    UNLOCK;
    return r;
}

BOOL GetExitCodeProcess(HANDLE h, DWORD *code)
{
    LOCK;
    ent *e = h_get(h, H_PROC);
    if (e) *code = ((proc *)e->p)->done ? ((proc *)e->p)->code : 259; /* STILL_ACTIVE */
    UNLOCK;
    return e ? 1 : FAIL(6);
}

BOOL TerminateProcess(HANDLE h, DWORD code)
{
    LOCK;
    ent *e = h_get(h, H_PROC);
    proc *p = e ? e->p : NULL;
    int ok = p && !p->done && !kill(p->pid, SIGKILL);
    if (ok) { p->killed = 1; p->code = code; }
    UNLOCK;
    return ok ? 1 : FAIL(p ? 5 : 6);
}
