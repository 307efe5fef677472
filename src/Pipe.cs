/*
 * Joins two listening sides, device and program, into one relay: bytes received on one side are
 * written to the other side's connected socket. Each side holds a reference to the other and
 * reports its state changes back here, and the pipe then notifies the list that owns it. The
 * properties expose each side's state, error, port and endpoint for display.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace QuaraTix
{
    public class Pipe
    {
        /// <summary>
        /// The list this pipe belongs to; it is told about every side state change.
        /// </summary>
        private SyncList<Pipe> owner;
        public readonly string name;
        public string Name { get { return name; } }

        public readonly Side devSide;
        public readonly Side prgSide;

        public SideState DevSideState { get { return devSide.State; } }
        public SideState PrgSideState { get { return prgSide.State; } }

        public string DevSideError { get { return devSide.ErrorString;  } }
        public string PrgSideError { get { return prgSide.ErrorString;  } }

        public int DevPort { get { return devSide.ListenEndPoint.Port;  } }
        public int PrgPort { get { return prgSide.ListenEndPoint.Port;  } }

        public string DevEndpoint { get { return devSide.EndpointString; }  }
        public string PrgEndpoint { get { return prgSide.EndpointString; }  }

        public string dbgDev { get { return devSide.dbgInfo; } }
        public string dbgPrg { get { return prgSide.dbgInfo; } }

        public string DevActivity {
            get {
                // Active only when the side has received data and is still connected.
                return devSide.RxActivity > 0 && DevSideState == SideState.Connected ? "Active" : "Inactive";
            }
        }
        public string PrgActivity {
            get {
                return prgSide.RxActivity > 0 && PrgSideState == SideState.Connected ? "Active" : "Inactive"; 
            }
        }      

        /// <summary>
        /// The side timeouts are read from NWMain.Server, so the server must be assigned before any
        /// pipe is built.
        /// </summary>
        public Pipe(SyncList<Pipe> Owner, string Name, IPEndPoint DeviceAddress, IPEndPoint ProgramAddress) {
            owner = Owner;
            name = Name;
            devSide = new Side(this, SideKind.Adapter, DeviceAddress, NWMain.Server.adsKickTimeout);
            prgSide = new Side(this, SideKind.Program, ProgramAddress, NWMain.Server.prgKickTimeout);
            // The sides are cross-linked only after both exist.
            devSide.otherSide = prgSide;
            prgSide.otherSide = devSide;
        }

        internal void OnReceive(Side side, byte[] buffer, int nBytes) {
            // The destination is always the opposite side of the one that received.
            Side destSide = side == devSide ? prgSide : devSide;
            if (nBytes > 0)
            {
                if (destSide.connSocket != null && destSide.connSocket.Connected)
                    try
                    {
                        // Send failures are swallowed, so a broken destination drops the data
                        // without stopping the source side.
                        destSide.connSocket.Send(buffer, nBytes, SocketFlags.None);
                    } catch (Exception) { }
            }
            else if (destSide == prgSide && destSide.connSocket != null && destSide.connSocket.Connected)
            {
                prgSide.connSocket.Close();
                prgSide.connSocket = null;
            }
        }

        /// <summary>
        /// Both arguments are ignored; only the fact that the pipe changed is passed on.
        /// </summary>
        internal void SideStateChanged(Side side, SideState value) {
            owner.OnChange(this);
        }

        public void Start()
        {
            devSide.Start();
            prgSide.Start();
        }

        /// <summary>
        /// Sides stop in the reverse of their start order.
        /// </summary>
        public void Stop()
        {
            prgSide.Stop();
            devSide.Stop();
        }

    }
}
