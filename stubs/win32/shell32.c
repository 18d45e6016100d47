/* Stands in for shell32.dll (Windows): CommandLineToArgvW, splitting a command line by the
   Windows rules. The block it returns is one allocation, freed with LocalFree (kernel32.c). */
#include "w32.h"

WCHAR **CommandLineToArgvW(const WCHAR *cmd, int *argc)
{
    WCHAR self[PATH_MAX + 2];
    if (!argc) return (WCHAR **)(intptr_t)FAIL(87);
    if (!cmd || !*cmd) { /* an empty line gives the path of this program */
        char p[PATH_MAX];
        ssize_t k = readlink("/proc/self/exe", p, sizeof p - 1);
        p[k > 0 ? k : 0] = 0;
        self[0] = '"';
        u2w(p, -1, self + 1, PATH_MAX);
        cmd = self;
    }
    int len = 0;
    while (cmd[len]) len++;
    size_t most = len / 2 + 2;
    WCHAR **argv = malloc((most + 1) * sizeof *argv + (len + most + 1) * sizeof(WCHAR));
    WCHAR *d = (WCHAR *)(argv + most + 1);
    const WCHAR *s = cmd;
    int n = 0;
    /* The program name: up to the closing quote, or to the first space or tab; no escapes. */
    argv[n++] = d;
    if (*s == '"') { for (s++; *s && *s != '"'; ) *d++ = *s++; if (*s) s++; }
    else while (*s && *s != ' ' && *s != '\t') *d++ = *s++;
    *d++ = 0;
    for (;;) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        argv[n++] = d;
        int q = 0;
        while (*s && (q || (*s != ' ' && *s != '\t'))) {
            if (*s == '\\') { /* 2n backslashes + quote: n and a quote mark; 2n+1: n and a literal quote */
                int bs = 0;
                while (*s == '\\') { s++; bs++; }
                for (int i = 0; i < (*s == '"' ? bs / 2 : bs); i++) *d++ = '\\';
                if (*s == '"' && bs % 2) *d++ = *s++;
            } else if (*s == '"') {
                if (q && s[1] == '"') { *d++ = '"'; s += 2; } /* "" inside quotes is one quote */
                else { q = !q; s++; }
            } else *d++ = *s++;
        }
        *d++ = 0;
    }
    argv[n] = NULL;
    *argc = n;
    return argv;
}
