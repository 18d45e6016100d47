/* Stands in for ntdll.dll (Windows): NtQueryInformationProcess for ProcessCommandLineInformation
   (60), the command line of a process: /proc/<pid>/cmdline quoted the Windows way, returned as a
   UNICODE_STRING followed by its text. The handle comes from OpenProcess in kernel32.c. */
#include "w32.h"

#define PID_HANDLE 0x40000000

/* Appends one argument quoted so that CommandLineToArgvW gives it back unchanged. */
static char *quote(char *d, const char *a)
{
    if (*a && !strpbrk(a, " \t\n\v\"")) return stpcpy(d, a);
    *d++ = '"';
    for (;;) {
        int bs = 0;
        while (*a == '\\') { a++; bs++; }
        int k = !*a ? bs * 2 : *a == '"' ? bs * 2 + 1 : bs;
        memset(d, '\\', k);
        d += k;
        if (!*a) break;
        *d++ = *a++;
    }
    *d++ = '"';
    return d;
}

int32_t NtQueryInformationProcess(HANDLE h, int cls, void *buf, DWORD len, DWORD *ret)
{
    if (cls != 60) return (int32_t)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    if (h <= PID_HANDLE || h >= PID_HANDLE + (1 << 22)) return (int32_t)0xC0000008; /* STATUS_INVALID_HANDLE */
    char path[64], *raw = malloc(65536);
    snprintf(path, sizeof path, "/proc/%d/cmdline", (int)(h - PID_HANDLE));
    int n = slurp(path, raw, 65536);
    char *cmd = malloc(3 * n + 16), *d = cmd;
    for (char *a = raw; a < raw + n; a += strlen(a) + 1) {
        if (d > cmd) *d++ = ' ';
        d = quote(d, a);
    }
    *d = 0;
    int units = u2w(cmd, -1, NULL, 0);
    if (units > 32766) units = 32766;
    DWORD need = 16 + (units + 1) * sizeof(WCHAR);
    if (ret) *ret = need;
    if (len >= need) {
        WCHAR *w = (WCHAR *)((char *)buf + 16);
        u2w(cmd, -1, w, units + 1);
        ((uint16_t *)buf)[0] = units * sizeof(WCHAR);      /* Length */
        ((uint16_t *)buf)[1] = (units + 1) * sizeof(WCHAR); /* MaximumLength */
        ((WCHAR **)buf)[1] = w;                             /* Buffer */
    }
    free(raw);
    free(cmd);
    return len >= need ? 0 : (int32_t)0xC0000004; /* STATUS_INFO_LENGTH_MISMATCH */
}
