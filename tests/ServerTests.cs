using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuaraTix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraTix.Tests
{
    /// <summary>
    /// Runs Server as the service does, on a pipes.cfg.xml in a temporary working directory, with
    /// real TCP clients on 127.0.0.1.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private Server server;

        public void Dispose()
        {
            // Only a running server is stopped, so a test that already called TestStop is not
            // stopped a second time.
            if (server != null && server.State == ServerState.Running)
                server.TestStop();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose an unused loopback port. The listener is stopped right
            // away so the server can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Writes the config with one pipe per port pair and starts a Server on it.
        /// </summary>
        private Server Start(string extra, params int[] ports)
        {
            // Each call gets its own GUID-named directory and makes it current. pipes.cfg.xml is
            // written there under its relative name, and a new Server later reads it back from
            // there.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            string pipes = "";
            // Ports are taken in adapter/program pairs. For example, 5000,5001,5002,5003 give p0
            // with adsPort 5000 and prgPort 5001, and p1 with 5002 and 5003.
            for (int i = 0; i < ports.Length; i += 2)
                pipes += String.Format("<Pipe name=\"p{0}\" adsPort=\"{1}\" prgPort=\"{2}\"/>", i / 2, ports[i], ports[i + 1]);
            // The extra text goes between the Interface and Pipes elements; the kick tests pass
            // their KickAdsSide or KickPrgSide element here.
            File.WriteAllText("pipes.cfg.xml", "<Config><Interface addr=\"127.0.0.1\"/>" + extra + "<Pipes>" + pipes + "</Pipes></Config>");
            server = new Server();
            server.TestStart();
            return server;
        }

        /// <summary>
        /// Polls every 20 ms and fails through Assert once `seconds` have passed, so a state that
        /// never arrives fails the test instead of hanging it.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 5)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(20);
            }
        }

        private static TcpClient Connect(int port, Func<SideState> state)
        {
            TcpClient c = new TcpClient("127.0.0.1", port);
            c.ReceiveTimeout = 5000;
            // The client's connect can finish from the listen backlog before the side's thread
            // runs Accept. Waiting for Connected ensures the server holds the socket before data
            // is sent. The 5 s ReceiveTimeout makes later reads throw instead of blocking forever.
            WaitFor(() => state() == SideState.Connected);
            return c;
        }

        private static string Relay(TcpClient from, TcpClient to, string text)
        {
            // ASCII uses one byte per character, so text.Length is also the byte count.
            from.GetStream().Write(System.Text.Encoding.ASCII.GetBytes(text), 0, text.Length);
            byte[] buf = new byte[100];
            // Returns whatever one Read delivers, up to 100 bytes.
            return System.Text.Encoding.ASCII.GetString(buf, 0, to.GetStream().Read(buf, 0, buf.Length));
        }

        /// <summary>
        /// True when the server has closed the connection; throws when it stays open for 5 s.
        /// </summary>
        private static bool Closed(TcpClient c)
        {
            // Read returns 0 only at end of stream, after the server closes. If the connection
            // stays open and quiet, the 5 s ReceiveTimeout makes Read throw instead.
            return c.GetStream().Read(new byte[16], 0, 16) == 0;
        }

        [Fact]
        public void RelaysBothWaysAndClosesProgramWhenAdapterLeaves()
        {
            int ads = FreePort(), prg = FreePort();
            Pipe p = Start("", ads, prg).Pipes[0];
            TcpClient a = Connect(ads, () => p.DevSideState);
            TcpClient g = Connect(prg, () => p.PrgSideState);
            Assert.Equal("meter", Relay(a, g, "meter"));
            Assert.Equal("reply", Relay(g, a, "reply"));

            // Closing the program client returns only the program side to Listening; the adapter
            // connection stays up.
            g.Close();
            WaitFor(() => p.PrgSideState == SideState.Listening);
            Assert.Equal(SideState.Connected, p.DevSideState);

            g = Connect(prg, () => p.PrgSideState);
            Assert.Equal("again", Relay(a, g, "again"));
            // Closing the adapter makes the server close the program connection too, so g reads
            // end of stream and both sides go back to Listening.
            a.Close();
            Assert.True(Closed(g));
            WaitFor(() => p.PrgSideState == SideState.Listening && p.DevSideState == SideState.Listening);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KicksQuietConnectionOnlyOnConfiguredSide(bool adapterSide)
        {
            int ads = FreePort(), prg = FreePort();
            // timeoutSec="1" is set on one side only, so only that side closes a connection after
            // one quiet second.
            Pipe p = Start(String.Format("<{0} timeoutSec=\"1\"/>", adapterSide ? "KickAdsSide" : "KickPrgSide"), ads, prg).Pipes[0];
            TcpClient a = Connect(ads, () => p.DevSideState);
            TcpClient g = Connect(prg, () => p.PrgSideState);
            Stopwatch sw = Stopwatch.StartNew();
            Assert.True(Closed(adapterSide ? a : g));
            // The lower bound shows the close came from the kick timeout and not right after
            // connecting.
            Assert.True(sw.Elapsed.TotalSeconds > 0.8);
            Func<SideState> kicked = adapterSide ? (Func<SideState>)(() => p.DevSideState) : () => p.PrgSideState;
            WaitFor(() => kicked() == SideState.Listening);
            if (!adapterSide)
            {
                // Without KickAdsSide the quiet adapter stays.
                Thread.Sleep(500);
                Assert.Equal(SideState.Connected, p.DevSideState);
            }
            // After a kick the side accepts a new client again.
            Connect(adapterSide ? ads : prg, kicked);
        }

        [Fact]
        public void WatchdogRestartsSideWhosePortWasTaken()
        {
            int ads = FreePort(), prg = FreePort(), ads2 = FreePort(), prg2 = FreePort();
            // Holding the adapter port makes pipe 0's adapter side fail to bind and enter Error
            // with a message. Its program side and pipe 1 still work.
            TcpListener taken = new TcpListener(IPAddress.Loopback, ads);
            taken.Start();
            Server s = Start("", ads, prg, ads2, prg2);
            Pipe p = s.Pipes[0], other = s.Pipes[1];
            Assert.Equal(SideState.Error, p.DevSideState);
            Assert.NotEmpty(p.DevSideError);
            Assert.Equal(SideState.Listening, p.PrgSideState);
            Assert.Equal("ok", Relay(Connect(ads2, () => other.DevSideState), Connect(prg2, () => other.PrgSideState), "ok"));

            taken.Stop();
            // Up to 8 s is allowed for the server to listen again on the freed port; the error
            // text is expected to be cleared once it does.
            WaitFor(() => p.DevSideState == SideState.Listening, 8);
            Assert.Equal("", p.DevSideError);
            Assert.Equal("back", Relay(Connect(ads, () => p.DevSideState), Connect(prg, () => p.PrgSideState), "back"));
        }

        [Fact]
        public void StopClosesEverythingAndFreesPorts()
        {
            int ads = FreePort(), prg = FreePort();
            Server s = Start("", ads, prg);
            Pipe p = s.Pipes[0];
            TcpClient a = Connect(ads, () => p.DevSideState);
            TcpClient g = Connect(prg, () => p.PrgSideState);
            // TestStop closes listeners and connected sockets alike, so both clients read end of
            // stream.
            s.TestStop();
            Assert.Equal(ServerState.Stopped, s.State);
            Assert.Equal(SideState.Stopped, p.DevSideState);
            Assert.Equal(SideState.Stopped, p.PrgSideState);
            Assert.True(Closed(a));
            Assert.True(Closed(g));
            foreach (int port in new[] { ads, prg })
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, port);
                // ReuseAddress lets the bind succeed despite TIME_WAIT entries left by the closed
                // connections. A successful Start shows that no listener still holds the port.
                l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.Start();
                l.Stop();
            }
        }

        [Fact]
        public void NotifiesStateChangesAndActivity()
        {
            int ads = FreePort(), prg = FreePort();
            Server s = Start("", ads, prg);
            Pipe p = s.Pipes[0];
            var states = new List<string>();
            int itemChanged = 0, activity = 0;
            // The handlers are attached after start, so only events from the connection below are
            // counted.
            s.OnPipeStateChange += (pipe, isDev, state) => { lock (states) states.Add(pipe.Name + isDev + state); };
            s.Pipes.ListChanged += (o, e) => { if (e.ListChangedType == ListChangedType.ItemChanged && e.NewIndex == 0) Interlocked.Increment(ref itemChanged); };
            s.OnActivity += (pipe, isDev) => { if (pipe == p && isDev) Interlocked.Increment(ref activity); };

            TcpClient a = Connect(ads, () => p.DevSideState);
            // DevEndpoint holds the remote endpoint the server saw, which is the client's own
            // local endpoint.
            Assert.Equal(a.Client.LocalEndPoint.ToString(), p.DevEndpoint);
            Assert.Equal("Inactive", p.DevActivity);
            a.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
            // The three bytes are expected to arrive in one Receive, which raises one activity
            // event for the adapter side.
            WaitFor(() => activity == 1);
            Assert.Equal("Active", p.DevActivity);
            a.Close();
            // Connect and disconnect give exactly two adapter state events. Each one is expected
            // to raise an ItemChanged for pipe 0, hence itemChanged == 2.
            WaitFor(() => states.Count == 2);
            Assert.Equal("", p.DevEndpoint);
            Assert.Equal("Inactive", p.DevActivity);
            lock (states)
                Assert.Equal(new[] { "p0TrueConnected", "p0TrueListening" }, states);
            Assert.Equal(2, itemChanged);
        }

        [Fact]
        public void EditedConfigIsReadBack()
        {
            int[] ports = { FreePort(), FreePort(), FreePort(), FreePort(), FreePort(), FreePort() };
            Server s = Start("", ports[0], ports[1], ports[2], ports[3]);
            // The list goes from [p0,p1] to [p0,p1,added], then to [replaced,p1,added], and after
            // the removal to [replaced,added].
            s.AddPipe(new Pipe(s.Pipes, "added", new IPEndPoint(IPAddress.Loopback, ports[4]), new IPEndPoint(IPAddress.Loopback, ports[5])));
            s.ReplacePipe(0, new Pipe(s.Pipes, "replaced", new IPEndPoint(IPAddress.Loopback, 9001), new IPEndPoint(IPAddress.Loopback, 9002)));
            s.RemovePipe(s.Pipes[1]);
            s.TestStop();

            var names = new List<string>();
            // A new Server that is not started reads the saved file back from the same current
            // directory.
            foreach (Pipe p in new Server().Pipes)
                names.Add(p.Name + ":" + p.DevPort + ":" + p.PrgPort);
            Assert.Equal(new[] { "replaced:9001:9002", "added:" + ports[4] + ":" + ports[5] }, names);
        }

        private enum Mode
        {
            /// <summary>
            /// ConvertTo and ConvertFrom use the Description text; Repeat has no Description, so
            /// its name is used.
            /// </summary>
            [Description("Read once")]
            Once,
            Repeat
        }

        [Fact]
        public void EnumConverterUsesDescriptionElseName()
        {
            var c = new EnumTypeConverter(typeof(Mode));
            Assert.Equal("Read once", c.ConvertTo(null, null, Mode.Once, typeof(string)));
            Assert.Equal("Repeat", c.ConvertTo(null, null, Mode.Repeat, typeof(string)));
            Assert.Equal(Mode.Once, c.ConvertFrom(null, null, "Read once"));
            Assert.Equal(Mode.Repeat, c.ConvertFrom(null, null, "Repeat"));
            // Text that matches neither a description nor a name throws instead of returning a
            // default.
            Assert.Throws<ArgumentException>(() => c.ConvertFrom(null, null, "Never"));
        }
    }
}
