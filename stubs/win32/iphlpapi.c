/* Stands in for iphlpapi.dll (Windows IP Helper): GetExtendedTcpTable for IPv4 with owning
   pids (TCP_TABLE_OWNER_PID_*), from /proc/net/tcp and the socket inodes in /proc/<pid>/fd. */
#include "w32.h"
#include <arpa/inet.h>

typedef struct { DWORD state, laddr, lport, raddr, rport, pid; } MIB_TCPROW_OWNER_PID;
typedef struct { MIB_TCPROW_OWNER_PID *rows; unsigned long *inodes; int n; } table;

static int owner(int pid, const char *target, void *a)
{
    table *t = a;
    unsigned long ino;
    if (sscanf(target, "socket:[%lu]", &ino) == 1)
        for (int i = 0; i < t->n; i++)
            if (t->inodes[i] == ino && ino) t->rows[i].pid = pid;
    return 0;
}

DWORD GetExtendedTcpTable(void *tbl, DWORD *size, BOOL order, DWORD af, int cls, DWORD reserved)
{
    /* Linux TCP states (1..11) as MIB_TCP_STATE values */
    static const DWORD mib[12] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    if (!size || af != 2 || cls < 3 || cls > 5) return 87; /* ERROR_INVALID_PARAMETER */
    FILE *f = fopen("/proc/net/tcp", "re");
    table t = { 0 };
    char line[512];
    int cap = 0;
    while (f && fgets(line, sizeof line, f)) {
        unsigned la, lp, ra, rp, st;
        unsigned long ino;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*s %*s %*s %*d %*d %lu", &la, &lp, &ra, &rp, &st, &ino) != 6
            || st > 11 || (cls == 3 && st != 10) || (cls == 4 && st == 10)) continue;
        if (t.n == cap) {
            t.rows = realloc(t.rows, (cap = cap ? cap * 2 : 64) * sizeof *t.rows);
            t.inodes = realloc(t.inodes, cap * sizeof *t.inodes);
        }
        t.rows[t.n] = (MIB_TCPROW_OWNER_PID){ mib[st], la, htons(lp), ra, htons(rp), 0 };
        t.inodes[t.n++] = ino;
    }
    if (f) fclose(f);
    DWORD need = sizeof(DWORD) + t.n * sizeof *t.rows, rc = 0;
    if (!tbl || *size < need) { *size = need; rc = 122; } /* ERROR_INSUFFICIENT_BUFFER */
    else {
        each_proc_fd(owner, &t);
        *(DWORD *)tbl = t.n;
        memcpy((DWORD *)tbl + 1, t.rows, t.n * sizeof *t.rows);
    }
    free(t.rows);
    free(t.inodes);
    return rc;
}
