using System.Net;
using Ipv4RTTDetector.TcpStatsHelpers;

namespace Ipv4RTTDetector.Settings
{
    public class ProgramSettings
    {
        private static ProgramSettings _instance;
        /// <summary>
        /// -1 matches no row, since table process ids are unsigned.
        /// </summary>
        public int ProcessUid = -1;
        /// <summary>
        /// Interval in milliseconds for the RTT timer, read once when Program builds it.
        /// </summary>
        public int TimeoutForPingCheck
        {
            get;
            set;
        }
        public IPAddress RemoteAddress
        {
            get;
            set;
        }
        /// <summary>
        /// Interval in milliseconds for the connection-check timer, read once when Program builds
        /// it.
        /// </summary>
        public int TimeoutForConnectionCheck
        {
            get;
            set;
        }
        /// <summary>
        /// Remote addresses that RecheckProcess accepts for a direct established connection of the
        /// target process.
        /// </summary>
        public IPAddress[] TeraServersIpAddresses;
        /// <summary>
        /// Rows whose remote address is listed here are skipped in every scan of
        /// FindProcessRedirectOwner.
        /// </summary>
        public IPAddress[] BlackListedIpAddresses;
        public static ProgramSettings Instance
        {
            get { return _instance ?? (_instance = new ProgramSettings()); }
        }
        public ProgramSettings()
        {
            RemoteAddress = IPAddress.Parse("0.0.0.0");
            TimeoutForConnectionCheck = 1000;
            TeraServersIpAddresses = new[]
            {
                IPAddress.Parse("208.67.49.51"),
                IPAddress.Parse("208.67.49.50"),
                IPAddress.Parse("208.67.49.52"),
                IPAddress.Parse("208.67.49.53"),
                IPAddress.Parse("79.110.94.211"),
                IPAddress.Parse("79.110.94.212"),
                IPAddress.Parse("79.110.94.213"),
                IPAddress.Parse("79.110.94.214"),
                IPAddress.Parse("79.110.94.215"),
                IPAddress.Parse("79.110.94.218"),
                IPAddress.Parse("79.110.94.219"),
                IPAddress.Parse("79.110.95.37"),
                IPAddress.Parse("79.110.94.217"),
                IPAddress.Parse("91.225.237.5"),
                IPAddress.Parse("91.225.237.6"),
                IPAddress.Parse("91.225.237.14"),
                IPAddress.Parse("183.110.3.6"),
                IPAddress.Parse("183.110.3.5"),
                IPAddress.Parse("220.228.174.67"),
                IPAddress.Parse("103.80.216.173"),
                IPAddress.Parse("103.80.216.175"),
                IPAddress.Parse("203.141.240.221"),
                IPAddress.Parse("203.141.240.217")
            };
            BlackListedIpAddresses = new[]
            {
                IPAddress.Parse("158.69.215.229")
            };
        }
        public void LoadDefaultTimeoutSettings()
        {
            TimeoutForPingCheck = 1000;
        }
    }
}
