/* Stands in for Windows on Linux: the shared declarations of libwin32stub.so, the library
 * that replaces kernel32.dll, ntdll.dll, psapi.dll, iphlpapi.dll and user32.dll for PC Health
 * Check running under Mono. Every answer is read from this machine's /proc or its X display;
 * nothing is canned. */
#ifndef WIN32STUB_H
#define WIN32STUB_H

#include <stdint.h>
#include <stddef.h>
#include <string.h>

typedef int32_t BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define EXPORT __attribute__((visibility("default")))

/* Windows error codes, handed to Mono through errno (it reads SetLastError from there). */
#define ERROR_ACCESS_DENIED        5
#define ERROR_INVALID_HANDLE       6
#define ERROR_BAD_LENGTH          24
#define ERROR_GEN_FAILURE         31
#define ERROR_NOT_SUPPORTED       50
#define ERROR_INVALID_PARAMETER   87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA           234
#define ERROR_PARTIAL_COPY        299
#define ERROR_NOACCESS            998

#define STATUS_SUCCESS               0
#define STATUS_INFO_LENGTH_MISMATCH  ((int32_t)0xC0000004)
#define STATUS_INVALID_INFO_CLASS    ((int32_t)0xC0000003)
#define STATUS_INVALID_HANDLE        ((int32_t)0xC0000008)
#define STATUS_ACCESS_DENIED         ((int32_t)0xC0000022)
#define STATUS_PROCESS_IS_TERMINATING ((int32_t)0xC000010A)

/* Process access rights. */
#define PROCESS_TERMINATE                 0x0001
#define PROCESS_VM_READ                   0x0010
#define PROCESS_DUP_HANDLE                0x0040
#define PROCESS_SET_QUOTA                 0x0100
#define PROCESS_QUERY_INFORMATION         0x0400
#define PROCESS_QUERY_LIMITED_INFORMATION 0x1000
#define SYNCHRONIZE                       0x00100000
#define PROCESS_ALL_ACCESS                0x001FFFFF

#define JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE 0x2000

/* Handles this library issues carry a tag no user-space pointer can have (bits 48 and up), so
 * a handle it did not issue, such as Mono's Process.Handle, is told apart. Low bits: a serial
 * times four, as Windows handles are multiples of four. */
#define HANDLE_TAG_MASK  0xFFFFF00000000000ULL
#define HANDLE_TAG_PROC  0x0057100000000000ULL
#define HANDLE_TAG_JOB   0x0057200000000000ULL
#define PSEUDO_CURRENT_PROCESS ((HANDLE)(intptr_t)-1)

#define FILETIME_UNIX_EPOCH 116444736000000000LL   /* 1970-01-01 in 100 ns units since 1601 */

/* One process as /proc/<pid>/stat shows it. */
typedef struct {
    int pid, ppid;
    char state;
    unsigned flags;
    long threads;
    unsigned long long utime, stime, start;   /* clock ticks */
    unsigned long minflt, majflt;
    char comm[64];
} pstat_t;

/* A process instance: a pid and its start time in clock ticks. */
typedef struct { int pid; unsigned long long start; } pref_t;

/* The exported Windows API (what Mono's DllImports bind to, and what dev-launcher calls). */
EXPORT BOOL     CloseHandle(HANDLE h);
EXPORT HANDLE   GetCurrentProcess(void);
EXPORT HANDLE   OpenProcess(uint32_t access, BOOL inherit, int32_t pid);
EXPORT BOOL     GetProcessTimes(HANDLE h, int64_t *creation, int64_t *exit_time, int64_t *kernel, int64_t *user);
EXPORT BOOL     QueryFullProcessImageName(HANDLE h, int32_t flags, WCHAR *name, int32_t *size);
EXPORT BOOL     ReadProcessMemory(HANDLE h, const void *address, void *buffer, size_t size, size_t *read_out);
EXPORT BOOL     TerminateProcess(HANDLE h, uint32_t code);
EXPORT uint32_t WaitForSingleObject(HANDLE h, uint32_t ms);
EXPORT BOOL     ProcessIdToSessionId(uint32_t pid, uint32_t *session);
EXPORT uint64_t GetTickCount64(void);
EXPORT HANDLE   CreateJobObject(void *security, const WCHAR *name);
EXPORT BOOL     SetInformationJobObject(HANDLE job, int32_t kind, const void *data, int32_t size);
EXPORT BOOL     QueryInformationJobObject(HANDLE job, int32_t kind, void *data, int32_t size, int32_t *returned);
EXPORT BOOL     AssignProcessToJobObject(HANDLE job, HANDLE process);
EXPORT BOOL     IsProcessInJob(HANDLE process, HANDLE job, BOOL *result);
EXPORT BOOL     TerminateJobObject(HANDLE job, uint32_t code);
EXPORT BOOL     DuplicateHandle(HANDLE source_process, HANDLE source, HANDLE target_process, HANDLE *target,
                                uint32_t access, BOOL inherit, uint32_t options);
EXPORT int32_t  NtQuerySystemInformation(int32_t kind, void *buffer, uint32_t length, uint32_t *returned);
EXPORT int32_t  NtQueryInformationProcess(HANDLE h, int32_t kind, void *buffer, uint32_t length, uint32_t *returned);
EXPORT int32_t  NtQueryObject(HANDLE h, int32_t kind, void *buffer, uint32_t length, uint32_t *returned);
EXPORT uint32_t GetExtendedTcpTable(void *table, uint32_t *size, BOOL sort, uint32_t family, int32_t table_class, uint32_t reserved);
/* GetPerformanceInfo (psapi) is declared with its struct in perf.c; EnumWindows,
 * IsWindowVisible and GetWindowThreadProcessId (user32) with the callback type in user32.c. */

/* Little-endian fields of the Windows structures the library fills. */
static inline void put16(unsigned char *b, size_t off, uint16_t v) { memcpy(b + off, &v, 2); }
static inline void put32(unsigned char *b, size_t off, uint32_t v) { memcpy(b + off, &v, 4); }
static inline void put64(unsigned char *b, size_t off, uint64_t v) { memcpy(b + off, &v, 8); }

/* proc.c */
int  read_stat(int pid, pstat_t *st);                  /* 0, or -1 when there is no such pid */
int  is_gone_state(char state);                        /* a zombie or dead process */
int  pref_alive(pref_t r);                              /* running (not a zombie) and still that instance */
int64_t ticks_to_filetime(unsigned long long ticks);   /* start ticks as FILETIME */
int64_t now_filetime(void);
long clock_hz(void);
pref_t self_ref(void);
int  is_kernel_thread(const pstat_t *st);
size_t utf8_to_utf16(const char *s, size_t n, WCHAR *out);   /* out may be NULL to count */
char *read_file(const char *path, size_t *len);              /* malloc'd, NUL-terminated */
int  count_fds(int pid);
/* Resolves a process handle (or the pseudo handle) to the instance it names, checking that it
 * was opened with all the rights in `need`. -1 with errno set (6 or 5) when it cannot. */
int  proc_handle_resolve(HANDLE h, uint32_t need, pref_t *out);
int  proc_close_handle(HANDLE h);             /* 1 when h was a process handle of ours */
HANDLE proc_duplicate_handle(HANDLE h);       /* a new handle of this process to the same process */

/* jobs.c */
int  job_handle_is_ours(HANDLE h);
int  jobs_list_handles(pref_t holder, uint64_t **values);     /* job handles that process holds */
int  jobs_close_handle(HANDLE h);                             /* 1 closed, 0 not a held job handle */
int  jobs_duplicate(HANDLE src, pref_t from, pref_t to, int close_source, HANDLE *out);

#endif
