/* Stands in for Windows on Linux: a project's dev launcher, as a project pack's launcher
 * profile describes it. On Windows the launcher owns its worker through a kill-on-close Job
 * Object; here it does the same through the Job Objects of the win32 stand-in library
 * (stubs/win32, compiled in), so PC Health Check's JobInspector can verify the ownership.
 *
 *   dev-launcher PROGRAM [ARGS...]
 *
 * Creates a job with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE, starts PROGRAM as the worker (it is
 * assigned to the job before it runs, like CREATE_SUSPENDED + assign + resume), waits for it
 * and exits with its exit code (128 + signal when a signal ended it). Leaving closes the job
 * handle, which ends whatever is left of the worker's tree; so does SIGINT, SIGTERM or SIGHUP
 * to the launcher. As a child subreaper it adopts the worker's orphaned descendants and puts
 * them in the job, so they stay members as they would on Windows. */
#define _GNU_SOURCE
#include "win32stub.h"

#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

static volatile sig_atomic_t stop_signal;

static void on_signal(int sig) { stop_signal = sig; }
static void on_child(int sig) { (void)sig; }

/* A subreaper adopts the orphans of its tree. They came from the worker's tree, so they belong
 * to its job, as they would on Windows where no parent change takes a process out of a job.
 * The launcher's children other than the worker are put in the job (each once). */
static void adopt_orphans(HANDLE job, pid_t worker) {
    static pref_t done[4096];
    static int ndone;
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/task/%d/children", (int)getpid(), (int)getpid());
    FILE *f = fopen(path, "re");
    if (!f) return;
    int pid;
    while (fscanf(f, "%d", &pid) == 1) {
        pstat_t st;
        if (pid == worker || read_stat(pid, &st) != 0) continue;
        int seen = 0;
        for (int i = 0; i < ndone && !seen; i++) seen = done[i].pid == pid && done[i].start == st.start;
        if (seen) continue;
        HANDLE h = OpenProcess(PROCESS_SET_QUOTA | PROCESS_TERMINATE, 0, pid);
        if (h) { AssignProcessToJobObject(job, h); CloseHandle(h); }
        pref_t r = { pid, st.start };
        if (ndone < (int)(sizeof done / sizeof done[0])) done[ndone++] = r;
    }
    fclose(f);
}

int main(int argc, char **argv) {
    if (argc < 2) {
        fprintf(stderr, "usage: %s PROGRAM [ARGS...]\n", argv[0]);
        return 2;
    }
    prctl(PR_SET_CHILD_SUBREAPER, 1, 0, 0, 0);

    HANDLE job = CreateJobObject(NULL, NULL);
    if (!job) { fprintf(stderr, "dev-launcher: could not create a job (error %d)\n", errno); return 1; }
    unsigned char limits[144] = { 0 };
    uint32_t flags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
    memcpy(limits + 16, &flags, 4);
    if (!SetInformationJobObject(job, 9, limits, sizeof limits)) {
        fprintf(stderr, "dev-launcher: could not set kill-on-close (error %d)\n", errno);
        CloseHandle(job);
        return 1;
    }

    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_signal;   /* no SA_RESTART: a signal cuts the wait short */
    sigaction(SIGINT, &sa, NULL);
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGHUP, &sa, NULL);
    sa.sa_handler = on_child;
    sa.sa_flags = SA_NOCLDSTOP;
    sigaction(SIGCHLD, &sa, NULL);

    int gate[2];
    if (pipe2(gate, O_CLOEXEC) < 0) { perror("dev-launcher: pipe"); CloseHandle(job); return 1; }
    pid_t worker = fork();
    if (worker < 0) { perror("dev-launcher: fork"); CloseHandle(job); return 1; }
    if (worker == 0) {
        char go = 0;
        close(gate[1]);
        /* Runs only once the launcher has put it in the job. */
        if (read(gate[0], &go, 1) != 1 || go != 'x') _exit(1);
        execvp(argv[1], argv + 1);
        fprintf(stderr, "dev-launcher: cannot run %s: %s\n", argv[1], strerror(errno));
        _exit(127);
    }
    close(gate[0]);
    HANDLE process = OpenProcess(PROCESS_SET_QUOTA | PROCESS_TERMINATE | SYNCHRONIZE, 0, worker);
    if (!process || !AssignProcessToJobObject(job, process)) {
        fprintf(stderr, "dev-launcher: could not put the worker in the job (error %d)\n", errno);
        kill(worker, SIGKILL);
        waitpid(worker, NULL, 0);
        CloseHandle(job);
        return 1;
    }
    CloseHandle(process);
    if (write(gate[1], "x", 1) != 1) { kill(worker, SIGKILL); }
    close(gate[1]);

    int code = 1;
    for (;;) {
        int status;
        pid_t done;
        while ((done = waitpid(-1, &status, WNOHANG)) > 0 && done != worker) {}   /* reap orphans */
        if (done == worker) {
            code = WIFEXITED(status) ? WEXITSTATUS(status) : WIFSIGNALED(status) ? 128 + WTERMSIG(status) : 1;
            break;
        }
        adopt_orphans(job, worker);
        if (stop_signal) { code = 128 + stop_signal; break; }
        struct timespec nap = { 0, 250000000 };
        nanosleep(&nap, NULL);   /* cut short by SIGCHLD or a stop signal */
    }
    adopt_orphans(job, worker);
    CloseHandle(job);   /* kill-on-close: ends what is left of the worker's tree */
    return code;
}
