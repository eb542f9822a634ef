/*
 * Starts the built program and small python3 children as separate processes, opens TCP connections
 * between different 127.0.0.x addresses so each connection is told apart by its endpoints, and
 * checks the comma-separated figures the program prints. Child wraps each process: a background
 * reader queues output lines, tests take them with a timeout, and disposal ends input so a python
 * script returns from stdin.read() and exits. Most tests wait for a child's "ready" line before
 * starting the program, so the connections exist when it first looks. Two tests call the program's
 * own types directly and set its shared settings singleton.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Ipv4RTTDetector.Settings;
using Ipv4RTTDetector.TcpStatsHelpers;
using Ipv4RTTDetector.Win32Api;
using Xunit;

namespace Ipv4RTTDetector.Tests
{
    /// <summary>
    /// Runs the program as its users do, against connections that each test opens on this machine.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// A started process whose standard output is read line by line; disposing it ends it.
        /// </summary>
        private sealed class Child : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// Filled by the output callback and drained by NextLine, so a line printed before a
            /// test asks for it is kept, not lost.
            /// </summary>
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public Child(string file, params string[] args)
            {
                var info = new ProcessStartInfo(file)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                foreach (var arg in args)
                    info.ArgumentList.Add(arg);
                _process = Process.Start(info);
                // Attached before BeginOutputReadLine so no line arrives unhandled; a null Data
                // marks the end of the stream and is dropped.
                _process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                        _lines.Add(e.Data);
                };
                _process.BeginOutputReadLine();
            }

            public int Id => _process.Id;

            public string NextLine(int timeoutMs)
            {
                // Fails the test rather than blocking forever when the child prints nothing in
                // time.
                Assert.True(_lines.TryTake(out var line, timeoutMs), "no line within " + timeoutMs + " ms");
                return line;
            }

            public int QueuedLines => _lines.Count;

            /// <summary>
            /// Turns a line such as "12,10,40" into {12, 10, 40}; a field that is not an integer
            /// throws FormatException and fails the test.
            /// </summary>
            public int[] NextFigures(int timeoutMs) => NextLine(timeoutMs).Split(',').Select(int.Parse).ToArray();

            public string ErrorsAfterExit()
            {
                // Standard error is read only after the process ends, so a program that keeps
                // running on bad arguments fails here.
                Assert.True(_process.WaitForExit(10000));
                return _process.StandardError.ReadToEnd();
            }

            public void Dispose()
            {
                try
                {
                    // A line and then end of input let a child that waits on its input return; if
                    // the process has already ended these calls throw, which is ignored.
                    _process.StandardInput.WriteLine();
                    _process.StandardInput.Close();
                    _process.WaitForExit(2000);
                }
                catch (Exception)
                {
                    // ended already
                }
                // Kill(true) ends the whole tree, which includes a child forked inside a python
                // script.
                if (!_process.HasExited)
                    _process.Kill(true);
                _process.Dispose();
            }
        }

        /// <summary>
        /// Runs the build output through dotnet, with the DLL path first and the test's arguments
        /// after it.
        /// </summary>
        private static Child RunProgram(params string[] args) =>
            new Child("dotnet", new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "Ipv4RTTDetector.dll") }.Concat(args).ToArray());

        /// <summary>
        /// A python3 child that runs the code, then holds what it opened until its input ends.
        /// </summary>
        private static Child Python(string code) => new Child("python3", "-c", "import socket, sys\n" + code + "\nprint('ready', flush=True)\nsys.stdin.read()");

        private static string Connect(string name, string from, TcpListener to) =>
            $"{name} = socket.socket(); {name}.bind(('{from}', 0)); {name}.connect(('{((IPEndPoint)to.LocalEndpoint).Address}', {((IPEndPoint)to.LocalEndpoint).Port}))";

        private static TcpListener Listen(string address, int port = 0)
        {
            // Port 0 gets a free port from the system, which the tests read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            return listener;
        }

        [Theory]
        [InlineData("")]
        // A listener of the process, which leads to no hop, sorts before its outward connection.
        [InlineData("l = socket.socket(); l.bind(('0.0.0.0', 0)); l.listen()")]
        // The process and a forked one hold a loopback connection each way, with no listener left.
        [InlineData("import os\nla = socket.socket(); la.bind(('127.0.0.1', 0)); la.listen(); lb = socket.socket(); lb.bind(('127.0.0.1', 0)); lb.listen()\n" +
                    "own, other = (la, lb) if os.fork() else (lb, la)\nt = socket.create_connection(other.getsockname()); a, _ = own.accept(); la.close(); lb.close()")]
        public void WatchesProcessByIdAtDefaultInterval(string loopbackRows)
        {
            using var listener = Listen("127.0.0.2");
            using var child = Python(loopbackRows + "\n" + Connect("s", "127.0.0.3", listener));
            // Waits for "ready" so every socket exists before the program starts.
            child.NextLine(5000);
            using var program = RunProgram(child.Id.ToString());
            var figures = program.NextFigures(6000);
            // The test expects the first figure to be at least 1, the second to be no larger, and
            // the third to be 40 on the first line.
            Assert.True(figures[0] >= 1);
            Assert.True(figures[1] <= figures[0]);
            Assert.Equal(40, figures[2]);
        }

        [Fact]
        public void FollowsLocalProxyHopAtGivenInterval()
        {
            using var server = Listen("127.0.0.2", 443);
            using var proxy = Python("l = socket.socket(); l.bind(('127.0.0.1', 0)); l.listen(); print(l.getsockname()[1], flush=True)\n" +
                                     "a, _ = l.accept(); o = socket.socket(); o.bind(('127.0.0.3', 0)); o.connect(('127.0.0.2', 443))");
            var proxyPort = proxy.NextLine(5000);
            using var client = Python($"s = socket.create_connection(('127.0.0.1', {proxyPort}))");
            client.NextLine(5000);
            // The proxy prints "ready" only after it has accepted and connected onward, so this
            // wait covers the second hop.
            proxy.NextLine(5000);
            using var program = RunProgram(client.Id.ToString(), "250");
            program.NextLine(4000);
            // Lines are counted, not timed, since a busy machine can hold back ticks and then run
            // them together: 2 s hold about 8 ticks at 250 ms and 2 at the default 1000 ms.
            System.Threading.Thread.Sleep(2000);
            Assert.InRange(program.QueuedLines, 5, 12);
        }

        [Fact]
        public void WatchesConnectionByRemoteAddress()
        {
            using var listener = Listen("127.0.0.4");
            using var client = new TcpClient(AddressFamily.InterNetwork);
            // This test process owns the connection, and the program is given "1" as the id along
            // with the remote address 127.0.0.4.
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            // Closed before the client, so that no TIME_WAIT row with this remote address stays.
            using var accepted = listener.AcceptTcpClient();
            using var program = RunProgram("1", "200", "127.0.0.4");
            var samples = new System.Collections.Generic.List<int>();
            for (var i = 0; i < 4; i++)
            {
                // The first line may take longer while the program starts; after that one is
                // expected about every 200 ms.
                var figures = program.NextFigures(i == 0 ? 4000 : 1000);
                samples.Add(figures[0]);
                Assert.True(figures[0] >= 1);
                Assert.Equal(samples.Min(), figures[1]);
                // For samples 3, 5, 4 the test expects second figures 3, 3, 3 and third figures
                // 40, 2, 2.
                Assert.Equal(i == 0 ? 40 : samples.Max() - samples.Min(), figures[2]);
            }
        }

        [Theory]
        [InlineData("UID should be int type", "abc")]
        [InlineData("Smth wrong in args...", "x", "y")]
        [InlineData("System.FormatException", "1", "100", "not-an-ip")]
        public void RefusesBadArguments(string error, params string[] args)
        {
            // Covers an id that is not an integer, two arguments that are not numbers, and a third
            // argument that is not an IP address.
            using var program = RunProgram(args);
            Assert.Contains(error, program.ErrorsAfterExit());
        }

        [Fact]
        public void PrefersDirectConnectionToListedServer()
        {
            using var other = Listen("127.0.0.2");
            using var listed = Listen("127.0.0.6");
            // The unlisted connection sorts first, by its local address.
            using var child = Python(Connect("s", "127.0.0.3", other) + "\n" + Connect("t", "127.0.0.5", listed));
            child.NextLine(5000);
            // Sets the shared singleton directly, so this state stays for any later code in the
            // same test process that reads it.
            ProgramSettings.Instance.TeraServersIpAddresses = new[] { IPAddress.Parse("127.0.0.6") };
            ProgramSettings.Instance.ProcessUid = child.Id;
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            // Calls the private static method by reflection and reads the private static field it
            // fills; renaming either makes this test fail at run time.
            typeof(Program).GetMethod("RecheckProcess", flags).Invoke(null, null);
            var chosen = (MibTcprowOwnerPid)typeof(Program).GetField("_tcprowOwnerPid", flags).GetValue(null);
            Assert.Equal(IPAddress.Parse("127.0.0.6"), chosen.RemoteAddress);
            Assert.Equal(((IPEndPoint)listed.LocalEndpoint).Port, chosen.RemotePort);
        }

        [Fact]
        public void FindsProcessByNameAndNameById()
        {
            using var child = Python("import ctypes; ctypes.CDLL(None).prctl(15, b'rttprobe', 0, 0, 0)");
            child.NextLine(5000);
            // The test expects the child to show up under the name "rttprobe" after its ctypes
            // call.
            Assert.Equal("rttprobe", ProcessUidHelper.FindProcessNameByUid(child.Id));
            // "ttprob" is only part of "rttprobe", so a match on part of the name is expected; an
            // unknown name gives -1 and id -1 gives an empty string.
            Assert.Equal(child.Id, ProcessUidHelper.FindProcessUidByName("ttprob"));
            Assert.Equal(-1, ProcessUidHelper.FindProcessUidByName("no process has this name"));
            Assert.Equal(string.Empty, ProcessUidHelper.FindProcessNameByUid(-1));
        }
    }
}
