/*
 * Picks one IPv4 TCP connection tied to a target process and prints its round-trip times. Main
 * stores the command-line values in the ProgramSettings singleton and builds two timers. The
 * connection timer runs RecheckProcess, which scans the TCP table until it selects a row, stores
 * it in _tcprowOwnerPid and enables path statistics for it, then stops itself and starts the RTT
 * timer. Each RTT tick, RecheckPing reads that row's statistics and prints the sample RTT with the
 * minimum and jitter of a window of up to 12 samples. Main then blocks on Console.ReadLine while
 * the timers fire.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using Ipv4RTTDetector.Settings;
using Ipv4RTTDetector.TcpStatsHelpers;
using Ipv4RTTDetector.Win32Api;
namespace Ipv4RTTDetector
{
    class Program
    {
        /// <summary>
        /// Replaced in Main before any timer starts. RecheckProcess stops it once a connection is
        /// chosen and no code starts it again, so selection happens only once per run.
        /// </summary>
        private static System.Timers.Timer _processCheckTimer = new System.Timers.Timer();
        /// <summary>
        /// Started only by RecheckProcess, which is why Main must assign it before the connection
        /// timer starts.
        /// </summary>
        private static System.Timers.Timer _pingCheckTimer = new System.Timers.Timer();
        /// <summary>
        /// Written by RecheckProcess before it starts the RTT timer and read on each RecheckPing
        /// tick; until then it is a default row with zero addresses and null port arrays.
        /// </summary>
        private static MibTcprowOwnerPid _tcprowOwnerPid;
        /// <summary>
        /// Holds the current jitter window. 12 is only the initial capacity; the window size is
        /// enforced by the count checks in RecheckPing, and since only Min, Max and First are read,
        /// push order does not matter.
        /// </summary>
        private static Stack<int> _measurementsPing = new Stack<int>(12);
        /// <summary>
        /// Printed as 40 on the first valid sample, since the first-sample branch in RecheckPing
        /// sets only the minimum.
        /// </summary>
        private static int _jitter = 40;
        /// <summary>
        /// Stays 0 until the first sample with all three RTT fields nonzero.
        /// </summary>
        private static int _minPing;
        /// <summary>
        /// The argument count picks the parsing. One argument must be an int process id and also
        /// sets the default 1000 ms ping interval; two give the process id and ping interval in ms;
        /// three add a remote address. With two or three, each number is applied only if it parses,
        /// and the exception comes only when both fail, so "abc 500" keeps ProcessUid at -1 and
        /// sets the interval to 500. Any other count leaves the settings as constructed.
        /// </summary>
        static void Main(string[] args)
        {
            switch (args.Length)
            {
                case 1:
                    if (int.TryParse(args[0], out int uid))
                    {
                        ProgramSettings.Instance.ProcessUid = uid;
                        ProgramSettings.Instance.LoadDefaultTimeoutSettings();
                    }
                    else
                        throw new Exception("UID should be int type");
                    break;
                case 2:
                    var processUidParsed = int.TryParse(args[0], out int processUid);
                    var timeoutCountParsed = int.TryParse(args[1], out int timeout);
                    if (processUidParsed)
                        ProgramSettings.Instance.ProcessUid = processUid;
                    if (timeoutCountParsed)
                        ProgramSettings.Instance.TimeoutForPingCheck = timeout;
                    if ((!processUidParsed) && (!timeoutCountParsed))
                        throw new Exception("Smth wrong in args... Repeat pls...");
                    break;
                case 3:
                    var processUidParsed1 = int.TryParse(args[0], out int processUid1);
                    var timeoutCountParsed1 = int.TryParse(args[1], out int timeout1);
                    if (processUidParsed1)
                        ProgramSettings.Instance.ProcessUid = processUid1;
                    if (timeoutCountParsed1)
                        ProgramSettings.Instance.TimeoutForPingCheck = timeout1;
                    ProgramSettings.Instance.RemoteAddress = IPAddress.Parse(args[2]);
                    if ((!processUidParsed1) && (!timeoutCountParsed1))
                        throw new Exception("Smth wrong in args... Repeat pls...");
                    break;
            }

            // Both timers are built after the arguments are applied, since each reads its interval
            // from the settings at construction. Both must exist before the connection timer
            // starts, because its handler starts _pingCheckTimer.
            _processCheckTimer = ProcessCheckTimerInit();
            _pingCheckTimer = RttTimerInit();
            _processCheckTimer.Start();
            // System.Timers.Timer raises Elapsed on thread-pool threads, so this read only keeps
            // the process alive; pressing Enter returns from Main and ends the program.
            Console.ReadLine();
        }

        /// <summary>
        /// Builds the repeating RTT timer with the ping interval, left disabled until
        /// RecheckProcess has chosen a row.
        /// </summary>
        private static System.Timers.Timer RttTimerInit()
        {
            var timer = new System.Timers.Timer
            {
                Interval = ProgramSettings.Instance.TimeoutForPingCheck,
                AutoReset = true,
            };
            timer.Elapsed += (sender, e) =>
            {
                RecheckPing();
            };
            timer.Enabled = false;
            return timer;
        }

        /// <summary>
        /// Builds the repeating connection-check timer, 1000 ms unless the settings are changed,
        /// left disabled so Main decides when it starts.
        /// </summary>
        private static System.Timers.Timer ProcessCheckTimerInit()
        {
            var timer = new System.Timers.Timer
            {
                Interval = ProgramSettings.Instance.TimeoutForConnectionCheck,
                AutoReset = true,
            };
            timer.Elapsed += (sender, e) =>
            {
                    RecheckProcess();
            };
            timer.Enabled = false;
            return timer;
        }

        /// <summary>
        /// Reads the chosen row's path statistics and updates the window. With samples 50, 60 and
        /// 45, the third tick holds all three and prints "45,45,15": sample 45, minimum 45, jitter
        /// 60 - 45 = 15.
        /// </summary>
        private static void RecheckPing()
        {
            var rod = TcpStatsGather.GetRodStructure(_tcprowOwnerPid);

            // A zero in any RTT field skips the tick with no output. This includes the all-zero
            // result GetRodStructure returns when the native call fails.
            if ((rod.MaxRtt != 0) && (rod.MinRtt != 0) && (rod.SampleRtt != 0))
            {
                // Reached only for the very first sample of the run, because after the window
                // resets below the stack already holds one value.
                if (_measurementsPing.Count == 0)
                {
                    _measurementsPing.Push((int)rod.SampleRtt);
                    _minPing = _measurementsPing.First();

                }
                else if ((_measurementsPing.Count > 0) && (_measurementsPing.Count < 12))
                {
                    // Samples two to twelve: the new value is pushed first, so jitter and minimum
                    // include it.
                    _measurementsPing.Push((int)rod.SampleRtt);
                    _jitter = _measurementsPing.Max() - _measurementsPing.Min();
                    _minPing = _measurementsPing.Min();
                }
                else if (_measurementsPing.Count == 12)
                {
                    // On the tick after the window fills, the figures come from the 12 held
                    // samples without the new one, which then starts the next window. The
                    // following tick's figures cover just two samples.
                    _jitter = _measurementsPing.Max() - _measurementsPing.Min();
                    _minPing = _measurementsPing.Min();
                    _measurementsPing.Clear();
                    _measurementsPing.Push((int)rod.SampleRtt);
                }
                // One comma-separated line per valid tick: raw sample, window minimum, window
                // jitter.
                Console.WriteLine($"{rod.SampleRtt},{_minPing},{_jitter}");
            }
        }

        /// <summary>
        /// Returns SampleRtt when all three RTT fields are nonzero and the sample is at most 20000,
        /// otherwise 0.
        /// </summary>
        private static int GetPing(MibTcprowOwnerPid owner)
        {
            var rod = TcpStatsGather.GetRodStructure(owner);
            if ((rod.MaxRtt != 0) && (rod.MinRtt != 0) && (rod.SampleRtt != 0) && (rod.SampleRtt <= 20000))
                return ((int)rod.SampleRtt);
            return 0;
        }
        private static bool IsLoopback(IPAddress ip)
        {
            return (("0.0.0.0" == ip.ToString()) ||
                    ("127.0.0.1" == ip.ToString()));
        }
        /// <summary>
        /// False only for addresses in BlackListedIpAddresses; every row scan in
        /// FindProcessRedirectOwner uses it to skip rows by remote address.
        /// </summary>
        private static bool IsValidIp(IPAddress ip)
        {
            return !ProgramSettings.Instance.BlackListedIpAddresses.Contains(ip);
        }
        /// <summary>
        /// Follows loopback hops from a row towards a row with a non-local endpoint, moving to the
        /// process at the far end of each hop. Returns the input row, or a row still local at one
        /// end, when no hop leads out, as when the chain comes back to a row already on it.
        /// </summary>
        private static MibTcprowOwnerPid FindProcessRedirectOwner(MibTcprowOwnerPid owner, List<MibTcprowOwnerPid> tcpConnections, List<MibTcprowOwnerPid> visited = null)
        {
            // One visited list is shared by the whole recursion. Rows compare by default struct
            // equality, and copies of one element of tcpConnections share its port arrays, so
            // coming back to a row already seen returns it here and ends the chain.
            visited = visited ?? new List<MibTcprowOwnerPid>();
            if (visited.Contains(owner))
                return owner;
            visited.Add(owner);
            if (IsLoopback(owner.LocalAddress) && IsLoopback(owner.RemoteAddress))
            {
                var isLoopbacked = false;
                var hop = owner;
                foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                {
                    if (IsValidIp(tcprow.RemoteAddress))
                        if ((owner.LocalPort + 1 == tcprow.RemotePort) || (owner.RemotePort == tcprow.LocalPort))
                        {
                            isLoopbacked = true;
                            hop = tcprow;
                        }
                }
                // If the hop is also local at both ends, its process is searched first for a
                // non-local row to remote port 443. Failing that, the chain continues from the
                // first row of that process whose ports both differ from the hop's. Otherwise the
                // hop, or the unchanged row when none matched, goes on to the checks below.
                if ((isLoopbacked) && (IsLoopback(hop.LocalAddress) && IsLoopback(hop.RemoteAddress)))
                {
                    foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                    {
                        if ((IsValidIp(tcprow.RemoteAddress)) && (tcprow.ProcessId == hop.ProcessId) && (!IsLoopback(tcprow.LocalAddress)) && (!IsLoopback(tcprow.RemoteAddress)) && (tcprow.RemotePort == 443))
                        {
                            GetPing(tcprow);
                            return tcprow;
                        }
                    }
                    foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                    {
                        if ((IsValidIp(tcprow.RemoteAddress)) && (tcprow.ProcessId == hop.ProcessId) && (tcprow.LocalPort != hop.LocalPort) && (tcprow.RemotePort != hop.RemotePort))
                        {
                            return FindProcessRedirectOwner(tcprow, tcpConnections, visited);
                        }
                    }
                }
                else
                    owner = hop;
            }
            if (IsLoopback(owner.LocalAddress))
            {
                foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                {
                    if ((IsValidIp(tcprow.RemoteAddress)) && (tcprow.LocalAddress.ToString() == owner.RemoteAddress.ToString()))
                    {
                        return FindProcessRedirectOwner(tcprow, tcpConnections, visited);
                    }
                }
            }
            // Remote end is local: prefer the last row of the same process with both ends
            // non-local. If there is none, continue from the first row of that process that is
            // local at both ends.
            if (IsLoopback(owner.RemoteAddress))
            {
                var isFound = false;
                var nonLocal = new MibTcprowOwnerPid();
                foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                {
                    if ((IsValidIp(tcprow.RemoteAddress)) && (tcprow.ProcessId == owner.ProcessId) && (!IsLoopback(tcprow.LocalAddress)) && (!IsLoopback(tcprow.RemoteAddress)))
                    {
                        nonLocal = tcprow;
                        isFound = true;
                    }
                }
                if (isFound)
                    owner = nonLocal;
                else
                {
                    foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                    {
                        if ((IsValidIp(tcprow.RemoteAddress)) && (tcprow.ProcessId == owner.ProcessId) && (IsLoopback(tcprow.LocalAddress)) && (IsLoopback(tcprow.RemoteAddress)))
                        {
                            return FindProcessRedirectOwner(tcprow, tcpConnections, visited);
                        }
                    }
                }
            }
            // May still be local at one or both ends; RecheckProcess checks the result before
            // using it.
            return owner;
        }
        /// <summary>
        /// Runs on each connection-timer tick until a row is chosen. Every match calls
        /// SetConfiguration to enable path statistics before the RTT timer starts reading them.
        /// </summary>
        private static void RecheckProcess()
        {
            var tcpConnections = TcpStatsGather.GetAllTcpConnections();
            // An empty table, which GetAllTcpConnections also returns when the native call fails,
            // leaves the timer to try again on the next tick.
            if (tcpConnections.Count <= 0) return;
            // With a remote address given, process id and state are ignored. The loop does not
            // stop at a match, so each matching row is configured in turn and the last one in the
            // table is kept.
            if (ProgramSettings.Instance.RemoteAddress.ToString() != "0.0.0.0")
            {
                foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                {
                    if (ProgramSettings.Instance.RemoteAddress.ToString() == tcprow.RemoteAddress.ToString())
                    {
                        _tcprowOwnerPid = tcprow;
                        TcpStatsGather.SetConfiguration(_tcprowOwnerPid, true);
                        _processCheckTimer.Stop();
                        _pingCheckTimer.Start();
                    }
                }
            }
            else
            {
                foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                {
                    // First choice is an established row of the target process whose remote
                    // address is in TeraServersIpAddresses. A ProcessUid of -1 never equals a uint
                    // process id, so nothing matches until an id is set.
                    if ((tcprow.ProcessId == ProgramSettings.Instance.ProcessUid) && (tcprow.State == MibTcpState.MibTcpStateEstab) && (ProgramSettings.Instance.TeraServersIpAddresses.Contains(new IPAddress(tcprow.remoteAddr))))
                    {
                        _tcprowOwnerPid = tcprow;
                        TcpStatsGather.SetConfiguration(_tcprowOwnerPid, true);
                        _processCheckTimer.Stop();
                        _pingCheckTimer.Start();
                        return;
                    }
                }
                // Fallback: each row of the process is traced through FindProcessRedirectOwner
                // with a fresh visited list, and the first result with both ends non-local is
                // taken. If none qualifies, the timer tries again.
                foreach (MibTcprowOwnerPid tcprow in tcpConnections)
                {
                    if (tcprow.ProcessId == ProgramSettings.Instance.ProcessUid)
                    {
                        var redirectOwner = FindProcessRedirectOwner(tcprow, tcpConnections);
                        if (!IsLoopback(redirectOwner.LocalAddress) && (!IsLoopback(redirectOwner.RemoteAddress)))
                        {
                            _tcprowOwnerPid = redirectOwner;
                            TcpStatsGather.SetConfiguration(_tcprowOwnerPid, true);
                            _processCheckTimer.Stop();
                            _pingCheckTimer.Start();
                            return;
                        }
                    }
                }
            }
        }
    }
}
