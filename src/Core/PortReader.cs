/*
 * Lists the machine's listening TCP sockets, IPv4 first and then IPv6, each as a port, an owning
 * PID and a local address. Listeners calls Read once per address family. Read asks Windows for the
 * owner-PID listener table, sizes its buffer with a probe call, and retries if the table grows.
 * Each raw row is decoded at fixed offsets into a PortEntry added to one shared list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PCHealthCheck.Core
{
    public sealed class PortEntry
    {
        public int Port;
        public int Pid;
        /// <summary>
        /// Dotted IPv4 text, or an IPv6 address wrapped in brackets.
        /// </summary>
        public string Address;
    }

    /// <summary>
    /// TCP listeners and the PID each one is bound to.
    /// </summary>
    public class PortReader
    {
        const int AF_INET = 2, AF_INET6 = 23;
        const int TCP_TABLE_OWNER_PID_LISTENER = 3;

        /// <summary>Virtual so the resolver's logic can be tested without binding real ports.</summary>
        public virtual List<PortEntry> Listeners()
        {
            var list = new List<PortEntry>();
            Read(AF_INET, list);
            Read(AF_INET6, list);
            return list;
        }

        static void Read(int family, List<PortEntry> list)
        {
            int size = 0;
            // The probe passes no buffer, so Windows only reports the size it needs; a size of
            // zero or less adds nothing for this family.
            Native.GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TCP_TABLE_OWNER_PID_LISTENER, 0);
            if (size <= 0) return;

            for (int attempt = 0; attempt < 4; attempt++)
            {
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    uint r = Native.GetExtendedTcpTable(buf, ref size, false, family, TCP_TABLE_OWNER_PID_LISTENER, 0);
                    // The table can grow between calls, so each retry adds 4096 bytes, and the
                    // finally still frees the short buffer. If all four attempts come back short,
                    // the family is skipped without an error.
                    if (r == 122 /* ERROR_INSUFFICIENT_BUFFER */) { size += 4096; continue; }
                    if (r != 0) throw new InvalidOperationException("Windows refused to list listening ports (error " + r + ").");

                    int count = Marshal.ReadInt32(buf);
                    // Rows start after the 4-byte count. An IPv4 row is 24 bytes and an IPv6 row
                    // is 56, with the PID as the last field.
                    int rowSize = family == AF_INET ? 24 : 56;
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr row = new IntPtr(buf.ToInt64() + 4 + (long)i * rowSize);
                        string addr;
                        int portNet, pid;
                        if (family == AF_INET)
                        {
                            uint ip = (uint)Marshal.ReadInt32(row, 4);
                            // Windows fills the fields a byte at a time, so on a little-endian host
                            // they read back already in network order — no further swapping.
                            addr = (ip & 0xFF) + "." + ((ip >> 8) & 0xFF) + "." + ((ip >> 16) & 0xFF) + "." + ((ip >> 24) & 0xFF);
                            portNet = Marshal.ReadInt32(row, 8);
                            pid = Marshal.ReadInt32(row, 20);
                        }
                        else
                        {
                            var addrBytes = new byte[16];
                            Marshal.Copy(row, addrBytes, 0, 16);
                            addr = "[" + new System.Net.IPAddress(addrBytes) + "]";
                            portNet = Marshal.ReadInt32(row, 20);
                            pid = Marshal.ReadInt32(row, 52);
                        }
                        // The port sits in network order in the low two bytes: 8080 is stored as
                        // 0x1F,0x90, reads back as 0x901F, and swapping gives 0x1F90 = 8080.
                        int port = ((portNet & 0xFF) << 8) | ((portNet >> 8) & 0xFF);
                        list.Add(new PortEntry { Port = port, Pid = pid, Address = addr });
                    }
                    return;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }
    }
}
