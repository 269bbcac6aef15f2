/* Stands in for Windows on Linux: iphlpapi.dll's GetExtendedTcpTable, read from /proc/net/tcp
 * and /proc/net/tcp6; only the unsorted owner-pid table of listening sockets. The owning pid of each socket is found through its inode among the
 * /proc/<pid>/fd links (the earliest-started holder when a socket is shared); 0 when no
 * readable process holds it. Rows are laid out as MIB_TCPTABLE_OWNER_PID (24-byte rows) and
 * MIB_TCP6TABLE_OWNER_PID (56-byte rows) after a 4-byte count, addresses and ports in network
 * byte order. */
#define _GNU_SOURCE
#include "win32stub.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <arpa/inet.h>
#include <unistd.h>

#define AF_INET_WIN  2
#define AF_INET6_WIN 23
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define MIB_TCP_STATE_LISTEN 2

typedef struct {
    uint32_t local[4], remote[4];   /* as the kernel prints them: raw network-order words */
    unsigned lport, rport;          /* host order */
    unsigned state;                 /* MIB_TCP_STATE */
    unsigned long inode;
    int pid;
} tcprow_t;

/* Linux TCP states (include/net/tcp_states.h) to MIB_TCP_STATE. */
static unsigned mib_state(unsigned linux_state) {
    static const unsigned map[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    return linux_state < sizeof map / sizeof map[0] ? map[linux_state] : 12 /* DELETE_TCB */;
}

static int read_rows(int v6, tcprow_t **out) {
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "re");
    *out = NULL;
    if (!f) return 0;
    char line[512];
    int n = 0, cap = 0;
    if (!fgets(line, sizeof line, f)) { fclose(f); return 0; }   /* header */
    while (fgets(line, sizeof line, f)) {
        char la[33], ra[33];
        unsigned lp, rp, st;
        unsigned long inode;
        if (sscanf(line, " %*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*s %*s %*s %*u %*u %lu",
                   la, &lp, ra, &rp, &st, &inode) != 6) continue;
        unsigned ms = mib_state(st);
        if (ms != MIB_TCP_STATE_LISTEN) continue;
        if (n == cap) {
            cap = cap ? cap * 2 : 64;
            tcprow_t *nr = realloc(*out, (size_t)cap * sizeof **out);
            if (!nr) break;
            *out = nr;
        }
        tcprow_t *r = &(*out)[n++];
        memset(r, 0, sizeof *r);
        int words = v6 ? 4 : 1;
        for (int w = 0; w < words; w++) {
            char a[9], b[9];
            memcpy(a, la + 8 * w, 8); a[8] = 0;
            memcpy(b, ra + 8 * w, 8); b[8] = 0;
            r->local[w] = (uint32_t)strtoul(a, NULL, 16);
            r->remote[w] = (uint32_t)strtoul(b, NULL, 16);
        }
        r->lport = lp; r->rport = rp; r->state = ms; r->inode = inode;
    }
    fclose(f);
    return n;
}

/* Fills each row's pid by finding "socket:[inode]" among the processes' descriptors. */
static void find_owners(tcprow_t *rows, int n) {
    unsigned long long *best = calloc((size_t)n + 1, sizeof *best);
    if (!best) return;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d)) != NULL) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        int pid = atoi(e->d_name);
        char path[64];
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        DIR *fd = opendir(path);
        if (!fd) continue;
        struct dirent *fe;
        pstat_t st;
        int have_stat = 0;
        while ((fe = readdir(fd)) != NULL) {
            if (fe->d_name[0] == '.') continue;
            char lp[300], target[64];
            snprintf(lp, sizeof lp, "/proc/%d/fd/%s", pid, fe->d_name);
            ssize_t l = readlink(lp, target, sizeof target - 1);
            if (l < 9) continue;
            target[l] = 0;
            if (strncmp(target, "socket:[", 8) != 0) continue;
            unsigned long inode = strtoul(target + 8, NULL, 10);
            for (int i = 0; i < n; i++) {
                if (rows[i].inode != inode || inode == 0) continue;
                if (!have_stat) have_stat = read_stat(pid, &st) == 0 ? 1 : -1;
                unsigned long long start = have_stat > 0 ? st.start + 1 : ~0ULL;
                if (!rows[i].pid || start < best[i]) { rows[i].pid = pid; best[i] = start; }
            }
        }
        closedir(fd);
    }
    if (d) closedir(d);
    free(best);
}

static uint32_t net_port(unsigned port) { return (uint32_t)htons((uint16_t)port); }

EXPORT uint32_t GetExtendedTcpTable(void *table, uint32_t *size, BOOL sort, uint32_t family, int32_t table_class, uint32_t reserved) {
    (void)reserved;
    if (!size || (family != AF_INET_WIN && family != AF_INET6_WIN) || sort || table_class != TCP_TABLE_OWNER_PID_LISTENER) {
        errno = ERROR_INVALID_PARAMETER;
        return ERROR_INVALID_PARAMETER;
    }
    int v6 = family == AF_INET6_WIN;
    tcprow_t *rows;
    int n = read_rows(v6, &rows);
    size_t row_size = v6 ? 56 : 24;
    uint32_t need = (uint32_t)(4 + row_size * (size_t)n);
    if (!table || *size < need) {
        free(rows);
        *size = need;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    find_owners(rows, n);
    unsigned char *b = table;
    uint32_t count = (uint32_t)n;
    memcpy(b, &count, 4);
    for (int i = 0; i < n; i++) {
        unsigned char *r = b + 4 + row_size * (size_t)i;
        tcprow_t *t = &rows[i];
        uint32_t lport = net_port(t->lport), rport = net_port(t->rport), pid = (uint32_t)t->pid, zero = 0;
        memset(r, 0, row_size);
        if (!v6) {
            memcpy(r + 0, &t->state, 4);        /* dwState */
            memcpy(r + 4, &t->local[0], 4);     /* dwLocalAddr */
            memcpy(r + 8, &lport, 4);           /* dwLocalPort */
            memcpy(r + 12, &t->remote[0], 4);   /* dwRemoteAddr */
            memcpy(r + 16, &rport, 4);          /* dwRemotePort */
            memcpy(r + 20, &pid, 4);            /* dwOwningPid */
        } else {
            memcpy(r + 0, t->local, 16);        /* ucLocalAddr */
            memcpy(r + 16, &zero, 4);           /* dwLocalScopeId */
            memcpy(r + 20, &lport, 4);          /* dwLocalPort */
            memcpy(r + 24, t->remote, 16);      /* ucRemoteAddr */
            memcpy(r + 40, &zero, 4);           /* dwRemoteScopeId */
            memcpy(r + 44, &rport, 4);          /* dwRemotePort */
            memcpy(r + 48, &t->state, 4);       /* dwState */
            memcpy(r + 52, &pid, 4);            /* dwOwningPid */
        }
    }
    free(rows);
    return 0;
}
