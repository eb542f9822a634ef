/*
 * Interop declarations for the Windows IP helper TCP table and extended statistics calls. The
 * sequential structs must match the native rows byte for byte, the enums hold only the values this
 * program passes or tests, and NativeMethods holds the extern imports. Each port is carried as a
 * 4-byte array whose first two bytes hold the port in network byte order, and each IPv4 address as
 * a raw 32-bit value.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Ipv4RTTDetector.Win32Api
{
    #region Native Structures
    //https://msdn.microsoft.com/en-us/library/aa369048(v=VS.85).aspx
    [StructLayout(LayoutKind.Sequential)]
    public struct MibTcprow
    {
        /// <summary>
        /// Field order and sizes form the native 20-byte connection row that GetRodStructure and
        /// SetConfiguration marshal for the statistics calls.
        /// </summary>
        public uint state;
        public uint localAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] localPort;
        public uint remoteAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] remotePort;
    }
    //https://learn.microsoft.com/en-us/windows/win32/api/tcpmib/ns-tcpmib-mib_tcprow_owner_pid
    [StructLayout(LayoutKind.Sequential)]
    public struct MibTcprowOwnerPid
    {
        /// <summary>
        /// Same first five fields as MibTcprow plus the owning process id, 24 bytes per row;
        /// GetTcpConnections steps through the native table by this size.
        /// </summary>
        public uint state;
        public uint localAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] localPort;
        public uint remoteAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] remotePort;
        /// <summary>
        /// Compared with ProgramSettings.ProcessUid to find the target process's rows.
        /// </summary>
        public uint ProcessId;

        /// <summary>
        /// The raw 32-bit value goes to the IPAddress constructor unchanged.
        /// </summary>
        public IPAddress LocalAddress => new IPAddress(localAddr);
        public IPAddress RemoteAddress => new IPAddress(remoteAddr);
        /// <summary>
        /// The port number is in network byte order in the first two bytes.
        /// </summary>
        public int LocalPort => (localPort[0] << 8) | localPort[1];
        /// <summary>
        /// Bytes 0x01 and 0xBB give (1 &lt;&lt; 8) | 187 = 443.
        /// </summary>
        public int RemotePort => (remotePort[0] << 8) | remotePort[1];
        /// <summary>
        /// Any native state value casts; only the established state has a name.
        /// </summary>
        public MibTcpState State => (MibTcpState)state;
    }
    //https://learn.microsoft.com/en-us/windows/win32/api/tcpmib/ne-tcpmib-mib_tcp_state
    public enum MibTcpState
    {
        /// <summary>
        /// The only state value Program tests for.
        /// </summary>
        MibTcpStateEstab = 5,
    }
    //https://learn.microsoft.com/en-us/windows/win32/api/iprtrmib/ne-iprtrmib-tcp_table_class
    public enum TcpTableClass
    {
        /// <summary>
        /// Requests rows with owning process ids in every connection state.
        /// </summary>
        TCP_TABLE_OWNER_PID_ALL = 5,
    }
    //https://learn.microsoft.com/en-us/windows/win32/api/tcpestats/ne-tcpestats-tcp_estats_type
    public enum TcpEstatsType
    {
        /// <summary>
        /// Selects the path statistics block, whose read-only dynamic part is TcpEstatsPathRodV0.
        /// </summary>
        TcpConnectionEstatsPath = 3,
    }
    //https://learn.microsoft.com/en-us/windows/win32/api/tcpestats/ns-tcpestats-tcp_estats_path_rod_v0
    /// <summary>
    /// 40 ULONGs; only the three that the program reads are named.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 160)]
    public struct TcpEstatsPathRodV0
    {
        /// <summary>
        /// Offsets count bytes, four per ULONG, so 104 is the ULONG at index 26 (104 / 4).
        /// </summary>
        [FieldOffset(104)]
        public uint SampleRtt;
        /// <summary>
        /// The ULONG at index 29 (116 / 4).
        /// </summary>
        [FieldOffset(116)]
        public uint MaxRtt;
        /// <summary>
        /// The ULONG at index 30 (120 / 4).
        /// </summary>
        [FieldOffset(120)]
        public uint MinRtt;
    }
    //https://msdn.microsoft.com/en-us/library/aa366921(v=VS.85).aspx
    [StructLayout(LayoutKind.Sequential)]
    public struct MibTcptable
    {
        public int dwNumEntries;
        public MibTcprow[] table;
    }
    //https://msdn.microsoft.com/en-us/library/aa366913(v=VS.85).aspx
    [StructLayout(LayoutKind.Sequential)]
    public struct MibTcptableOwnerPid
    {
        /// <summary>
        /// Read by name through reflection in GetTcpConnections, so the name and the uint type must
        /// stay.
        /// </summary>
        public uint dwNumEntries;
        /// <summary>
        /// Declared with one element, so only the first row would marshal through it;
        /// GetTcpConnections reads the rows straight from the buffer instead.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public MibTcprowOwnerPid[] table;
    }
    //https://msdn.microsoft.com/en-us/library/windows/desktop/aa370822(v=vs.85).aspx
    public enum TcpBooleanOptional
    {
        TcpBoolOptDisabled = 0,
        TcpBoolOptEnabled = 1,
        TcpBoolOptUnchanged = -1,
    }
    #endregion
    /// <summary>
    /// Raw imports from iphlpapi.dll, each returning 0 on success. When its buffer is too small,
    /// GetExtendedTcpTable writes the needed size to dwOutBufLen. GetPerTcpConnectionEStats takes a
    /// pointer, version and size for each of the read/write, read-only static and read-only dynamic
    /// blocks.
    /// </summary>
    public static class NativeMethods
    {
        //https://msdn.microsoft.com/en-us/library/aa365928(v=vs.85).aspx    
        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern uint GetExtendedTcpTable(
          IntPtr pTcpTable,
          ref int dwOutBufLen,
          bool sort,
          int ipVersion,
          TcpTableClass tblClass,
          uint reserved = 0);
        //https://msdn.microsoft.com/en-us/library/aa365949(v=vs.85).aspx
        [DllImport("iphlpapi.dll")]
        internal static extern int GetPerTcpConnectionEStats
          (IntPtr row,
           TcpEstatsType estatsType,
           IntPtr rw,
           int rwVersion,
           int rwSize,
           IntPtr ros,
           int rosVersion,
           int rosSize,
           IntPtr rod,
           int rodVersion,
           int rodSize);
        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa366026(v=vs.85).aspx
        [DllImport("iphlpapi.dll")]
        internal static extern int SetPerTcpConnectionEStats
         (IntPtr row,
          TcpEstatsType estatsType,
          ref bool rw,
          int rwVersion,
          int rwSize,
          int offset);
    }
}
