/* Stands in for rstrtmgr.dll (Windows Restart Manager): which processes hold the registered
   files open, found by scanning /proc/<pid>/fd. */
#include "w32.h"
#include <pthread.h>

typedef struct { DWORD dwProcessId; DWORD ProcessStartTime[2]; } RM_UNIQUE_PROCESS;
typedef struct {
    RM_UNIQUE_PROCESS Process; WCHAR strAppName[256]; WCHAR strServiceShortName[64];
    int ApplicationType; DWORD AppStatus, TSSessionId; BOOL bRestartable;
} RM_PROCESS_INFO;
typedef struct { int used, n; char **files; int *pids, npids; } session;

static session ses[64];
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

DWORD RmStartSession(DWORD *h, DWORD flags, WCHAR *key)
{
    pthread_mutex_lock(&mu);
    int i = 0;
    while (i < 64 && ses[i].used) i++;
    if (i < 64) ses[i] = (session){ 1 };
    pthread_mutex_unlock(&mu);
    if (i == 64) return 353; /* ERROR_MAX_SESSIONS_REACHED */
    *h = i;
    char k[40];
    snprintf(k, sizeof k, "%08x%08x%08x%08x", i, (unsigned)getpid(), (unsigned)rand(), (unsigned)rand());
    u2w(k, 32, key, 33);
    return 0;
}

DWORD RmRegisterResources(DWORD h, unsigned nf, const WCHAR **files, unsigned na, void *apps, unsigned ns, const WCHAR **svc)
{
    if (h >= 64 || !ses[h].used) return 6;
    session *s = &ses[h];
    s->files = realloc(s->files, (s->n + nf) * sizeof *s->files);
    for (unsigned i = 0; i < nf; i++) {
        char *u = w2u(files[i], -1), *r = realpath(u, NULL);
        s->files[s->n++] = r ? (free(u), r) : u;
    }
    return 0;
}

static int holder(int pid, const char *target, void *a)
{
    session *s = a;
    for (int i = 0; i < s->n; i++)
        if (!strcmp(target, s->files[i])) {
            s->pids = realloc(s->pids, (s->npids + 1) * sizeof *s->pids);
            s->pids[s->npids++] = pid;
            return 1;
        }
    return 0;
}

DWORD RmGetList(DWORD h, DWORD *needed, DWORD *n, RM_PROCESS_INFO *info, DWORD *reasons)
{
    if (h >= 64 || !ses[h].used) return 6;
    session *s = &ses[h];
    s->npids = 0;
    each_proc_fd(holder, s);
    *needed = s->npids;
    if (reasons) *reasons = 0; /* RmRebootReasonNone */
    if (s->npids && (!info || *n < (DWORD)s->npids)) { *n = 0; return 234; } /* ERROR_MORE_DATA */
    for (int i = 0; i < s->npids; i++) {
        char name[260];
        memset(&info[i], 0, sizeof info[i]);
        info[i].Process.dwProcessId = s->pids[i];
        proc_exe_name(s->pids[i], name, sizeof name);
        u2w(name, -1, info[i].strAppName, 256);
        info[i].ApplicationType = 5; /* RmConsole */
        info[i].AppStatus = 1;       /* RmStatusRunning */
    }
    *n = s->npids;
    return 0;
}

DWORD RmEndSession(DWORD h)
{
    if (h >= 64 || !ses[h].used) return 6;
    for (int i = 0; i < ses[h].n; i++) free(ses[h].files[i]);
    free(ses[h].files);
    free(ses[h].pids);
    pthread_mutex_lock(&mu);
    ses[h] = (session){ 0 };
    pthread_mutex_unlock(&mu);
    return 0;
}
