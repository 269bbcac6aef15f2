/* Stands in for Windows on Linux: the process half of kernel32.dll and ntdll.dll
 * (OpenProcess, GetCurrentProcess, GetProcessTimes, QueryFullProcessImageName,
 * ReadProcessMemory, TerminateProcess, WaitForSingleObject, ProcessIdToSessionId,
 * NtQuerySystemInformation(5), NtQueryInformationProcess(0, 51, 60)), answered from /proc.
 *
 * Conventions that make Linux look like Windows to the scanner:
 *  - creation time is /proc/<pid>/stat starttime + the boot time (/proc/stat btime with its
 *    fraction of a second, see boot_filetime) as a FILETIME, the same value everywhere it is
 *    reported, so identity checks hold;
 *  - image names are the executable's file name with ".exe" added; kernel threads keep theirs;
 *  - session is 0 for kernel threads and PID 1, else 1 + the real uid;
 *  - a child of PID 1 reports parent 0 (Windows never re-parents an orphan);
 *  - an ended process (a zombie, or a pid now used by a newer process) is not listed, and its
 *    handles report it ended; a thread id is not a process id;
 *  - the access asked of OpenProcess is what the handle may do (terminate, read memory, wait,
 *    duplicate handles, ...), and what Linux would refuse (ptrace access to another user's
 *    process, signalling it) is refused with error 5;
 *  - SYSTEM_PROCESS_INFORMATION records carry no SYSTEM_THREAD_INFORMATION array (the name
 *    follows the 256-byte record; NextEntryOffset is what readers follow). */
#define _GNU_SOURCE
#include "win32stub.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <fcntl.h>
#include <pthread.h>
#include <sched.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define PF_KTHREAD 0x00200000

/* ---------------------------------------------------------------- small /proc helpers */

char *read_file(const char *path, size_t *len) {
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return NULL;
    size_t cap = 4096, n = 0;
    char *buf = malloc(cap + 1);
    for (;;) {
        if (n == cap) {
            char *nb = realloc(buf, cap * 2 + 1);
            if (!nb) { free(buf); close(fd); errno = ENOMEM; return NULL; }
            buf = nb; cap *= 2;
        }
        ssize_t r = read(fd, buf + n, cap - n);
        if (r < 0) { if (errno == EINTR) continue; int e = errno; free(buf); close(fd); errno = e; return NULL; }
        if (r == 0) break;
        n += (size_t)r;
    }
    close(fd);
    buf[n] = 0;
    if (len) *len = n;
    return buf;
}

long clock_hz(void) {
    static long hz;
    if (!hz) hz = sysconf(_SC_CLK_TCK);
    return hz > 0 ? hz : 100;
}

/* The boot time as a FILETIME, taken once per process. /proc/stat's btime is the boot time
 * cut down to the whole second, so start times built on it alone would read up to a second
 * early. The fraction comes from the clocks' offset (CLOCK_REALTIME - CLOCK_BOOTTIME, a constant
 * of the running kernel until the clock is set; the largest of a few samples, as a delay
 * between the two reads only lowers it), cut down to the 1/100 s, the unit of starttime. The
 * result is the same in every process, so identities compare equal across processes, and it
 * never puts a start time in the future. */
static int64_t boot_filetime(void) {
    static int64_t bt = -1;
    if (bt < 0) {
        char *s = read_file("/proc/stat", NULL);
        char *p = s ? strstr(s, "\nbtime ") : NULL;
        long long btime = p ? atoll(p + 7) : 0;
        free(s);
        long long best = LLONG_MIN;
        for (int i = 0; i < 5; i++) {
            struct timespec r, m;
            clock_gettime(CLOCK_REALTIME, &r);
            clock_gettime(CLOCK_BOOTTIME, &m);
            long long off = (long long)(r.tv_sec - m.tv_sec) * 1000000000LL + (r.tv_nsec - m.tv_nsec);
            if (off > best) best = off;
        }
        long long centis = best / 10000000LL;
        if (centis / 100 < btime - 1 || centis / 100 > btime + 1) centis = btime * 100;   /* clock set meanwhile */
        bt = FILETIME_UNIX_EPOCH + centis * 100000LL;
    }
    return bt;
}

int64_t ticks_to_filetime(unsigned long long ticks) {
    long hz = clock_hz();
    return boot_filetime() + (int64_t)(ticks / hz) * 10000000LL + (int64_t)(ticks % hz) * 10000000LL / hz;
}

int64_t now_filetime(void) {
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return FILETIME_UNIX_EPOCH + (int64_t)ts.tv_sec * 10000000LL + ts.tv_nsec / 100;
}

static int64_t ticks_to_100ns(unsigned long long t) {
    return (int64_t)(t * (10000000ULL / (unsigned long long)clock_hz()));
}

int read_stat(int pid, pstat_t *st) {
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return -1;
    ssize_t n = read(fd, buf, sizeof buf - 1);
    close(fd);
    if (n <= 0) return -1;
    buf[n] = 0;
    char *open_paren = strchr(buf, '('), *close_paren = strrchr(buf, ')');
    if (!open_paren || !close_paren || close_paren < open_paren) return -1;
    memset(st, 0, sizeof *st);
    st->pid = pid;
    size_t cl = (size_t)(close_paren - open_paren - 1);
    if (cl >= sizeof st->comm) cl = sizeof st->comm - 1;
    memcpy(st->comm, open_paren + 1, cl);
    st->comm[cl] = 0;
    /* fields 3.. after the command name */
    unsigned long minflt, majflt;
    unsigned long long utime, stime, start;
    long threads;
    int ppid;
    char state;
    unsigned flags;
    if (sscanf(close_paren + 2,
               "%c %d %*d %*d %*d %*d %u %lu %*u %lu %*u %llu %llu %*d %*d %*d %*d %ld %*d %llu",
               &state, &ppid, &flags, &minflt, &majflt, &utime, &stime, &threads, &start) != 9)
        return -1;
    st->state = state; st->ppid = ppid; st->flags = flags; st->minflt = minflt; st->majflt = majflt;
    st->utime = utime; st->stime = stime; st->threads = threads; st->start = start;
    return 0;
}

int is_kernel_thread(const pstat_t *st) {
    return (st->flags & PF_KTHREAD) != 0 || st->pid == 2 || st->ppid == 2;
}

int is_gone_state(char s) { return s == 'Z' || s == 'X' || s == 'x'; }

int pref_alive(pref_t r) {
    pstat_t st;
    return read_stat(r.pid, &st) == 0 && st.start == r.start && !is_gone_state(st.state);
}

pref_t self_ref(void) {
    static pref_t cached;
    pid_t pid = getpid();
    if (cached.pid != pid) {   /* recomputed after a fork */
        pstat_t st;
        pref_t r = { pid, 0 };
        if (read_stat(pid, &st) == 0) r.start = st.start;
        cached = r;
    }
    return cached;
}

int count_fds(int pid) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/fd", pid);
    DIR *d = opendir(path);
    if (!d) return 0;
    int n = 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) if (e->d_name[0] != '.') n++;
    closedir(d);
    return n;
}

size_t utf8_to_utf16(const char *s, size_t n, WCHAR *out) {
    size_t o = 0, i = 0;
    const unsigned char *u = (const unsigned char *)s;
    while (i < n) {
        uint32_t c = u[i], need = 0;
        if (c < 0x80) need = 0;
        else if ((c & 0xE0) == 0xC0) { need = 1; c &= 0x1F; }
        else if ((c & 0xF0) == 0xE0) { need = 2; c &= 0x0F; }
        else if ((c & 0xF8) == 0xF0) { need = 3; c &= 0x07; }
        else { c = 0xFFFD; need = 0; }
        i++;
        for (uint32_t k = 0; k < need; k++) {
            if (i >= n || (u[i] & 0xC0) != 0x80) { c = 0xFFFD; need = 0; break; }
            c = (c << 6) | (u[i++] & 0x3F);
        }
        if (c >= 0x10000 && c <= 0x10FFFF) {
            c -= 0x10000;
            if (out) { out[o] = (WCHAR)(0xD800 | (c >> 10)); out[o + 1] = (WCHAR)(0xDC00 | (c & 0x3FF)); }
            o += 2;
        } else {
            if (c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF)) c = 0xFFFD;
            if (out) out[o] = (WCHAR)c;
            o++;
        }
    }
    return o;
}

/* readlink of /proc/<pid>/<what> into a malloc'd string, without a " (deleted)" suffix. */
static char *proc_link(int pid, const char *what) {
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%d/%s", pid, what);
    ssize_t n = readlink(path, buf, sizeof buf - 1);
    if (n < 0) return NULL;
    buf[n] = 0;
    size_t l = (size_t)n;
    if (l > 10 && strcmp(buf + l - 10, " (deleted)") == 0) buf[l - 10] = 0;
    return strdup(buf);
}

/* A thread id opens as /proc/<tid> too, but on Windows a thread id never names a process. */
static int is_process(int pid) {
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/status", pid);
    char *s = read_file(path, NULL);
    char *p = s ? strstr(s, "\nTgid:") : NULL;
    int tgid = p ? atoi(p + 6) : pid;
    free(s);
    return s != NULL && tgid == pid;
}

/* status: the process's /proc/<pid>/status text when the caller has it already, else NULL. */
static unsigned session_of(const pstat_t *st, const char *status) {
    if (st->pid == 1 || is_kernel_thread(st)) return 0;
    char path[64];
    char *own = NULL;
    if (!status) {
        snprintf(path, sizeof path, "/proc/%d/status", st->pid);
        status = own = read_file(path, NULL);
    }
    const char *p = status ? strstr(status, "\nUid:") : NULL;
    unsigned uid;
    int found = p && sscanf(p + 5, "%u", &uid) == 1;
    free(own);
    if (found) return 1 + uid;
    struct stat sb;
    snprintf(path, sizeof path, "/proc/%d", st->pid);
    return stat(path, &sb) == 0 ? 1 + (unsigned)sb.st_uid : 0;
}

static int report_parent(const pstat_t *st) { return st->ppid == 1 ? 0 : st->ppid; }

/* ---------------------------------------------------------------- process handles */

typedef struct {
    uint64_t value;
    pref_t ref;
    uint32_t access;
    int64_t exit_ft;                  /* when the end was first seen; 0 while running */
    unsigned long long utime, stime;  /* last seen */
    char *cwd;                        /* the directory the PEB reads answer with */
    int cwd_taken;
} phandle_t;

static pthread_mutex_t ptab_lock = PTHREAD_MUTEX_INITIALIZER;
static phandle_t *ptab;
static size_t ptab_n, ptab_cap;
static uint64_t ptab_serial;

static phandle_t *ptab_find(uint64_t v) {
    for (size_t i = 0; i < ptab_n; i++) if (ptab[i].value == v) return &ptab[i];
    return NULL;
}

static HANDLE ptab_add(pref_t ref, uint32_t access) {
    pthread_mutex_lock(&ptab_lock);
    if (ptab_n == ptab_cap) {
        size_t nc = ptab_cap ? ptab_cap * 2 : 32;
        phandle_t *np = realloc(ptab, nc * sizeof *np);
        if (!np) { pthread_mutex_unlock(&ptab_lock); errno = ERROR_GEN_FAILURE; return NULL; }
        ptab = np; ptab_cap = nc;
    }
    phandle_t *h = &ptab[ptab_n++];
    memset(h, 0, sizeof *h);
    h->value = HANDLE_TAG_PROC | (++ptab_serial << 2);
    h->ref = ref;
    h->access = access;
    HANDLE out = (HANDLE)(uintptr_t)h->value;
    pthread_mutex_unlock(&ptab_lock);
    return out;
}

static uint32_t effective_access(uint32_t access) {
    if (access & (0x10000000 /* GENERIC_ALL */ | 0x02000000 /* MAXIMUM_ALLOWED */)) access |= PROCESS_ALL_ACCESS;
    if (access & PROCESS_QUERY_INFORMATION) access |= PROCESS_QUERY_LIMITED_INFORMATION;
    return access;
}

int proc_handle_resolve(HANDLE h, uint32_t need, pref_t *out) {
    if (h == PSEUDO_CURRENT_PROCESS) { *out = self_ref(); return 0; }
    uint64_t v = (uint64_t)(uintptr_t)h;
    if ((v & HANDLE_TAG_MASK) != HANDLE_TAG_PROC) { errno = ERROR_INVALID_HANDLE; return -1; }
    pthread_mutex_lock(&ptab_lock);
    phandle_t *e = ptab_find(v);
    if (!e) { pthread_mutex_unlock(&ptab_lock); errno = ERROR_INVALID_HANDLE; return -1; }
    uint32_t acc = e->access;
    *out = e->ref;
    pthread_mutex_unlock(&ptab_lock);
    if ((acc & need) != need) { errno = ERROR_ACCESS_DENIED; return -1; }
    return 0;
}

/* Called by CloseHandle: 1 when h was a process handle of ours (now closed). */
int proc_close_handle(HANDLE h) {
    uint64_t v = (uint64_t)(uintptr_t)h;
    if ((v & HANDLE_TAG_MASK) != HANDLE_TAG_PROC) return 0;
    pthread_mutex_lock(&ptab_lock);
    phandle_t *e = ptab_find(v);
    if (!e) { pthread_mutex_unlock(&ptab_lock); return 0; }
    free(e->cwd);
    *e = ptab[--ptab_n];
    pthread_mutex_unlock(&ptab_lock);
    return 1;
}

/* Called by DuplicateHandle for a process handle of this process: a new handle to the same
 * process instance. */
HANDLE proc_duplicate_handle(HANDLE h) {
    pref_t ref;
    uint32_t acc = PROCESS_ALL_ACCESS;
    if (h == PSEUDO_CURRENT_PROCESS) ref = self_ref();
    else {
        uint64_t v = (uint64_t)(uintptr_t)h;
        pthread_mutex_lock(&ptab_lock);
        phandle_t *e = (v & HANDLE_TAG_MASK) == HANDLE_TAG_PROC ? ptab_find(v) : NULL;
        if (e) { ref = e->ref; acc = e->access; }
        pthread_mutex_unlock(&ptab_lock);
        if (!e) { errno = ERROR_INVALID_HANDLE; return NULL; }
    }
    return ptab_add(ref, acc);
}

EXPORT HANDLE GetCurrentProcess(void) { return PSEUDO_CURRENT_PROCESS; }

EXPORT HANDLE OpenProcess(uint32_t access, BOOL inherit, int32_t pid) {
    (void)inherit;
    pstat_t st;
    if (pid <= 0 || read_stat(pid, &st) != 0 || !is_process(pid)) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    access = effective_access(access);
    if (pid != getpid()) {
        /* What Linux would refuse, Windows refuses too: reading another user's memory or
         * handles (ptrace access, the same check that guards /proc/<pid>/exe), and
         * signalling a process we may not signal. Kernel threads have no memory to read. */
        if (access & (PROCESS_VM_READ | PROCESS_DUP_HANDLE | PROCESS_QUERY_INFORMATION)) {
            if (is_kernel_thread(&st) && (access & (PROCESS_VM_READ | PROCESS_DUP_HANDLE))) {
                errno = ERROR_ACCESS_DENIED; return NULL;
            }
            char path[64], buf[8];
            snprintf(path, sizeof path, "/proc/%d/exe", pid);
            if (readlink(path, buf, sizeof buf) < 0 && (errno == EACCES || errno == EPERM)) {
                errno = ERROR_ACCESS_DENIED; return NULL;
            }
        }
        if (access & PROCESS_TERMINATE) {
            if (is_kernel_thread(&st) || (kill(pid, 0) < 0 && errno == EPERM)) {
                errno = ERROR_ACCESS_DENIED; return NULL;
            }
        }
    }
    pref_t ref = { pid, st.start };
    return ptab_add(ref, access);
}

EXPORT BOOL GetProcessTimes(HANDLE h, int64_t *creation, int64_t *exit_time, int64_t *kernel, int64_t *user) {
    pref_t ref;
    if (proc_handle_resolve(h, PROCESS_QUERY_LIMITED_INFORMATION, &ref) < 0) return 0;
    pstat_t st;
    int same = read_stat(ref.pid, &st) == 0 && st.start == ref.start;
    int ended = !same || is_gone_state(st.state);
    int64_t ex = 0;
    unsigned long long ut = same ? st.utime : 0, kt = same ? st.stime : 0;
    if (h != PSEUDO_CURRENT_PROCESS) {
        pthread_mutex_lock(&ptab_lock);
        phandle_t *e = ptab_find((uint64_t)(uintptr_t)h);
        if (e) {
            if (same) { e->utime = ut; e->stime = kt; } else { ut = e->utime; kt = e->stime; }
            if (ended && !e->exit_ft) e->exit_ft = now_filetime();
            ex = e->exit_ft;
        }
        pthread_mutex_unlock(&ptab_lock);
    }
    if (creation) *creation = ticks_to_filetime(ref.start);
    if (exit_time) *exit_time = ended ? (ex ? ex : now_filetime()) : 0;
    if (kernel) *kernel = ticks_to_100ns(kt);
    if (user) *user = ticks_to_100ns(ut);
    return 1;
}

EXPORT BOOL QueryFullProcessImageName(HANDLE h, int32_t flags, WCHAR *name, int32_t *size) {
    (void)flags;
    pref_t ref;
    if (proc_handle_resolve(h, PROCESS_QUERY_LIMITED_INFORMATION, &ref) < 0) return 0;
    if (!size || !name) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (!pref_alive(ref)) { errno = ERROR_GEN_FAILURE; return 0; }
    char *path = proc_link(ref.pid, "exe");
    if (!path) { errno = (errno == EACCES || errno == EPERM) ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE; return 0; }
    size_t units = utf8_to_utf16(path, strlen(path), NULL);
    if (*size < 0 || units + 1 > (size_t)*size) { free(path); errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    utf8_to_utf16(path, strlen(path), name);
    name[units] = 0;
    *size = (int32_t)units;
    free(path);
    return 1;
}
EXPORT BOOL QueryFullProcessImageNameW(HANDLE h, int32_t flags, WCHAR *name, int32_t *size)
    __attribute__((alias("QueryFullProcessImageName")));

EXPORT BOOL TerminateProcess(HANDLE h, uint32_t code) {
    (void)code;   /* a SIGKILLed process exits with 128+9 as Linux reports it */
    pref_t ref;
    if (proc_handle_resolve(h, PROCESS_TERMINATE, &ref) < 0) return 0;
    /* Windows refuses to terminate a process that has already ended (access denied). */
    if (!pref_alive(ref)) { errno = ERROR_ACCESS_DENIED; return 0; }
    if (kill(ref.pid, SIGKILL) < 0) { errno = ERROR_ACCESS_DENIED; return 0; }
    return 1;
}

EXPORT uint32_t WaitForSingleObject(HANDLE h, uint32_t ms) {
    pref_t ref;
    if (job_handle_is_ours(h)) { errno = ERROR_NOT_SUPPORTED; return 0xFFFFFFFFu; }
    if (proc_handle_resolve(h, SYNCHRONIZE, &ref) < 0) return 0xFFFFFFFFu;
    struct timespec t0, t;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    long step_us = 1000;
    for (;;) {
        if (!pref_alive(ref)) return 0;        /* WAIT_OBJECT_0: gone, a zombie, or pid reused */
        clock_gettime(CLOCK_MONOTONIC, &t);
        long long elapsed = (t.tv_sec - t0.tv_sec) * 1000LL + (t.tv_nsec - t0.tv_nsec) / 1000000;
        if (ms != 0xFFFFFFFFu && elapsed >= (long long)ms) return 0x102;   /* WAIT_TIMEOUT */
        long long left_us = ms == 0xFFFFFFFFu ? step_us : ((long long)ms - elapsed) * 1000;
        struct timespec nap = { 0, (long)((left_us < step_us ? left_us : step_us) * 1000) };
        nanosleep(&nap, NULL);
        if (step_us < 20000) step_us *= 2;
    }
}

EXPORT BOOL ProcessIdToSessionId(uint32_t pid, uint32_t *session) {
    pstat_t st;
    if (read_stat((int)pid, &st) != 0 || !is_process((int)pid) || !session) { errno = ERROR_INVALID_PARAMETER; return 0; }
    *session = session_of(&st, NULL);
    return 1;
}

/* ---------------------------------------------------------------- process listing */

typedef struct {
    pstat_t st;
    unsigned session;
    long long rss, anon, swap, vmsize, vmpeak, hwm;   /* bytes */
    int handles;
    WCHAR *name;
    size_t units;
} sysproc_t;

static long long status_kb(const char *s, const char *key) {
    const char *p = s ? strstr(s, key) : NULL;
    return p ? atoll(p + strlen(key)) * 1024 : 0;
}

static void image_name(const pstat_t *st, sysproc_t *sp) {
    char name[4200];
    char *exe = is_kernel_thread(st) ? NULL : proc_link(st->pid, "exe");
    if (exe) {
        const char *base = strrchr(exe, '/');
        base = base ? base + 1 : exe;
        size_t l = strlen(base);
        snprintf(name, sizeof name, "%s%s", base, l >= 4 && strcasecmp(base + l - 4, ".exe") == 0 ? "" : ".exe");
        free(exe);
    } else if (is_kernel_thread(st)) {
        snprintf(name, sizeof name, "%s", st->comm);
    } else {
        snprintf(name, sizeof name, "%s.exe", st->comm);   /* exe unreadable: the kernel's name */
    }
    sp->units = utf8_to_utf16(name, strlen(name), NULL);
    sp->name = malloc((sp->units + 1) * sizeof(WCHAR));
    if (sp->name) utf8_to_utf16(name, strlen(name), sp->name);
    else sp->units = 0;
}

EXPORT int32_t NtQuerySystemInformation(int32_t kind, void *buffer, uint32_t length, uint32_t *returned) {
    if (kind != 5) return STATUS_INVALID_INFO_CLASS;
    DIR *d = opendir("/proc");
    if (!d) return STATUS_ACCESS_DENIED;
    sysproc_t *list = NULL;
    size_t n = 0, cap = 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        int pid = atoi(e->d_name);
        pstat_t st;
        if (read_stat(pid, &st) != 0 || is_gone_state(st.state)) continue;
        if (n == cap) {
            cap = cap ? cap * 2 : 256;
            sysproc_t *nl = realloc(list, cap * sizeof *nl);
            if (!nl) break;
            list = nl;
        }
        sysproc_t *sp = &list[n++];
        memset(sp, 0, sizeof *sp);
        sp->st = st;
        char path[64];
        snprintf(path, sizeof path, "/proc/%d/status", pid);
        char *s = read_file(path, NULL);
        sp->session = session_of(&st, s);
        sp->rss = status_kb(s, "\nVmRSS:");
        sp->anon = status_kb(s, "\nRssAnon:");
        sp->swap = status_kb(s, "\nVmSwap:");
        sp->vmsize = status_kb(s, "\nVmSize:");
        sp->vmpeak = status_kb(s, "\nVmPeak:");
        sp->hwm = status_kb(s, "\nVmHWM:");
        free(s);
        sp->handles = is_kernel_thread(&st) ? 0 : count_fds(pid);
        image_name(&st, sp);
    }
    closedir(d);

    size_t total = 0;
    for (size_t i = 0; i < n; i++) total += 256 + (((list[i].units + 1) * 2 + 7) & ~(size_t)7);
    int32_t status = STATUS_SUCCESS;
    if (n == 0) status = STATUS_ACCESS_DENIED;
    else if (!buffer || total > length) status = STATUS_INFO_LENGTH_MISMATCH;
    else {
        unsigned char *b = buffer;
        size_t off = 0;
        for (size_t i = 0; i < n; i++) {
            sysproc_t *sp = &list[i];
            size_t rec = 256 + (((sp->units + 1) * 2 + 7) & ~(size_t)7);
            unsigned char *r = b + off;
            memset(r, 0, rec);
            long long priv = sp->anon + sp->swap;
            put32(r, 0, i + 1 < n ? (uint32_t)rec : 0);           /* NextEntryOffset */
            put32(r, 4, (uint32_t)sp->st.threads);                  /* NumberOfThreads */
            put64(r, 8, (uint64_t)sp->anon);                        /* WorkingSetPrivateSize */
            put64(r, 32, (uint64_t)ticks_to_filetime(sp->st.start)); /* CreateTime */
            put64(r, 40, (uint64_t)ticks_to_100ns(sp->st.utime));   /* UserTime */
            put64(r, 48, (uint64_t)ticks_to_100ns(sp->st.stime));   /* KernelTime */
            put16(r, 56, (uint16_t)(sp->units * 2));                /* ImageName.Length */
            put16(r, 58, (uint16_t)(sp->units * 2 + 2));            /* ImageName.MaximumLength */
            put64(r, 64, (uint64_t)(uintptr_t)(r + 256));           /* ImageName.Buffer */
            put32(r, 72, 8);                                        /* BasePriority: normal */
            put64(r, 80, (uint64_t)sp->st.pid);                     /* UniqueProcessId */
            put64(r, 88, (uint64_t)report_parent(&sp->st));         /* InheritedFromUniqueProcessId */
            put32(r, 96, (uint32_t)sp->handles);                    /* HandleCount */
            put32(r, 100, sp->session);                             /* SessionId */
            put64(r, 104, (uint64_t)sp->st.pid);                    /* UniqueProcessKey */
            put64(r, 112, (uint64_t)sp->vmpeak);                    /* PeakVirtualSize */
            put64(r, 120, (uint64_t)sp->vmsize);                    /* VirtualSize */
            put32(r, 128, (uint32_t)(sp->st.minflt + sp->st.majflt)); /* PageFaultCount */
            put64(r, 136, (uint64_t)sp->hwm);                       /* PeakWorkingSetSize */
            put64(r, 144, (uint64_t)sp->rss);                       /* WorkingSetSize */
            put64(r, 184, (uint64_t)priv);                          /* PagefileUsage */
            put64(r, 200, (uint64_t)priv);                          /* PrivatePageCount */
            if (sp->units) memcpy(r + 256, sp->name, sp->units * 2);
            off += rec;
        }
    }
    if (returned) *returned = (uint32_t)total;
    for (size_t i = 0; i < n; i++) free(list[i].name);
    free(list);
    return status;
}

/* ---------------------------------------------------------------- per-process queries */

/* The fake PEB: addresses no user-space mapping can have (above 2^48), each one naming what
 * a read there answers. Nothing else is readable. */
#define FAKE_BASE    0x00FE000000000000ULL
#define FAKE_END     0x00FF000000000000ULL
#define FAKE_PEB     (FAKE_BASE + 0x1000)
#define FAKE_PARAMS  (FAKE_BASE + 0x2000)
#define FAKE_CWD     (FAKE_BASE + 0x10000)
#define FAKE_REGION  0x400

/* The current directory a handle's PEB reads answer with, taken once per handle so the length
 * read first and the text read after it agree. Caller frees. */
static char *handle_cwd(HANDLE h, pref_t ref, int refresh) {
    if (h == PSEUDO_CURRENT_PROCESS) return proc_link(ref.pid, "cwd");
    pthread_mutex_lock(&ptab_lock);
    phandle_t *e = ptab_find((uint64_t)(uintptr_t)h);
    char *out = NULL;
    if (e) {
        if (refresh || !e->cwd_taken) {
            free(e->cwd);
            pthread_mutex_unlock(&ptab_lock);
            char *c = proc_link(ref.pid, "cwd");
            pthread_mutex_lock(&ptab_lock);
            e = ptab_find((uint64_t)(uintptr_t)h);
            if (!e) { free(c); pthread_mutex_unlock(&ptab_lock); return NULL; }
            e->cwd = c;
            e->cwd_taken = 1;
        }
        out = e->cwd ? strdup(e->cwd) : NULL;
    }
    pthread_mutex_unlock(&ptab_lock);
    return out;
}

static int32_t status_from_errno(void) {
    return errno == ERROR_ACCESS_DENIED ? STATUS_ACCESS_DENIED : STATUS_INVALID_HANDLE;
}

/* /proc/<pid>/cmdline joined as a Windows command line: arguments separated by spaces, an
 * argument quoted when it is empty or holds a space or tab, quotes escaped as CommandLineToArgvW
 * expects. Returns malloc'd UTF-8. */
static char *command_line(int pid) {
    char path[64];
    size_t len;
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    char *raw = read_file(path, &len);
    if (!raw) return NULL;
    while (len > 0 && raw[len - 1] == 0) len--;
    char *out = malloc(len * 4 + 64), *o = out;
    if (!out) { free(raw); return NULL; }
    size_t i = 0;
    int first = 1;
    while (i <= len && len > 0) {
        const char *arg = raw + i;
        size_t al = strnlen(arg, len - i);
        if (!first) *o++ = ' ';
        first = 0;
        int quote = al == 0 || memchr(arg, ' ', al) || memchr(arg, '\t', al);
        if (quote) *o++ = '"';
        size_t bs = 0;
        for (size_t k = 0; k < al; k++) {
            char c = arg[k];
            if (c == '\\') { bs++; *o++ = c; continue; }
            if (c == '"') { for (size_t m = 0; m < bs + 1; m++) *o++ = '\\'; }
            bs = 0;
            *o++ = c;
        }
        if (quote) { for (size_t m = 0; m < bs; m++) *o++ = '\\'; *o++ = '"'; }
        i += al + 1;
    }
    *o = 0;
    free(raw);
    return out;
}

EXPORT int32_t NtQueryInformationProcess(HANDLE h, int32_t kind, void *buffer, uint32_t length, uint32_t *returned) {
    pref_t ref;
    if (returned) *returned = 0;
    if (proc_handle_resolve(h, PROCESS_QUERY_LIMITED_INFORMATION, &ref) < 0) return status_from_errno();
    unsigned char *b = buffer;
    if (kind == 0) {                           /* ProcessBasicInformation */
        if (returned) *returned = 48;
        if (!b || length < 48) return STATUS_INFO_LENGTH_MISMATCH;
        pstat_t st;
        if (read_stat(ref.pid, &st) != 0 || st.start != ref.start) return STATUS_PROCESS_IS_TERMINATING;
        free(handle_cwd(h, ref, 1));           /* the PEB now answers with the current directory */
        cpu_set_t set;
        uint64_t mask = 0;
        if (sched_getaffinity(ref.pid, sizeof set, &set) == 0)
            for (int c = 0; c < 64; c++) if (CPU_ISSET(c, &set)) mask |= 1ULL << c;
        memset(b, 0, 48);
        put32(b, 0, is_gone_state(st.state) ? 0 : 0x103);   /* ExitStatus: STATUS_PENDING while running */
        put64(b, 8, FAKE_PEB);
        put64(b, 16, mask);
        put32(b, 24, 8);
        put64(b, 32, (uint64_t)ref.pid);
        put64(b, 40, (uint64_t)report_parent(&st));
        return STATUS_SUCCESS;
    }
    if (kind == 60) {                          /* ProcessCommandLineInformation */
        if (!pref_alive(ref)) return STATUS_PROCESS_IS_TERMINATING;
        char *cmd = command_line(ref.pid);
        if (!cmd) return errno == EACCES ? STATUS_ACCESS_DENIED : STATUS_PROCESS_IS_TERMINATING;
        size_t all = utf8_to_utf16(cmd, strlen(cmd), NULL), units = all > 32766 ? 32766 : all;
        uint32_t need = (uint32_t)(16 + (units + 1) * 2);
        if (returned) *returned = need;
        if (!b || length < need) { free(cmd); return STATUS_INFO_LENGTH_MISMATCH; }
        WCHAR *text = malloc((all + 1) * 2);
        if (!text) { free(cmd); return STATUS_INFO_LENGTH_MISMATCH; }
        utf8_to_utf16(cmd, strlen(cmd), text);
        memset(b, 0, 16);
        put16(b, 0, (uint16_t)(units * 2));
        put16(b, 2, (uint16_t)(units * 2 + 2));
        put64(b, 8, (uint64_t)(uintptr_t)(b + 16));
        memcpy(b + 16, text, units * 2);
        put16(b, 16 + units * 2, 0);
        free(text);
        free(cmd);
        return STATUS_SUCCESS;
    }
    if (kind == 51) {                          /* ProcessHandleInformation: the job handles held */
        if (!pref_alive(ref)) return STATUS_PROCESS_IS_TERMINATING;
        uint64_t *values = NULL;
        int n = jobs_list_handles(ref, &values);
        if (n < 0) return STATUS_ACCESS_DENIED;
        uint32_t need = (uint32_t)(16 + 40 * n);
        if (returned) *returned = need;
        if (!b || length < need) { free(values); return STATUS_INFO_LENGTH_MISMATCH; }
        memset(b, 0, need);
        put64(b, 0, (uint64_t)n);
        for (int i = 0; i < n; i++) {
            unsigned char *r = b + 16 + 40 * i;
            put64(r, 0, values[i]);            /* HandleValue */
            put64(r, 8, 1);                    /* HandleCount */
            put64(r, 16, 1);                   /* PointerCount */
            put32(r, 24, 0x1F001F);            /* GrantedAccess: JOB_OBJECT_ALL_ACCESS */
            put32(r, 28, 6);                   /* ObjectTypeIndex: this stand-in's "Job" type */
        }
        free(values);
        return STATUS_SUCCESS;
    }
    return STATUS_INVALID_INFO_CLASS;
}

EXPORT BOOL ReadProcessMemory(HANDLE h, const void *address, void *buffer, size_t size, size_t *read_out) {
    pref_t ref;
    if (read_out) *read_out = 0;
    if (proc_handle_resolve(h, PROCESS_VM_READ, &ref) < 0) return 0;
    if (!pref_alive(ref)) { errno = ERROR_PARTIAL_COPY; return 0; }
    uint64_t a = (uint64_t)(uintptr_t)address;
    if (a >= FAKE_BASE && a < FAKE_END) {
        unsigned char region[FAKE_REGION];
        unsigned char *src = region;
        uint64_t base;
        size_t avail;
        WCHAR *text = NULL;
        char *cwd = NULL;
        memset(region, 0, sizeof region);
        if (a >= FAKE_PEB && a < FAKE_PEB + FAKE_REGION) {
            base = FAKE_PEB; avail = FAKE_REGION;
            put64(region, 0x20, FAKE_PARAMS);                      /* ProcessParameters */
        } else if (a >= FAKE_PARAMS && a < FAKE_PARAMS + FAKE_REGION) {
            base = FAKE_PARAMS; avail = FAKE_REGION;
            cwd = handle_cwd(h, ref, 0);
            size_t units = cwd ? utf8_to_utf16(cwd, strlen(cwd), NULL) : 0;
            if (units > 32766) units = 32766;
            put32(region, 0, FAKE_REGION);                         /* MaximumLength */
            put32(region, 4, FAKE_REGION);                         /* Length */
            put16(region, 0x38, (uint16_t)(units * 2));            /* CurrentDirectory.DosPath */
            put16(region, 0x3A, (uint16_t)(units * 2 + 2));
            put64(region, 0x40, units ? FAKE_CWD : 0);
        } else if (a >= FAKE_CWD && a < FAKE_CWD + 0x10000) {
            base = FAKE_CWD;
            cwd = handle_cwd(h, ref, 0);
            size_t units = cwd ? utf8_to_utf16(cwd, strlen(cwd), NULL) : 0;
            text = calloc(units + 1, sizeof(WCHAR));
            if (!text) { free(cwd); errno = ERROR_NOACCESS; return 0; }
            if (units) utf8_to_utf16(cwd, strlen(cwd), text);
            if (units > 32766) units = 32766;
            src = (unsigned char *)text;
            avail = (units + 1) * 2;
        } else { errno = ERROR_NOACCESS; return 0; }
        free(cwd);
        size_t off = (size_t)(a - base);
        size_t n = off < avail ? avail - off : 0;
        if (n > size) n = size;
        if (n) memcpy(buffer, src + off, n);
        free(text);
        if (read_out) *read_out = n;
        if (n < size) { errno = n ? ERROR_PARTIAL_COPY : ERROR_NOACCESS; return 0; }
        return 1;
    }
    errno = ERROR_NOACCESS;   /* the code reads only the current-directory path through the PEB */
    return 0;
}
