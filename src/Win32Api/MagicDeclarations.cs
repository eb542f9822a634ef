using System;
using System.Runtime.InteropServices;

namespace Ipv4RTTDetector.Win32Api
{
    #region Native Structures
    //https://msdn.microsoft.com/en-us/library/aa369048(v=VS.85).aspx
    [StructLayout(LayoutKind.Sequential)]
    public struct MibTcprow
    {
        /// <summary>
        /// Field order and sizes follow the native row; Sequential layout passes them as declared,
        /// so don't reorder.
        /// </summary>
        public uint state;
        public uint localAddr;
        /// <summary>
        /// Ports keep the raw 4 bytes of the native DWORD and are copied byte for byte, so no
        /// byte-order conversion happens here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] localPort;
        public uint remoteAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] remotePort;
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
        public uint dwNumEntries;
        /// <summary>
        /// SizeConst 1 marshals only the first row; GetTcpConnections walks the rest by pointer.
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
    /// These return a Win32 error code, 0 on success. GetExtendedTcpTable's reserved argument must
    /// stay 0.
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
