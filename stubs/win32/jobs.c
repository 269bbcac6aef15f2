/* Stands in for Windows on Linux: Job Objects of kernel32.dll (CreateJobObject,
 * SetInformationJobObject, AssignProcessToJobObject, IsProcessInJob, QueryInformationJobObject,
 * TerminateJobObject, DuplicateHandle, CloseHandle) and ntdll's NtQueryObject(2).
 *
 * Linux has no job objects, so jobs live in a small registry shared by every process using
 * this library: one text file in $WIN32STUB_JOBS (default /tmp/win32stub-jobs), read and
 * rewritten under an flock. It records each job's limit flags, the processes assigned to it
 * and the handles that refer to it (handle value + holding process). A process instance is a
 * pid plus its start time, so a reused pid is never taken for the old process.
 *
 * As on Windows: a job's members are the processes assigned to it and their descendants
 * (a member once seen stays one, even after its parent ends); a handle belongs to the process
 * that holds it; a holder that has died has closed its handles (checked lazily, whenever the
 * registry is touched, and at this library's exit); closing the last handle to a kill-on-close
 * job ends its processes. Ending a job's processes first stops them all (SIGSTOP, repeated until
 * no new member appears, so none can fork away) and then kills them (SIGKILL). */
#define _GNU_SOURCE
#include "win32stub.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define JOB_TYPE_NAME "Job"

typedef struct { uint64_t value; pref_t holder; } jhandle_t;

typedef struct {
    uint64_t id;
    uint32_t flags;               /* LimitFlags of JOBOBJECT_EXTENDED_LIMIT_INFORMATION */
    uint32_t total, terminated;   /* TotalProcesses, TotalTerminatedProcesses */
    int nm, capm; pref_t *m;      /* members: assigned, and descendants once seen */
    int nh, caph; jhandle_t *h;
    int killed;                   /* its processes were ended during this registry visit */
} job_t;

typedef struct { int pid, ppid; unsigned long long start; char state; } pent_t;

typedef struct {
    int lockfd;
    uint64_t next;
    int nj, capj; job_t *j;
    int dirty;
    int kill_self;
    pent_t *pt; int npt;          /* process table, built when membership is needed */
} reg_t;

static pid_t registry_user;      /* the process that touched the registry (not a forked child) */

/* ---------------------------------------------------------------- growable arrays */

static int grow(void **arr, int *cap, int n, size_t elem) {
    if (n < *cap) return 0;
    int nc = *cap ? *cap * 2 : 8;
    void *na = realloc(*arr, (size_t)nc * elem);
    if (!na) return -1;
    *arr = na; *cap = nc;
    return 0;
}

static job_t *add_job(reg_t *r, uint64_t id) {
    if (grow((void **)&r->j, &r->capj, r->nj, sizeof(job_t)) < 0) return NULL;
    job_t *j = &r->j[r->nj++];
    memset(j, 0, sizeof *j);
    j->id = id;
    return j;
}

static int add_member(job_t *j, pref_t p) {
    for (int i = 0; i < j->nm; i++) if (j->m[i].pid == p.pid && j->m[i].start == p.start) return 0;
    if (grow((void **)&j->m, &j->capm, j->nm, sizeof(pref_t)) < 0) return -1;
    j->m[j->nm++] = p;
    return 1;
}

static int add_handle(job_t *j, uint64_t value, pref_t holder) {
    if (grow((void **)&j->h, &j->caph, j->nh, sizeof(jhandle_t)) < 0) return -1;
    j->h[j->nh].value = value;
    j->h[j->nh].holder = holder;
    j->nh++;
    return 0;
}

static void free_job(job_t *j) { free(j->m); free(j->h); }

/* ---------------------------------------------------------------- the registry file */

static const char *reg_dir(void) {
    const char *d = getenv("WIN32STUB_JOBS");
    return d && *d ? d : "/tmp/win32stub-jobs";
}

static int reg_open(reg_t *r);
static void reg_close(reg_t *r);

/* This boot's id: a registry left from an earlier boot names processes that no longer exist
 * (and whose pid and start time a new process may have again), so it is dropped. */
static const char *boot_id(void) {
    static char id[64];
    if (!id[0]) {
        char *s = read_file("/proc/sys/kernel/random/boot_id", NULL);
        if (s) s[strcspn(s, " \n")] = 0;
        snprintf(id, sizeof id, "%s", s && *s ? s : "unknown");
        free(s);
    }
    return id;
}

static int reg_load(reg_t *r) {
    char path[4200];
    snprintf(path, sizeof path, "%s/jobs", reg_dir());
    FILE *f = fopen(path, "re");
    r->next = 1;
    if (!f) return errno == ENOENT ? 0 : -1;
    char line[256], boot[64];
    job_t *cur = NULL;
    int this_boot = 0;
    while (fgets(line, sizeof line, f)) {
        unsigned long long a, b, c, d;
        int pid;
        if (sscanf(line, "boot %63s", boot) == 1) this_boot = strcmp(boot, boot_id()) == 0;
        else if (!this_boot) continue;
        else if (sscanf(line, "next %llu", &a) == 1) r->next = a;
        else if (sscanf(line, "job %llu %llu %llu %llu", &a, &b, &c, &d) == 4) {
            cur = add_job(r, a);
            if (cur) { cur->flags = (uint32_t)b; cur->total = (uint32_t)c; cur->terminated = (uint32_t)d; }
        } else if (cur && sscanf(line, "m %d %llu", &pid, &a) == 2) {
            pref_t p = { pid, a };
            add_member(cur, p);
        } else if (cur && sscanf(line, "h %llx %d %llu", &a, &pid, &b) == 3) {
            pref_t p = { pid, b };
            add_handle(cur, a, p);
        }
    }
    fclose(f);
    return 0;
}

/* Rewritten in place under the lock (not replaced by a rename), so the file keeps its mode and
 * any user can go on updating it in the shared sticky folder. */
static int reg_save(reg_t *r) {
    char path[4200];
    snprintf(path, sizeof path, "%s/jobs", reg_dir());
    int fd = open(path, O_WRONLY | O_CREAT | O_CLOEXEC, 0666);
    if (fd < 0) return -1;
    fchmod(fd, 0666);
    FILE *f = fdopen(fd, "w");
    if (!f) { close(fd); return -1; }
    fprintf(f, "boot %s\nnext %llu\n", boot_id(), (unsigned long long)r->next);
    for (int i = 0; i < r->nj; i++) {
        job_t *j = &r->j[i];
        fprintf(f, "job %llu %u %u %u\n", (unsigned long long)j->id, j->flags, j->total, j->terminated);
        for (int k = 0; k < j->nm; k++) fprintf(f, "m %d %llu\n", j->m[k].pid, j->m[k].start);
        for (int k = 0; k < j->nh; k++)
            fprintf(f, "h %llx %d %llu\n", (unsigned long long)j->h[k].value, j->h[k].holder.pid, j->h[k].holder.start);
    }
    fflush(f);
    int ok = ftruncate(fd, ftell(f)) == 0;
    return fclose(f) == 0 && ok ? 0 : -1;
}

/* ---------------------------------------------------------------- membership */

static int pent_cmp(const void *a, const void *b) {
    return ((const pent_t *)a)->pid - ((const pent_t *)b)->pid;
}

static void build_ptable(reg_t *r) {
    free(r->pt);
    r->pt = NULL; r->npt = 0;
    int cap = 0;
    DIR *d = opendir("/proc");
    if (!d) return;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        pstat_t st;
        if (read_stat(atoi(e->d_name), &st) != 0) continue;
        if (grow((void **)&r->pt, &cap, r->npt, sizeof(pent_t)) < 0) break;
        pent_t *p = &r->pt[r->npt++];
        p->pid = st.pid; p->ppid = st.ppid; p->start = st.start; p->state = st.state;
    }
    closedir(d);
    qsort(r->pt, (size_t)r->npt, sizeof(pent_t), pent_cmp);
}

static int pt_index(reg_t *r, int pid) {
    int lo = 0, hi = r->npt - 1;
    while (lo <= hi) {
        int mid = (lo + hi) / 2;
        if (r->pt[mid].pid == pid) return mid;
        if (r->pt[mid].pid < pid) lo = mid + 1; else hi = mid - 1;
    }
    return -1;
}

static int pent_running(const pent_t *p) { return !is_gone_state(p->state); }

/* Marks the running members of j in mark[] (indexes into r->pt) and records newly seen
 * descendants as members. Returns the number marked. */
static int members(reg_t *r, job_t *j, char *mark) {
    memset(mark, 0, (size_t)r->npt);
    int n = 0;
    for (int k = 0; k < j->nm; k++) {
        int i = pt_index(r, j->m[k].pid);
        if (i >= 0 && r->pt[i].start == j->m[k].start && pent_running(&r->pt[i]) && !mark[i]) { mark[i] = 1; n++; }
    }
    for (int changed = 1; changed;) {
        changed = 0;
        for (int i = 0; i < r->npt; i++) {
            if (mark[i] || !pent_running(&r->pt[i])) continue;
            int p = pt_index(r, r->pt[i].ppid);
            if (p >= 0 && mark[p] && r->pt[p].start <= r->pt[i].start) { mark[i] = 1; n++; changed = 1; }
        }
    }
    for (int i = 0; i < r->npt; i++) {
        if (!mark[i]) continue;
        pref_t p = { r->pt[i].pid, r->pt[i].start };
        if (add_member(j, p) == 1) { j->total++; r->dirty = 1; }
    }
    return n;
}

/* Running members of j as pids (malloc'd), fresh from /proc. */
static int member_list(reg_t *r, job_t *j, pref_t **out, int fresh) {
    if (fresh || !r->pt) build_ptable(r);
    char *mark = calloc((size_t)r->npt + 1, 1);
    *out = NULL;
    if (!mark) return 0;
    int n = members(r, j, mark), k = 0;
    *out = calloc((size_t)n + 1, sizeof(pref_t));
    if (*out)
        for (int i = 0; i < r->npt; i++)
            if (mark[i]) { (*out)[k].pid = r->pt[i].pid; (*out)[k].start = r->pt[i].start; k++; }
    free(mark);
    return *out ? k : 0;
}

/* Ends every process of the job: stop them all until no new member appears, then kill. */
static void terminate_job(reg_t *r, job_t *j) {
    pref_t self = self_ref();
    pref_t *stopped = NULL;
    int ns = 0, caps = 0;
    for (int round = 0; round < 100; round++) {
        pref_t *now;
        int n = member_list(r, j, &now, 1), fresh = 0;
        for (int i = 0; i < n; i++) {
            if (now[i].pid == self.pid && now[i].start == self.start) { r->kill_self = 1; continue; }
            int seen = 0;
            for (int k = 0; k < ns; k++) if (stopped[k].pid == now[i].pid) { seen = 1; break; }
            if (seen) continue;
            if (grow((void **)&stopped, &caps, ns, sizeof(pref_t)) < 0) break;
            stopped[ns++] = now[i];
            kill(now[i].pid, SIGSTOP);
            fresh++;
        }
        free(now);
        if (!fresh) break;
    }
    for (int k = 0; k < ns; k++) {
        pstat_t st;
        if (read_stat(stopped[k].pid, &st) == 0 && st.start == stopped[k].start) {
            kill(stopped[k].pid, SIGKILL);
            kill(stopped[k].pid, SIGCONT);
            j->terminated++;
        }
    }
    /* Give the kernel a moment (at most half a second) to end them, so that whoever asked
     * finds them gone when the call returns, as Windows has them by then. */
    for (int wait = 0; wait < 100; wait++) {
        int left = 0;
        for (int k = 0; k < ns && !left; k++) left = pref_alive(stopped[k]);
        if (!left) break;
        struct timespec nap = { 0, 5000000 };
        nanosleep(&nap, NULL);
    }
    free(stopped);
    j->killed = 1;
    r->dirty = 1;
}

/* Brings the registry up to date: dead holders' handles are closed, descendants are recorded,
 * kill-on-close jobs without handles end their processes, ended members are dropped, and a job
 * with neither handles nor running members goes away. */
static void reg_settle(reg_t *r) {
    for (int i = 0; i < r->nj; i++) {
        job_t *j = &r->j[i];
        for (int k = 0; k < j->nh;)
            if (!pref_alive(j->h[k].holder)) { j->h[k] = j->h[--j->nh]; r->dirty = 1; } else k++;
    }
    int any_members = 0;
    for (int i = 0; i < r->nj; i++) any_members |= r->j[i].nm > 0;
    if (any_members) {
        build_ptable(r);
        char *mark = calloc((size_t)r->npt + 1, 1);
        if (mark) for (int i = 0; i < r->nj; i++) if (r->j[i].nm) members(r, &r->j[i], mark);
        free(mark);
    }
    for (int i = 0; i < r->nj; i++) {
        job_t *j = &r->j[i];
        if (j->nh == 0 && (j->flags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE) && j->nm && !j->killed) terminate_job(r, j);
        for (int k = 0; k < j->nm;)
            if (!pref_alive(j->m[k])) { j->m[k] = j->m[--j->nm]; r->dirty = 1; } else k++;
    }
    for (int i = 0; i < r->nj;) {
        if (r->j[i].nh == 0 && r->j[i].nm == 0) { free_job(&r->j[i]); r->j[i] = r->j[--r->nj]; r->dirty = 1; }
        else i++;
    }
}

static int reg_open(reg_t *r) {
    memset(r, 0, sizeof *r);
    r->lockfd = -1;
    const char *dir = reg_dir();
    if (mkdir(dir, 01777) == 0) chmod(dir, 01777);
    char path[4200];
    snprintf(path, sizeof path, "%s/lock", dir);
    r->lockfd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (r->lockfd < 0) { errno = ERROR_ACCESS_DENIED; return -1; }
    fchmod(r->lockfd, 0666);
    while (flock(r->lockfd, LOCK_EX) < 0) {
        if (errno != EINTR) { close(r->lockfd); errno = ERROR_ACCESS_DENIED; return -1; }
    }
    registry_user = getpid();
    if (reg_load(r) < 0) { close(r->lockfd); errno = ERROR_ACCESS_DENIED; return -1; }
    reg_settle(r);
    return 0;
}

/* Saves when something changed and unlocks; errno is kept for the caller. */
static void reg_close(reg_t *r) {
    int e = errno;
    if (r->dirty) { reg_settle(r); reg_save(r); }
    for (int i = 0; i < r->nj; i++) free_job(&r->j[i]);
    free(r->j);
    free(r->pt);
    if (r->lockfd >= 0) close(r->lockfd);
    if (r->kill_self) kill(getpid(), SIGKILL);
    errno = e;
}

static int same_ref(pref_t a, pref_t b) { return a.pid == b.pid && a.start == b.start; }

/* The job a handle held by `holder` refers to, and the handle's slot. */
static job_t *find_held(reg_t *r, uint64_t value, pref_t holder, int *slot) {
    for (int i = 0; i < r->nj; i++)
        for (int k = 0; k < r->j[i].nh; k++)
            if (r->j[i].h[k].value == value && same_ref(r->j[i].h[k].holder, holder)) {
                if (slot) *slot = k;
                return &r->j[i];
            }
    return NULL;
}

static job_t *own_job(reg_t *r, HANDLE h) {
    uint64_t v = (uint64_t)(uintptr_t)h;
    if ((v & HANDLE_TAG_MASK) != HANDLE_TAG_JOB) return NULL;
    return find_held(r, v, self_ref(), NULL);
}

static int is_member(reg_t *r, job_t *j, pref_t p) {
    pref_t *list;
    int n = member_list(r, j, &list, 0), found = 0;
    for (int i = 0; i < n; i++) if (same_ref(list[i], p)) found = 1;
    free(list);
    return found;
}

static uint64_t new_handle_value(reg_t *r) { return HANDLE_TAG_JOB | (r->next++ << 2); }

/* ---------------------------------------------------------------- used by proc.c */

int job_handle_is_ours(HANDLE h) {
    return ((uint64_t)(uintptr_t)h & HANDLE_TAG_MASK) == HANDLE_TAG_JOB;
}

int jobs_list_handles(pref_t holder, uint64_t **values) {
    reg_t r;
    *values = NULL;
    if (reg_open(&r) < 0) return -1;
    int n = 0, cap = 0;
    for (int i = 0; i < r.nj; i++)
        for (int k = 0; k < r.j[i].nh; k++)
            if (same_ref(r.j[i].h[k].holder, holder)) {
                if (grow((void **)values, &cap, n, sizeof(uint64_t)) < 0) break;
                (*values)[n++] = r.j[i].h[k].value;
            }
    reg_close(&r);
    return n;
}

int jobs_close_handle(HANDLE h) {
    reg_t r;
    int slot;
    if (!job_handle_is_ours(h) || reg_open(&r) < 0) return 0;
    job_t *j = find_held(&r, (uint64_t)(uintptr_t)h, self_ref(), &slot);
    if (j) { j->h[slot] = j->h[--j->nh]; r.dirty = 1; }
    reg_close(&r);
    return j != NULL;
}

int jobs_duplicate(HANDLE src, pref_t from, pref_t to, int close_source, HANDLE *out) {
    reg_t r;
    int slot;
    if (reg_open(&r) < 0) return -1;
    job_t *j = find_held(&r, (uint64_t)(uintptr_t)src, from, &slot);
    if (!j) { reg_close(&r); errno = ERROR_INVALID_HANDLE; return -1; }
    if (close_source) j->h[slot] = j->h[--j->nh];
    uint64_t v = new_handle_value(&r);
    if (add_handle(j, v, to) < 0) { reg_close(&r); errno = ERROR_GEN_FAILURE; return -1; }
    r.dirty = 1;
    reg_close(&r);
    *out = (HANDLE)(uintptr_t)v;
    return 0;
}

/* Windows closes a process's handles when it exits; so does this library at exit(). */
__attribute__((destructor)) static void close_held_jobs_at_exit(void) {
    if (registry_user != getpid()) return;
    reg_t r;
    if (reg_open(&r) < 0) return;
    pref_t self = self_ref();
    for (int i = 0; i < r.nj; i++)
        for (int k = 0; k < r.j[i].nh;)
            if (same_ref(r.j[i].h[k].holder, self)) { r.j[i].h[k] = r.j[i].h[--r.j[i].nh]; r.dirty = 1; } else k++;
    reg_close(&r);
}

/* ---------------------------------------------------------------- the kernel32 job API */

EXPORT HANDLE CreateJobObject(void *security, const WCHAR *name) {
    (void)security; (void)name;   /* named jobs are not stood in: each call makes a new job */
    reg_t r;
    if (reg_open(&r) < 0) return NULL;
    job_t *j = add_job(&r, r.next++);
    uint64_t v = new_handle_value(&r);
    if (!j || add_handle(j, v, self_ref()) < 0) { reg_close(&r); errno = ERROR_GEN_FAILURE; return NULL; }
    r.dirty = 1;
    reg_close(&r);
    return (HANDLE)(uintptr_t)v;
}
EXPORT HANDLE CreateJobObjectW(void *security, const WCHAR *name) __attribute__((alias("CreateJobObject")));

EXPORT BOOL SetInformationJobObject(HANDLE job, int32_t kind, const void *data, int32_t size) {
    reg_t r;
    if (reg_open(&r) < 0) return 0;
    job_t *j = own_job(&r, job);
    BOOL ok = 0;
    if (!j) errno = ERROR_INVALID_HANDLE;
    else if (kind != 9) errno = ERROR_INVALID_PARAMETER;     /* only JobObjectExtendedLimitInformation */
    else if (!data || size < 144) errno = ERROR_BAD_LENGTH;
    else {
        memcpy(&j->flags, (const char *)data + 16, 4);
        r.dirty = 1;
        ok = 1;
    }
    reg_close(&r);
    return ok;
}

EXPORT BOOL QueryInformationJobObject(HANDLE job, int32_t kind, void *data, int32_t size, int32_t *returned) {
    reg_t r;
    if (returned) *returned = 0;
    if (reg_open(&r) < 0) return 0;
    job_t *j = own_job(&r, job);
    unsigned char *b = data;
    BOOL ok = 0;
    if (!j) errno = ERROR_INVALID_HANDLE;
    else if (!b) errno = ERROR_INVALID_PARAMETER;
    else if (kind == 9) {                          /* JobObjectExtendedLimitInformation */
        if (size < 144) errno = ERROR_BAD_LENGTH;
        else { memset(b, 0, 144); put32(b, 16, j->flags); if (returned) *returned = 144; ok = 1; }
    } else if (kind == 1) {                        /* JobObjectBasicAccountingInformation */
        if (size < 48) errno = ERROR_BAD_LENGTH;
        else {
            pref_t *list;
            int n = member_list(&r, j, &list, 0);
            unsigned long long ut = 0, kt = 0;
            for (int i = 0; i < n; i++) {
                pstat_t st;
                if (read_stat(list[i].pid, &st) == 0) { ut += st.utime; kt += st.stime; }
            }
            free(list);
            uint64_t per = 10000000ULL / (uint64_t)clock_hz();
            memset(b, 0, 48);
            put64(b, 0, ut * per);               /* TotalUserTime */
            put64(b, 8, kt * per);               /* TotalKernelTime */
            put64(b, 16, ut * per);
            put64(b, 24, kt * per);
            put32(b, 36, j->total);              /* TotalProcesses */
            put32(b, 40, (uint32_t)n);           /* ActiveProcesses */
            put32(b, 44, j->terminated);         /* TotalTerminatedProcesses */
            if (returned) *returned = 48;
            ok = 1;
        }
    } else if (kind == 3) {                        /* JobObjectBasicProcessIdList */
        if (size < 8) errno = ERROR_BAD_LENGTH;
        else {
            pref_t *list;
            int n = member_list(&r, j, &list, 0);
            int fit = (int)((size - 8) / (int32_t)sizeof(uint64_t));
            int put = n < fit ? n : fit;
            put32(b, 0, (uint32_t)n);            /* NumberOfAssignedProcesses */
            put32(b, 4, (uint32_t)put);          /* NumberOfProcessIdsInList */
            for (int i = 0; i < put; i++) put64(b, 8 + 8 * (size_t)i, (uint64_t)list[i].pid);
            free(list);
            if (returned) *returned = 8 + 8 * put;
            if (put < n) errno = ERROR_MORE_DATA; else ok = 1;
        }
    } else errno = ERROR_INVALID_PARAMETER;
    reg_close(&r);
    return ok;
}

EXPORT BOOL AssignProcessToJobObject(HANDLE job, HANDLE process) {
    pref_t p;
    if (proc_handle_resolve(process, PROCESS_SET_QUOTA | PROCESS_TERMINATE, &p) < 0) return 0;
    reg_t r;
    if (reg_open(&r) < 0) return 0;
    job_t *j = own_job(&r, job);
    BOOL ok = 0;
    if (!j) errno = ERROR_INVALID_HANDLE;
    else if (!pref_alive(p)) errno = ERROR_ACCESS_DENIED;   /* the process has ended */
    else {
        int added = add_member(j, p);
        if (added < 0) errno = ERROR_GEN_FAILURE;
        else { if (added) j->total++; r.dirty = 1; ok = 1; }
    }
    reg_close(&r);
    return ok;
}

EXPORT BOOL IsProcessInJob(HANDLE process, HANDLE job, BOOL *result) {
    pref_t p;
    if (proc_handle_resolve(process, PROCESS_QUERY_LIMITED_INFORMATION, &p) < 0) return 0;
    reg_t r;
    if (reg_open(&r) < 0) return 0;
    BOOL ok = 1, in = 0;
    if (job) {
        job_t *j = own_job(&r, job);
        if (!j) { errno = ERROR_INVALID_HANDLE; ok = 0; }
        else in = is_member(&r, j, p);
    } else {
        for (int i = 0; i < r.nj && !in; i++) in = is_member(&r, &r.j[i], p);
    }
    reg_close(&r);
    if (ok && result) *result = in;
    return ok;
}

EXPORT BOOL TerminateJobObject(HANDLE job, uint32_t code) {
    (void)code;   /* SIGKILLed processes exit as Linux reports it (signal 9) */
    reg_t r;
    if (reg_open(&r) < 0) return 0;
    job_t *j = own_job(&r, job);
    if (j) terminate_job(&r, j);
    else errno = ERROR_INVALID_HANDLE;
    reg_close(&r);
    return j != NULL;
}

EXPORT BOOL DuplicateHandle(HANDLE source_process, HANDLE source, HANDLE target_process, HANDLE *target,
                            uint32_t access, BOOL inherit, uint32_t options) {
    (void)access; (void)inherit;   /* job handles carry all access; DUPLICATE_SAME_ACCESS assumed */
    pref_t from, to;
    if (target) *target = NULL;
    if (proc_handle_resolve(source_process, PROCESS_DUP_HANDLE, &from) < 0) return 0;
    if (proc_handle_resolve(target_process, PROCESS_DUP_HANDLE, &to) < 0) return 0;
    if (!target) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (job_handle_is_ours(source)) {
        HANDLE out;
        if (jobs_duplicate(source, from, to, options & 1 /* DUPLICATE_CLOSE_SOURCE */, &out) < 0) return 0;
        *target = out;
        return 1;
    }
    /* A process handle lives in this process's memory only, so it is duplicated only from
     * and into this process. */
    pref_t self = self_ref();
    if (!same_ref(from, self) || !same_ref(to, self)) { errno = ERROR_NOT_SUPPORTED; return 0; }
    HANDLE out = proc_duplicate_handle(source);
    if (!out) return 0;
    if ((options & 1) && source != PSEUDO_CURRENT_PROCESS) proc_close_handle(source);
    *target = out;
    return 1;
}

EXPORT BOOL CloseHandle(HANDLE h) {
    if (h == PSEUDO_CURRENT_PROCESS) return 1;
    if (proc_close_handle(h)) return 1;
    if (jobs_close_handle(h)) return 1;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

/* ---------------------------------------------------------------- ntdll */

EXPORT int32_t NtQueryObject(HANDLE h, int32_t kind, void *buffer, uint32_t length, uint32_t *returned) {
    if (returned) *returned = 0;
    if (kind != 2) return STATUS_INVALID_INFO_CLASS;   /* only ObjectTypeInformation */
    const char *type = NULL;
    pref_t p;
    if (job_handle_is_ours(h)) {
        reg_t r;
        if (reg_open(&r) == 0) { if (own_job(&r, h)) type = JOB_TYPE_NAME; reg_close(&r); }
    } else if (proc_handle_resolve(h, 0, &p) == 0) {
        type = "Process";
    }
    if (!type) return STATUS_INVALID_HANDLE;
    /* PUBLIC_OBJECT_TYPE_INFORMATION: TypeName (UNICODE_STRING), 22 reserved ULONGs, then the
     * name's characters. */
    size_t units = strlen(type);
    uint32_t need = (uint32_t)(104 + (units + 1) * 2);
    if (returned) *returned = need;
    if (!buffer || length < need) return STATUS_INFO_LENGTH_MISMATCH;
    unsigned char *b = buffer;
    memset(b, 0, need);
    put16(b, 0, (uint16_t)(units * 2));
    put16(b, 2, (uint16_t)(units * 2 + 2));
    put64(b, 8, (uint64_t)(uintptr_t)(b + 104));
    for (size_t i = 0; i < units; i++) put16(b, 104 + 2 * i, (uint16_t)type[i]);
    return STATUS_SUCCESS;
}
