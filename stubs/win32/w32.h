/* Stands in for nothing itself: the Windows types and the UTF-16 and /proc helpers that the
   stand-ins for the Windows system DLLs (kernel32, ntdll, shell32, ...) share. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;
typedef intptr_t HANDLE;

/* Windows error codes go to errno, which Mono returns as the last Win32 error (SetLastError=true). */
#define FAIL(code) (errno = (code), 0)

/* UTF-16 (n units, or up to NUL when n < 0) to a malloc'd UTF-8 string. */
static inline char *w2u(const WCHAR *w, int n)
{
    if (n < 0) for (n = 0; w && w[n]; n++) ;
    char *s = malloc(n * 3 + 1), *d = s;
    for (int i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *d++ = c;
        else if (c < 0x800) { *d++ = 0xC0 | c >> 6; *d++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *d++ = 0xE0 | c >> 12; *d++ = 0x80 | (c >> 6 & 63); *d++ = 0x80 | (c & 63); }
        else { *d++ = 0xF0 | c >> 18; *d++ = 0x80 | (c >> 12 & 63); *d++ = 0x80 | (c >> 6 & 63); *d++ = 0x80 | (c & 63); }
    }
    *d = 0;
    return s;
}

/* UTF-8 (n bytes, or up to NUL when n < 0) to UTF-16 in out (room for cap units, NUL included).
   Returns the units the whole text needs, without the NUL. */
static inline int u2w(const char *s, int n, WCHAR *out, int cap)
{
    const unsigned char *p = (const unsigned char *)s, *e = p + (n < 0 ? strlen(s) : (size_t)n);
    int k = 0;
    while (p < e) {
        uint32_t c = *p++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0, i = 0;
        if (c >= 0x80 && !more) c = 0xFFFD;
        else if (more) {
            for (c &= 0x3F >> more; i < more && p < e && (*p & 0xC0) == 0x80; i++) c = c << 6 | (*p++ & 63);
            if (i < more || c > 0x10FFFF) c = 0xFFFD;
        }
        if (c >= 0x10000) {
            if (k + 2 < cap) { out[k] = 0xD800 + ((c - 0x10000) >> 10); out[k + 1] = 0xDC00 + (c & 0x3FF); }
            k += 2;
        } else { if (k + 1 < cap) out[k] = c; k++; }
    }
    if (cap > 0) out[k < cap ? k : cap - 1] = 0;
    return k;
}

/* Reads a small /proc file into buf; returns the bytes read (0 when unreadable). */
static inline int slurp(const char *path, char *buf, int cap)
{
    FILE *f = fopen(path, "re");
    if (!f) return 0;
    int n = fread(buf, 1, cap - 1, f);
    fclose(f);
    buf[n] = 0;
    return n;
}

/* Windows-style image name of a process: its command name plus ".exe" (Windows' view of a
   program), from /proc/<pid>/comm, or argv[0]'s file name when comm was cut to 15 characters. */
static inline void proc_exe_name(int pid, char *out, int cap)
{
    char path[64], comm[256], cmd[4096];
    snprintf(path, sizeof path, "/proc/%d/comm", pid);
    int n = slurp(path, comm, sizeof comm);
    while (n > 0 && comm[n - 1] == '\n') comm[--n] = 0;
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    if (n == 15 && slurp(path, cmd, sizeof cmd) > 0) {
        char *b = strrchr(cmd, '/'); b = b ? b + 1 : cmd;
        if (!strncmp(b, comm, 15)) snprintf(comm, sizeof comm, "%.250s", b);
    }
    size_t l = strlen(comm);
    snprintf(out, cap, l > 4 && !strcasecmp(comm + l - 4, ".exe") ? "%s" : "%s.exe", comm);
}

/* Calls fn(pid, link target, arg) for every open file descriptor of every process it may see;
   when fn returns nonzero, goes on with the next process. */
static inline void each_proc_fd(int (*fn)(int, const char *, void *), void *arg)
{
    DIR *pd = opendir("/proc");
    struct dirent *p;
    while (pd && (p = readdir(pd))) {
        int pid = atoi(p->d_name);
        if (pid <= 0) continue;
        char dir[64], path[330], target[PATH_MAX];
        snprintf(dir, sizeof dir, "/proc/%d/fd", pid);
        DIR *fd = opendir(dir);
        struct dirent *f;
        int next = 0;
        while (fd && !next && (f = readdir(fd))) {
            if (f->d_name[0] == '.') continue;
            snprintf(path, sizeof path, "%s/%s", dir, f->d_name);
            ssize_t n = readlink(path, target, sizeof target - 1);
            if (n > 0) { target[n] = 0; next = fn(pid, target, arg); }
        }
        if (fd) closedir(fd);
    }
    if (pd) closedir(pd);
}
