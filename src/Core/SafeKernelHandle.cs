using System;
using Microsoft.Win32.SafeHandles;

namespace PCHealthCheck.Core {

    /// A kernel object handle that the process releases exactly once on every path.
    public sealed class SafeKernelHandle : SafeHandleZeroOrMinusOneIsInvalid {
        /// <summary>
        /// The parameterless constructor lets the interop marshaller build the handle that a
        /// P/Invoke returns.
        /// </summary>
        public SafeKernelHandle() : base(true) {
        }
        /// <summary>
        /// With owns false the handle is wrapped but never closed by this object.
        /// </summary>
        public SafeKernelHandle(IntPtr existing, bool owns) : base(owns) {
            SetHandle(existing);
        }
        /// <summary>
        /// Handles of 0 and -1 count as invalid and are never passed here, so the -1
        /// current-process pseudo-handle is never closed.
        /// </summary>
        protected override bool ReleaseHandle() {
            return Native.CloseHandle(handle);
        }
    }
}
