using NLog;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuaraTix
{
    /// <summary>
    /// One listening side of a pipe: accepts one connection at a time on a thread of its own and
    /// hands every read to the pipe; a later client waits in the backlog until the connection ends.
    /// </summary>
    public class Side
    {
        public readonly Pipe pipe;
        public readonly SideKind kind;
        public Side otherSide;
        public Socket connSocket;
        public readonly object lockObject = new object();

        private readonly TimeSpan kickTimeout;
        private Socket listener;

        private SideState state;
        /// <summary>
        /// Every change is reported to the pipe and to the server.
        /// </summary>
        public SideState State
        {
            get { return state; }
            private set
            {
                state = value;
                pipe.SideStateChanged(this, value);
                NWMain.Server.PipeStateChanged(pipe, kind == SideKind.Adapter, value);
            }
        }

        public string ErrorString { get; private set; }
        public IPEndPoint ListenEndPoint { get; private set; }
        public string EndpointString { get; private set; }
        public long RxActivity { get; private set; }
        public string dbgInfo { get { return String.Format("{0} {1} rx={2}", ListenEndPoint, State, RxActivity); } }

        /// <summary>
        /// A zero kickTimeout never closes a quiet connection.
        /// </summary>
        public Side(Pipe pipe, SideKind kind, IPEndPoint listenEndPoint, TimeSpan kickTimeout)
        {
            this.pipe = pipe;
            this.kind = kind;
            ListenEndPoint = listenEndPoint;
            this.kickTimeout = kickTimeout;
            ErrorString = "";
            EndpointString = "";
        }

        /// <summary>
        /// Listens afresh; a failure leaves the side in Error instead of throwing.
        /// </summary>
        public void Start()
        {
            Socket l = new Socket(ListenEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            listener = l;
            try
            {
                l.Bind(ListenEndPoint);
                l.Listen(10);
            }
            catch (Exception ex)
            {
                Fail(l, ex);
                return;
            }
            ErrorString = "";
            State = SideState.Listening;
            new Thread(() => Run(l)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            lock (lockObject)
            {
                Socket l = listener, c = connSocket;
                listener = null;
                if (l != null) l.Close();
                if (c != null) c.Close();
                State = SideState.Stopped;
            }
        }

        private void Fail(Socket l, Exception ex)
        {
            lock (lockObject)
            {
                if (listener != l)
                    return;
                listener = null;
                l.Close();
                ErrorString = ex.Message;
                State = SideState.Error;
                NWMain.Server.Log(LogLevel.Error, this, ex.Message);
            }
        }

        private void Run(Socket l)
        {
            byte[] buffer = new byte[4096];
            try
            {
                while (true)
                {
                    // A local as well: Pipe sets connSocket to null from the other side's thread.
                    Socket s = l.Accept();
                    connSocket = s;
                    EndpointString = s.RemoteEndPoint.ToString();
                    State = SideState.Connected;
                    NWMain.Server.Log(LogLevel.Info, this, "connected " + EndpointString);
                    if (kickTimeout > TimeSpan.Zero)
                        s.ReceiveTimeout = (int)kickTimeout.TotalMilliseconds;
                    string reason = "disconnected ";
                    Stopwatch quiet = Stopwatch.StartNew();
                    try
                    {
                        int n;
                        while ((n = s.Receive(buffer)) > 0)
                        {
                            quiet.Restart();
                            pipe.OnReceive(this, buffer, n);
                            RxActivity += n;
                            NWMain.Server.OnActivityChange(pipe, kind == SideKind.Adapter);
                        }
                    }
                    // A receive timeout and a socket closed by Pipe or Stop fail alike under Mono, so
                    // the quiet time tells a kick.
                    catch (SocketException) when (kickTimeout > TimeSpan.Zero && quiet.Elapsed >= kickTimeout)
                    {
                        reason = "kicked ";
                    }
                    catch (Exception) { }
                    pipe.OnReceive(this, buffer, 0);
                    s.Close();
                    connSocket = null;
                    RxActivity = 0;
                    NWMain.Server.Log(LogLevel.Info, this, reason + EndpointString);
                    EndpointString = "";
                    lock (lockObject)
                    {
                        if (listener != l)
                            return;
                        State = SideState.Listening;
                    }
                }
            }
            catch (Exception ex)
            {
                Fail(l, ex);
            }
        }
    }
}
