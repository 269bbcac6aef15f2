using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// One point-in-time reading of the machine. Carries its own timestamp because
    /// every verdict that compares against it has to know how old it is.
    /// </summary>
    public sealed class ProcessSnapshot
    {
        public DateTime TakenUtc = DateTime.UtcNow;
        public List<ProcInfo> All = new List<ProcInfo>();
        public Dictionary<int, ProcInfo> ByPid = new Dictionary<int, ProcInfo>();

        // CurrentSessionId is the session this program runs in. CwdReader opens a handle on the
        // process only when a cwd is asked for.
        public int CurrentSessionId;
        public int OwnPid;
        public Func<ProcInfo, string> CwdReader;
        public HashSet<int> VisibleWindowPids = new HashSet<int>();
        Dictionary<int, List<ProcInfo>> children;

        public void Add(ProcInfo p)
        {
            All.Add(p);
            ByPid[p.Pid] = p;     // last one wins, because Windows can hand out a PID twice
            children = null;
        }

        /// <summary>
        /// Resolves an identity captured earlier. Identity, not the PID alone: the same PID may have
        /// been reused by something else since then, and acting on that would be exactly wrong.
        /// </summary>
        public ProcInfo Find(ProcIdentity id)
        {
            ProcInfo p;
            if (id == null || !ByPid.TryGetValue(id.Pid, out p)) return null;
            // A live entry at the same PID with a different creation time is a different process,
            // so the identity no longer resolves.
            if (p.CreateFileTime != id.CreateFileTime) return null;
            return p;
        }

        /// <summary>
        /// The parent, but only if it is still the SAME process. A PID gets reused, and a tree built
        /// on a bare PID quietly attaches a stranger underneath whatever now sits at that number. The
        /// creation time is how we tell "the parent" apart from "a parent with that number".
        /// </summary>
        public ProcInfo VerifiedParent(ProcInfo p)
        {
            if (p == null || p.ParentPid <= 0 || p.ParentPid == p.Pid) return null;
            ProcInfo parent;
            if (!ByPid.TryGetValue(p.ParentPid, out parent)) return null;
            // A missing creation time on either side (zero) skips the check rather than rejecting
            // the parent.
            if (p.CreateFileTime > 0 && parent.CreateFileTime > 0 && parent.CreateFileTime > p.CreateFileTime)
                return null;   // the parent is NEWER than the child: that number was reused
            return parent;
        }

        public List<ProcInfo> Children(ProcInfo p)
        {
            // The parent map is built lazily on first use and thrown away by Add, so it always
            // reflects every process added so far.
            if (children == null)
            {
                children = new Dictionary<int, List<ProcInfo>>();
                foreach (ProcInfo c in All)
                {
                    ProcInfo par = VerifiedParent(c);
                    if (par == null) continue;
                    List<ProcInfo> list;
                    if (!children.TryGetValue(par.Pid, out list))
                        children[par.Pid] = list = new List<ProcInfo>();
                    list.Add(c);
                }
            }
            List<ProcInfo> r;
            // A process with no verified children gets a fresh empty list, never null.
            return children.TryGetValue(p.Pid, out r) ? r : new List<ProcInfo>();
        }

        /// <summary>The root plus everything under it, however deep it goes.</summary>
        public List<ProcInfo> Tree(ProcInfo root)
        {
            var out_ = new List<ProcInfo>();
            HashSet<int> seen = new HashSet<int>();   // a pid can repeat, and pid 0 is its own parent
            Stack<ProcInfo> st = new Stack<ProcInfo>();
            st.Push(root);
            while (st.Count > 0)
            {
                ProcInfo p = st.Pop();
                // Stops at a PID already visited, so a parent cycle cannot loop forever.
                if (!seen.Add(p.Pid)) continue;
                out_.Add(p);
                foreach (ProcInfo c in Children(p)) st.Push(c);
            }
            return out_;
        }

        public bool HasAncestor(ProcInfo p, Func<ProcInfo, bool> test)
        {
            HashSet<int> seen = new HashSet<int>();   // a reported parent cycle would loop forever here
            for (ProcInfo cur = VerifiedParent(p); cur != null && seen.Add(cur.Pid); cur = VerifiedParent(cur))
                if (test(cur)) return true;
            return false;
        }

        /// <summary>
        /// The process's current directory, read once and remembered. A snapshot with no reader
        /// attached reports no cwd for anything.
        /// </summary>
        public string Cwd(ProcInfo p)
        {
            if (p == null) return null;
            // The flag is set before the read, so a failed or throwing read is not retried; the
            // process answers null from then on.
            if (!p.cwdRead)
            {
                p.cwdRead = true;
                try { p.cwd = CwdReader != null ? CwdReader(p) : null; }
                catch (Exception) { p.cwd = null; }   // a process can die between the listing and the read
            }
            return p.cwd;
        }

        /// <summary>Used by tests, which cannot read a real process's memory from here.</summary>
        public static void SetCwd(ProcInfo p, string cwd) { p.cwd = cwd; p.cwdRead = true; }
    }

    /// <summary>
    /// Lists every process on the machine with its vital signs.
    ///
    /// One NtQuerySystemInformation call returns memory, thread count, handle count and creation
    /// time for all of them at once. Process names and parent links come with that same call.
    ///
    /// The per-process step then reads the executable path and the command line. Each of those is
    /// optional: a process belonging to another user, or a protected system process, simply won't
    /// open, so the name and parent survive even when these don't.
    /// </summary>
    public class ProcessReader
    {
        const int SystemProcessInformation = 5;
        const int ProcessBasicInformation = 0;
        const int ProcessCommandLineInformation = 60;

        /// <summary>
        /// Reads the process list. Virtual so a test can substitute the reading here while
        /// exercising everything built on top of it.
        /// </summary>
        public virtual ProcessSnapshot Take()
        {
            var snap = new ProcessSnapshot();
            snap.OwnPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            // A failed lookup leaves the session as -1, which matches no real session.
            int s; snap.CurrentSessionId = Native.ProcessIdToSessionId(snap.OwnPid, out s) ? s : -1;
            snap.CwdReader = p => ReadCurrentDirectory(p.Pid, p.CreateFileTime);
            int bufferSize = 1024 * 1024;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // It asks again each time it is told the buffer is too small, because the process
                // list can grow between the two calls and a buffer sized to it would then be short.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    buffer = Marshal.AllocHGlobal(bufferSize);
                    int returned;
                    int status = Native.NtQuerySystemInformation(SystemProcessInformation, buffer, bufferSize, out returned);
                    if (status == 0) break;
                    Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero;

                    if (status != Native.STATUS_INFO_LENGTH_MISMATCH)
                        throw new InvalidOperationException("Windows refused to list processes (status 0x" + status.ToString("X8") + ").");
                    // Grows to at least double, or to what Windows reported plus 256 KB of
                    // headroom for processes started before the next call.
                    bufferSize = Math.Max(bufferSize * 2, returned + 256 * 1024);
                }
                if (buffer == IntPtr.Zero)
                    throw new InvalidOperationException("The process list kept changing size; it could not be read.");

                // Offsets within SYSTEM_PROCESS_INFORMATION, x64 (x86 after the slash where the
                // 4-byte pointers of a 32-bit process move them):
                //   0  NextEntryOffset     4  NumberOfThreads     8  WorkingSetPrivateSize
                //  32  CreateTime         56  ImageName.Length   64/60  ImageName.Buffer
                //  80/68  UniqueProcessId    88/72  InheritedFromUniqueProcessId   96/76  HandleCount
                //  100/80 SessionId          144/104 WorkingSetSize    200/132 PrivatePageCount
                bool x64 = IntPtr.Size == 8;
                long offset = 0;
                while (true)
                {
                    IntPtr e = new IntPtr(buffer.ToInt64() + offset);
                    var p = new ProcInfo();
                    int next = Marshal.ReadInt32(e, 0);
                    p.Threads = Marshal.ReadInt32(e, 4);
                    p.PrivateWorkingSet = Marshal.ReadInt64(e, 8);
                    p.CreateFileTime = Marshal.ReadInt64(e, 32);
                    int nameLen = (ushort)Marshal.ReadInt16(e, 56);
                    IntPtr namePtr = Marshal.ReadIntPtr(e, x64 ? 64 : 60);
                    p.Pid = (int)Marshal.ReadIntPtr(e, x64 ? 80 : 68).ToInt64();
                    p.ParentPid = (int)Marshal.ReadIntPtr(e, x64 ? 88 : 72).ToInt64();
                    p.Handles = Marshal.ReadInt32(e, x64 ? 96 : 76);
                    p.SessionId = Marshal.ReadInt32(e, x64 ? 100 : 80);
                    p.WorkingSet = Marshal.ReadIntPtr(e, x64 ? 144 : 104).ToInt64();
                    p.PrivateCommit = Marshal.ReadIntPtr(e, x64 ? 200 : 132).ToInt64();
                    // The name length is in bytes, so it is halved for the character count; an
                    // entry with no name is pid 0 or a kernel process, labelled by pid.
                    p.Name = namePtr != IntPtr.Zero && nameLen > 0 ? Marshal.PtrToStringUni(namePtr, nameLen / 2) : (p.Pid == 0 ? "System Idle Process" : "System");
                    snap.Add(p);
                    if (next == 0) break;
                    offset += next;
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }

            foreach (ProcInfo p in snap.All)
            {
                // PIDs 0 and 4 are kernel entries with no path or command line to read; the loop
                // skips them.
                if (p.Pid <= 4) continue;
                FillDetails(p);
            }
            try
            {
                Native.EnumWindowsCallback cb = (window, parameter) =>
                {
                    int owner;
                    if (Native.IsWindowVisible(window) && Native.GetWindowThreadProcessId(window, out owner) != 0) snap.VisibleWindowPids.Add(owner);
                    return true;
                };
                // Any failure while listing windows is swallowed, leaving the visible set partial
                // or empty rather than losing the snapshot.
                Native.EnumWindows(cb, IntPtr.Zero);
                // The callback must stay alive for as long as native code may call it.
                GC.KeepAlive(cb);
            }
            catch (Exception) { }
            return snap;
        }

        static void FillDetails(ProcInfo p)
        {
            using (SafeKernelHandle h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, p.Pid))
            {
                if (h.IsInvalid) return;
                // Prove the handle is still THIS process. The listing and this open are two separate
                // steps, and a PID gets reused in between, so opening by number alone could read an
                // entirely different process's path off a recycled PID.
                long created, exited, kernel, user;
                if (!Native.GetProcessTimes(h, out created, out exited, out kernel, out user)) return;
                // A listing entry with no creation time (zero) is accepted on any handle that
                // opens.
                if (p.CreateFileTime != 0 && created != p.CreateFileTime) return;
                p.Accessible = true;

                var sb = new System.Text.StringBuilder(1024);
                int size = sb.Capacity;
                // On success size holds the characters written, which trims the unused capacity.
                if (Native.QueryFullProcessImageName(h, 0, sb, ref size))
                    p.ImagePath = sb.ToString(0, size);

                p.CommandLine = ReadCommandLine(h);
            }
        }

        static string ReadCommandLine(SafeKernelHandle h)
        {
            int needed;
            // The first call passes no buffer only to learn the size needed; its status is not
            // checked.
            Native.NtQueryInformationProcess(h, ProcessCommandLineInformation, IntPtr.Zero, 0, out needed);
            // A size of zero means the query failed outright; anything above 256 KB is refused
            // rather than allocated.
            if (needed <= 0 || needed > 256 * 1024) return null;
            IntPtr buf = Marshal.AllocHGlobal(needed);
            try
            {
                if (Native.NtQueryInformationProcess(h, ProcessCommandLineInformation, buf, needed, out needed) != 0)
                    return null;
                // A UNICODE_STRING: Length(2) MaximumLength(2) Buffer(pointer), padded to 8.
                int len = (ushort)Marshal.ReadInt16(buf, 0);
                IntPtr strPtr = Marshal.ReadIntPtr(buf, IntPtr.Size);
                // A command line with no buffer is reported as empty, which differs from null,
                // meaning it could not be read.
                if (strPtr == IntPtr.Zero) return "";
                return Marshal.PtrToStringUni(strPtr, len / 2);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Where a process says it is running: the current directory recorded in its PEB
        /// (RTL_USER_PROCESS_PARAMETERS.CurrentDirectory). Only read from a 64-bit process, and only
        /// after the handle has been proven to belong to the expected process.
        /// </summary>
        public static string ReadCurrentDirectory(int pid, long expectedCreateFileTime)
        {
            // The PEB offsets below are the 64-bit layout, so a 32-bit build reads nothing rather
            // than the wrong fields.
            if (!Environment.Is64BitProcess) return null;
            using (SafeKernelHandle h = Native.OpenProcess(Native.PROCESS_QUERY_INFORMATION | Native.PROCESS_VM_READ, false, pid))
            {
                if (h.IsInvalid) return null;
                long created, exited, kernel, user;
                if (!Native.GetProcessTimes(h, out created, out exited, out kernel, out user)) return null;
                if (expectedCreateFileTime != 0 && created != expectedCreateFileTime) return null;

                IntPtr pbi = Marshal.AllocHGlobal(48);
                try
                {
                    int got;
                    if (Native.NtQueryInformationProcess(h, ProcessBasicInformation, pbi, 48, out got) != 0) return null;
                    IntPtr peb = Marshal.ReadIntPtr(pbi, 8);                                   // PebBaseAddress
                    if (peb == IntPtr.Zero) return null;

                    IntPtr paramsPtr;
                    if (!ReadPointer(h, Add(peb, 0x20), out paramsPtr) || paramsPtr == IntPtr.Zero) return null;

                    // CurrentDirectory.DosPath is a UNICODE_STRING at offset 0x38.
                    byte[] str = ReadBytes(h, Add(paramsPtr, 0x38), 16);
                    if (str == null) return null;
                    int len = BitConverter.ToUInt16(str, 0);
                    IntPtr buf = new IntPtr(BitConverter.ToInt64(str, 8));
                    // The length is in bytes; zero means no directory was recorded.
                    if (len == 0 || len > 0xFFFE || buf == IntPtr.Zero) return null;

                    byte[] data = ReadBytes(h, buf, len);
                    if (data == null) return null;
                    string dir = System.Text.Encoding.Unicode.GetString(data);
                    // "C:\" keeps its backslash - it is the whole path, not a redundant one.
                    if (dir.Length > 3) dir = dir.TrimEnd('\\');
                    return dir;
                }
                finally { Marshal.FreeHGlobal(pbi); }
            }
        }

        static IntPtr Add(IntPtr p, int offset) { return new IntPtr(p.ToInt64() + offset); }

        static bool ReadPointer(SafeKernelHandle h, IntPtr address, out IntPtr value)
        {
            value = IntPtr.Zero;
            byte[] b = ReadBytes(h, address, 8);
            if (b == null) return false;
            value = new IntPtr(BitConverter.ToInt64(b, 0));
            return true;
        }

        static byte[] ReadBytes(SafeKernelHandle h, IntPtr address, int count)
        {
            IntPtr buf = Marshal.AllocHGlobal(count);
            try
            {
                IntPtr got;
                // A short read counts as a failure, so callers never see a partly filled buffer.
                if (!Native.ReadProcessMemory(h, address, buf, new IntPtr(count), out got) || got.ToInt64() != count)
                    return null;
                byte[] data = new byte[count];
                Marshal.Copy(buf, data, 0, count);
                return data;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }
}
