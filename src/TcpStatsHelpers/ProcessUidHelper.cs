/*
 * Finds a process id from part of a name, or a name from an id, by scanning Process.GetProcesses.
 * Any exception during the scan is swallowed and the not-found value returned.
 */
using System;
using System.Diagnostics;

namespace Ipv4RTTDetector.TcpStatsHelpers
{
    class ProcessUidHelper
    {
        /// <summary>
        /// Returns the id of the first process, in enumeration order, whose name contains the text
        /// (case-sensitive), or -1; "note" would match a process named "notepad".
        /// </summary>
        public static int FindProcessUidByName(string processName)
        {
            try
            {
                foreach (var proc in Process.GetProcesses())
                {
                    if (proc.ProcessName.Contains(processName))
                    {
                        return proc.Id;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return -1;
        }
        /// <summary>
        /// Returns the name of the process with this exact id, or an empty string when none is
        /// found.
        /// </summary>
        public static string FindProcessNameByUid(int id)
        {
            try
            {
                foreach (var proc in Process.GetProcesses())
                {
                    if (proc.Id == id)
                    {
                        return proc.ProcessName;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return string.Empty;
        }
    }
}
