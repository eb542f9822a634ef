/*
 * Wraps the Windows IP helper calls behind three static methods. GetAllTcpConnections copies the
 * IPv4 TCP table with owning process ids into a managed list, SetConfiguration switches path
 * statistics collection on for one connection, and GetRodStructure reads that connection's path
 * statistics. Program enables collection with SetConfiguration before its RTT timer calls
 * GetRodStructure. Each method allocates native memory for its call and frees it in a finally
 * block, so only copied managed structs leave the method.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Ipv4RTTDetector.Win32Api;

namespace Ipv4RTTDetector.TcpStatsHelpers
{
    class TcpStatsGather
    {
        public static List<MibTcprowOwnerPid> GetAllTcpConnections()
        {
            // Only IPv4 rows are listed.
            return GetTcpConnections<MibTcprowOwnerPid , MibTcptableOwnerPid>((int)AddressFamily.InterNetwork);
        }
        /// <summary>
        /// Generic over the row and table structs. The table type must have a field named
        /// dwNumEntries, and the unboxing cast below requires it to be uint.
        /// </summary>
        private static List<TIpr> GetTcpConnections<TIpr, TIpt>(int ipVersion)
        {
            TIpr[] tableRows;
            int buffSize = 0;
            FieldInfo dwNumEntriesField = typeof(TIpt).GetField("dwNumEntries");
            // This first call passes no buffer and only writes the required byte count into
            // buffSize.
            NativeMethods.GetExtendedTcpTable(IntPtr.Zero,
                                              ref buffSize,
                                              true,
                                              ipVersion,
                                              TcpTableClass.TCP_TABLE_OWNER_PID_ALL);
            IntPtr pTable = Marshal.AllocHGlobal(buffSize);
            try
            {
                UInt32 res = NativeMethods.GetExtendedTcpTable(pTable,
                                                               ref buffSize,
                                                               true,
                                                               ipVersion,
                                                               TcpTableClass.TCP_TABLE_OWNER_PID_ALL);
                // Any nonzero status, such as the table growing between the two calls, yields an
                // empty list; the finally block still frees the buffer.
                if (res != 0)
                {
                    return new List<TIpr>();
                }

                TIpt table = (TIpt)Marshal.PtrToStructure(pTable, typeof(TIpt));
                // The table struct is marshalled only to read the count. Rows start right after
                // the 32-bit entry count and are read one struct size apart, so with the 24-byte
                // owner-pid row, three entries are read at offsets 4, 28 and 52.
                var rowPtr = pTable + 4;
                int rowStructSize = Marshal.SizeOf(typeof(TIpr));
                uint count = (uint)dwNumEntriesField.GetValue(table);
                tableRows = new TIpr[count];
                for (int i = 0; i < count; i++)
                {
                    TIpr tcpRow = (TIpr)Marshal.PtrToStructure(rowPtr, typeof(TIpr));
                    tableRows[i] = tcpRow;
                    rowPtr += rowStructSize;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pTable);
            }
            return tableRows.ToList();
        }
        public static TcpEstatsPathRodV0 GetRodStructure(MibTcprowOwnerPid rowArg)
        {
            // The statistics call takes the plain connection row, so the five row fields are
            // copied and the owning process id is dropped.
            var row = new MibTcprow
            {
                localAddr = rowArg.localAddr,
                localPort = rowArg.localPort,
                remoteAddr = rowArg.remoteAddr,
                state = rowArg.state,
                remotePort = rowArg.remotePort
            };
            var rodPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(TcpEstatsPathRodV0)));
            try
            {
                IntPtr rowPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(row.GetType()));
                try
                {
                    Marshal.StructureToPtr(row, rowPtr, false);
                    // Only the read-only dynamic block is requested, as version 0 with the
                    // struct's full size; the read/write and read-only static blocks are passed as
                    // null with size 0.
                    if (NativeMethods.GetPerTcpConnectionEStats(rowPtr,
                                                                TcpEstatsType.TcpConnectionEstatsPath,
                                                                IntPtr.Zero, 0, 0,
                                                                IntPtr.Zero, 0, 0,
                                                                rodPtr, 0, Marshal.SizeOf(typeof(TcpEstatsPathRodV0))) != 0)
                    {
                        // A failed call returns an all-zero struct, which callers reject because
                        // every RTT field is 0.
                        return new TcpEstatsPathRodV0();
                    }
                    return (TcpEstatsPathRodV0)Marshal.PtrToStructure(rodPtr,
                                                                      typeof(TcpEstatsPathRodV0));
                }
                finally
                {
                    Marshal.FreeCoTaskMem(rowPtr);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(rodPtr);
            }
        }
        /// <summary>
        /// Enables or disables path statistics for the connection and returns the native status, 0
        /// on success.
        /// </summary>
        public static int SetConfiguration(MibTcprowOwnerPid row, bool enable)
        {
            var tcprow = new MibTcprow
            {
                localAddr = row.localAddr,
                localPort = row.localPort,
                remoteAddr = row.remoteAddr,
                state = row.state,
                remotePort = row.remotePort
            };
            var rowPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tcprow));
            
            try
            {
                Marshal.StructureToPtr(tcprow, rowPtr, false);
                return NativeMethods.SetPerTcpConnectionEStats(
                    rowPtr,
                    TcpEstatsType.TcpConnectionEstatsPath,
                    ref enable,
                    0,
                    1,
                    0);
            }
            finally
            {
                Marshal.FreeHGlobal(rowPtr);
            }
        }
    }
}
