/* Stands in for Windows on Linux: psapi.dll's GetPerformanceInfo (from /proc/meminfo and a
 * walk of /proc) and kernel32's GetTickCount64 (time since boot, suspend included).
 *
 * PERFORMANCE_INFORMATION in pages: commit total = Committed_AS, commit limit = MemTotal +
 * SwapTotal, commit peak = the current total (Linux keeps no peak), physical total/available =
 * MemTotal/MemAvailable, system cache = Cached + Buffers, kernel paged pool = SReclaimable,
 * nonpaged pool = SUnreclaim, kernel total = their sum. Handle count = open descriptors of all
 * processes; process and thread counts as NtQuerySystemInformation lists them. */
#define _GNU_SOURCE
#include "win32stub.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint32_t cb;
    size_t CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable,
           SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
    uint32_t HandleCount, ProcessCount, ThreadCount;
} PERFORMANCE_INFORMATION;

static unsigned long long meminfo_kb(const char *s, const char *key) {
    size_t kl = strlen(key);
    for (const char *p = s; p && *p; p = strchr(p, '\n') ? strchr(p, '\n') + 1 : NULL)
        if (strncmp(p, key, kl) == 0 && p[kl] == ':') return strtoull(p + kl + 1, NULL, 10);
    return 0;
}

EXPORT BOOL GetPerformanceInfo(PERFORMANCE_INFORMATION *info, uint32_t size) {
    if (!info || size < sizeof *info) { errno = ERROR_BAD_LENGTH; return 0; }
    char *m = read_file("/proc/meminfo", NULL);
    if (!m) { errno = ERROR_GEN_FAILURE; return 0; }
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    size_t per = page / 1024;   /* kB per page */
    unsigned long long total = meminfo_kb(m, "MemTotal"), avail = meminfo_kb(m, "MemAvailable"),
        swap = meminfo_kb(m, "SwapTotal"), committed = meminfo_kb(m, "Committed_AS"),
        cached = meminfo_kb(m, "Cached"), buffers = meminfo_kb(m, "Buffers"),
        paged = meminfo_kb(m, "SReclaimable"), nonpaged = meminfo_kb(m, "SUnreclaim");
    free(m);
    memset(info, 0, sizeof *info);
    info->cb = sizeof *info;
    info->CommitTotal = committed / per;
    info->CommitLimit = (total + swap) / per;
    info->CommitPeak = info->CommitTotal;
    info->PhysicalTotal = total / per;
    info->PhysicalAvailable = avail / per;
    info->SystemCache = (cached + buffers) / per;
    info->KernelPaged = paged / per;
    info->KernelNonpaged = nonpaged / per;
    info->KernelTotal = info->KernelPaged + info->KernelNonpaged;
    info->PageSize = page;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d)) != NULL) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        pstat_t st;
        int pid = atoi(e->d_name);
        if (read_stat(pid, &st) != 0 || is_gone_state(st.state)) continue;
        info->ProcessCount++;
        info->ThreadCount += (uint32_t)st.threads;
        if (!is_kernel_thread(&st)) info->HandleCount += (uint32_t)count_fds(pid);
    }
    if (d) closedir(d);
    return 1;
}

EXPORT uint64_t GetTickCount64(void) {
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000 + (uint64_t)ts.tv_nsec / 1000000;
}
