/*
 * Gathers the constants, structure layouts and extern declarations for kernel32, ntdll, psapi,
 * iphlpapi and user32 that the scanner calls, plus one helper that turns the last Win32 error into
 * readable text. Process and job handles come back as SafeKernelHandle, whose release calls the
 * CloseHandle declared here, so the two types depend on each other. The ntdll functions have no
 * SetLastError and return an NTSTATUS int directly, the same type as the STATUS_* constants.
 * LastErrorText has to run straight after the failed call, before another interop call can replace
 * the stored code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PCHealthCheck.Core {

    /// Every P/Invoke the scanner uses, in one place, so each declaration can be checked
    /// against its documented signature rather than found scattered across a file.
    ///
    /// The kernel32, psapi and iphlpapi calls pass SetLastError = true, so a failure
    /// reason can be read with Marshal.GetLastWin32Error right after the failed call.
    public static class Native {
        // access rights
        public const uint PROCESS_TERMINATE = 0x0001, PROCESS_VM_READ = 0x0010, PROCESS_DUP_HANDLE = 0x0040,
            PROCESS_SET_QUOTA = 0x0100, PROCESS_QUERY_INFORMATION = 0x0400, PROCESS_QUERY_LIMITED_INFORMATION = 0x1000,
            SYNCHRONIZE = 0x00100000;
        /// <summary>
        /// Passed in DuplicateHandle's options; with this flag the duplicate gets the source
        /// handle's access and the access argument is ignored.
        /// </summary>
        public const uint DUPLICATE_SAME_ACCESS = 0x2;

        /// <summary>
        /// The values WaitForSingleObject returns; WAIT_FAILED is the uint form of -1.
        /// </summary>
        public const uint WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 0x102, WAIT_FAILED = 0xFFFFFFFF;

        /// <summary>
        /// The hex literals exceed int.MaxValue, so unchecked is needed. The cast keeps the 32-bit
        /// pattern, so each constant compares equal to the int that the ntdll calls return.
        /// </summary>
        public const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
        public const int STATUS_BUFFER_TOO_SMALL = unchecked((int)0xC0000023);
        public const int STATUS_BUFFER_OVERFLOW = unchecked((int)0x80000005);
        /// <summary>
        /// Plain Win32 error codes, in the form Marshal.GetLastWin32Error reports them.
        /// </summary>
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_PARAMETER = 87;

        /// <summary>
        /// When this limit is set on a job, closing the last handle to the job terminates every
        /// process in it. Disposing the job's SafeKernelHandle is one way that happens.
        /// </summary>
        public const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x00002000;
        /// <summary>
        /// Information class numbers for the kind parameter of QueryInformationJobObject and
        /// SetInformationJobObject.
        /// </summary>
        public const int JobObjectBasicAccountingInformation = 1;
        public const int JobObjectBasicProcessIdList = 3;
        public const int JobObjectExtendedLimitInformation = 9;
        /// <summary>
        /// JOBOBJECT_EXTENDED_LIMIT_INFORMATION is 144 bytes in a 64-bit process and 112 in a
        /// 32-bit one.
        /// </summary>
        public static readonly int JobExtendedLimitSize = IntPtr.Size == 8 ? 144 : 112;

        /// <summary>
        /// Takes a raw IntPtr rather than a SafeKernelHandle because SafeKernelHandle.ReleaseHandle
        /// calls it with its own raw handle value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// On failure the returned handle holds zero, so IsInvalid is true; the reason is then
        /// available from LastErrorText.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern SafeKernelHandle OpenProcess(uint access, bool inherit, int processId);
        /// <summary>
        /// Returns a pseudo handle (-1) that needs no closing. Wrapping it in a SafeKernelHandle
        /// would make it count as invalid, which is why it stays an IntPtr.
        /// </summary>
        [DllImport("kernel32.dll")] public static extern IntPtr GetCurrentProcess();
        /// <summary>
        /// All four values are FILETIME counts of 100 ns units. Creation and exit are instants
        /// since 1601 UTC, the form that ProcInfo.CreateFileTime reads with FromFileTimeUtc; kernel
        /// and user are durations.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GetProcessTimes(SafeKernelHandle process, out long creation, out long exit, out long kernel, out long user);
        /// <summary>
        /// size is in/out: the StringBuilder capacity in characters on entry, and the length
        /// written, without the terminator, on return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool QueryFullProcessImageName(SafeKernelHandle process, int flags, StringBuilder name, ref int size);
        /// <summary>
        /// Addresses and sizes are IntPtr so they follow the pointer width of the current process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool ReadProcessMemory(SafeKernelHandle process, IntPtr address, IntPtr buffer, IntPtr size, out IntPtr read);
        /// <summary>
        /// sourceHandle is a raw value that belongs to the source process, so it cannot be a
        /// SafeKernelHandle here. The duplicate lands in targetProcess and is returned as a
        /// SafeKernelHandle the caller owns.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool DuplicateHandle(SafeKernelHandle sourceProcess, IntPtr sourceHandle, IntPtr targetProcess, out SafeKernelHandle target, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool IsProcessInJob(SafeKernelHandle process, SafeKernelHandle job, out bool result);
        /// <summary>
        /// data is an unmanaged buffer of size bytes, for example JobExtendedLimitSize for the
        /// extended limit class; returned gets the byte count written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool QueryInformationJobObject(SafeKernelHandle job, int kind, IntPtr data, int size, out int returned);
        /// <summary>
        /// Passing a null name creates an unnamed job.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeKernelHandle CreateJobObject(IntPtr security, string name);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetInformationJobObject(SafeKernelHandle job, int kind, IntPtr data, int size);
        /// <summary>
        /// One overload takes a SafeKernelHandle; the other takes a raw IntPtr such as the pseudo
        /// handle from GetCurrentProcess.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool AssignProcessToJobObject(SafeKernelHandle job, SafeKernelHandle process);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool AssignProcessToJobObject(SafeKernelHandle job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool TerminateJobObject(SafeKernelHandle job, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool TerminateProcess(SafeKernelHandle process, uint exitCode);
        /// <summary>
        /// Returns WAIT_OBJECT_0, WAIT_TIMEOUT or WAIT_FAILED for a process handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern uint WaitForSingleObject(SafeKernelHandle handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GetExitCodeProcess(SafeKernelHandle process, out uint code);
        /// <summary>
        /// Milliseconds since boot, as a 64-bit count that does not wrap the way the 32-bit
        /// GetTickCount does.
        /// </summary>
        [DllImport("kernel32.dll")] public static extern ulong GetTickCount64();
        /// Which desktop session a process runs in.
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool ProcessIdToSessionId(int processId, out int sessionId);

        // ntdll entry points
        [DllImport("ntdll.dll")] public static extern int NtQuerySystemInformation(int kind, IntPtr buffer, int length, out int returned);
        /// <summary>
        /// The SafeKernelHandle overload suits opened processes; the IntPtr overload accepts the
        /// GetCurrentProcess pseudo handle. returned receives a byte length.
        /// </summary>
        [DllImport("ntdll.dll")] public static extern int NtQueryInformationProcess(SafeKernelHandle process, int kind, IntPtr buffer, int length, out int returned);
        [DllImport("ntdll.dll")] public static extern int NtQueryInformationProcess(IntPtr process, int kind, IntPtr buffer, int length, out int returned);
        [DllImport("ntdll.dll")] public static extern int NtQueryObject(SafeKernelHandle handle, int kind, IntPtr buffer, int length, out int returned);

        /// <summary>
        /// Fields follow the native layout in sequential order. The API needs dwLength set to the
        /// structure's size before the call.
        /// </summary>
        public struct MEMORYSTATUSEX {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

        /// <summary>
        /// The UIntPtr fields are SIZE_T, so they change width with the process bitness. The memory
        /// figures are page counts, which must be multiplied by PageSize to give bytes.
        /// </summary>
        public struct PERFORMANCE_INFORMATION {
            public uint cb;
            public UIntPtr CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable,
                SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
            public uint HandleCount, ProcessCount, ThreadCount;
        }
        /// <summary>
        /// size is the byte size of the structure being filled.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION info, uint size);

        /// <summary>
        /// Returns a Win32 error code rather than a bool. When the buffer is too small, it writes
        /// the needed byte count into size.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int family, int tableClass, int reserved);

        /// <summary>
        /// The callback returns true to continue the enumeration and false to stop it. The delegate
        /// must stay referenced until EnumWindows returns.
        /// </summary>
        public delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr window);
        /// <summary>
        /// Returns the thread id of the window's creator and writes the owning process id to
        /// processId.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr window);
        /// <summary>
        /// command is an SW_* show-state value.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr window);

        /// The Windows error from the most recent failed API call, as text.
        public static string LastErrorText() {
            // Read first, since any later interop call may overwrite the thread's last-error
            // value.
            int code = Marshal.GetLastWin32Error();
            // Win32Exception turns the code into the system's message text; the number is appended
            // so that an unknown code still shows something.
            return new Win32Exception(code).Message + " (Windows error " + code + ")";
        }
    }
}
