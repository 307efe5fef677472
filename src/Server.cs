/*
 * Runs as a Windows service that builds its pipes from an XML configuration file, starts them, and
 * uses a watchdog timer to restart sides that fell into an error state. The constructor loads the
 * config and registers this instance as NWMain.Server before any pipe is created, because pipes
 * read the kick timeouts from it. OnStart and OnStop drive the pipes and arm or disarm the
 * watchdog. The configuring methods edit the in-memory pipe list and rewrite the same XML file.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Xml;

namespace QuaraTix
{
    public class Server : ServiceBase
    {
        private const string configFileName = @"pipes.cfg.xml";
        private ServerState state;
        public ServerState State { get { return state; } }

        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public SyncList<Pipe> Pipes;
        /// <summary>
        /// Maps each listening port to its side. Add throws on a repeated port, so two configured
        /// pipes cannot share a port.
        /// </summary>
        public Dictionary<int, Side> SideDictionary = new Dictionary<int, Side>();
        private XmlDocument xmlConfig = new XmlDocument();

        /// <summary>
        /// Zero unless the config supplies KickAdsSide/KickPrgSide timeoutSec; for example,
        /// timeoutSec="90" gives a timespan of 1:30.
        /// </summary>
        internal readonly TimeSpan adsKickTimeout = TimeSpan.Zero;
        internal readonly TimeSpan prgKickTimeout = TimeSpan.Zero;
        public readonly IPAddress listenIntf = IPAddress.None;

        #region timers methods

        Timer watchdogTimer;
        /// <summary>
        /// Runs every 3 seconds once armed and does nothing unless the server is Running. Each side
        /// in Error is restarted under its own lock, and failures are swallowed per side so that
        /// one bad side does not stop the loop over the rest.
        /// </summary>
        private static void watchdogProc(Object state)
        {
            Server server = (Server)state;

            if (server.State != ServerState.Running)
                return;

            /*
             * Выполняем вспомогательные вызовы, 
             * восстановление отвалившихся сокетов    
            */
            foreach (Pipe p in server.Pipes) {
                try
                {
                    if (p.devSide.State == SideState.Error)
                        lock (p.devSide.lockObject)
                        {
                            p.devSide.Start();
                        }
                }
                catch (Exception) { }
                try
                {
                    if (p.prgSide.State == SideState.Error)
                        lock (p.prgSide.lockObject)
                        {
                            p.prgSide.Start();
                        }
                } catch (Exception) { }
            }
        }
        #endregion

        #region constructor
        public Server()
        {            
            InitializeComponent();
            // Must come before pipe creation, since the Pipe constructor reads the timeouts
            // through NWMain.Server.
            NWMain.Server = this;
            xmlConfig.Load(configFileName);

            XmlNodeList nodeList = xmlConfig.GetElementsByTagName("KickAdsSide");
            if (nodeList.Count > 0)
                adsKickTimeout = new TimeSpan(0, 0, Convert.ToInt32(nodeList[0].Attributes["timeoutSec"].Value));
            nodeList = xmlConfig.GetElementsByTagName("KickPrgSide");
            if (nodeList.Count > 0)
                prgKickTimeout = new TimeSpan(0, 0, Convert.ToInt32(nodeList[0].Attributes["timeoutSec"].Value));

            nodeList = xmlConfig.GetElementsByTagName("Interface");
            if(nodeList.Count>0) listenIntf = IPAddress.Parse(nodeList[0].Attributes["addr"].Value);
            else
            {
                // Connecting a UDP socket sends no packet; it only makes the OS pick the local
                // address it would route outbound traffic from, and that address becomes the
                // listen interface.
                using (UdpClient udpc = new UdpClient("8.8.8.8", 1))
                    listenIntf = ((IPEndPoint)udpc.Client.LocalEndPoint).Address;
            }

            Pipes = new SyncList<Pipe>();
            foreach (XmlElement el in xmlConfig.GetElementsByTagName("Pipe"))
            {
                // Ports go through Convert.ToUInt16, so a value outside 0–65535 throws an
                // OverflowException and aborts construction.
                Pipe p = new Pipe(Pipes, el.Attributes["name"].Value,
                    new IPEndPoint(listenIntf, Convert.ToUInt16(el.Attributes["adsPort"].Value)),
                    new IPEndPoint(listenIntf, Convert.ToUInt16(el.Attributes["prgPort"].Value))
                    );
                Pipes.Add(p);
                SideDictionary.Add(p.devSide.ListenEndPoint.Port, p.devSide);
                SideDictionary.Add(p.prgSide.ListenEndPoint.Port, p.prgSide);
            }
            // Created disarmed; OnStart arms it.
            watchdogTimer = new System.Threading.Timer(Server.watchdogProc, this, Timeout.Infinite, Timeout.Infinite);
        }
        #endregion 

        #region start&stop

        protected override void OnStart(string[] args)
        {
            foreach (Pipe p in Pipes)
            {
                p.Start();
            }
            // Running is set only after all pipes have started, and the watchdog is armed after
            // that, so its first tick sees a started server.
            state = ServerState.Running;
            watchdogTimer.Change(3000, 3000);
            Log(LogLevel.Info, null, "-------------------------------------------");
            Log(LogLevel.Info, null, "server started");
        }

        protected override void OnStop()
        {
            // The timer is disarmed first so that the watchdog does not restart sides while they
            // are being stopped.
            watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);
            foreach (Pipe p in Pipes)
            {
                p.Stop();
            }
            state = ServerState.Stopped;
            Log(LogLevel.Info, null, "server stopped");
        }

        /// <summary>
        /// Let the service start and stop be driven directly, outside the service control manager.
        /// </summary>
        public void TestStart()
        {
            this.OnStart(new string[] { });
        }

        public void TestStop()
        {
            OnStop();
        }
        #endregion
        public string Name { get { return ""; } }

        #region Designer
        private void InitializeComponent()
        {
        }
        #endregion
        #region events

        //events list and handlers handlers
        public delegate void PipeStateChangedEvent(Pipe Pipe, bool isDevSide, SideState newState);
        public event PipeStateChangedEvent OnPipeStateChange;
        internal void PipeStateChanged(Pipe Pipe, bool isDevSide, SideState NewState)
        {
            if (OnPipeStateChange != null) OnPipeStateChange(Pipe, isDevSide, NewState);
        }

        public delegate void ActivityEvent(Pipe Pipe, bool devSide);
        public event ActivityEvent OnActivity;
        internal void OnActivityChange(Pipe pipe, bool isDevSide)
        {
            if (OnActivity != null)
                OnActivity(pipe, isDevSide);
        }
        #endregion

        #region Message Log
        /// <summary>
        /// With a side, the logger event name is "pipeName(kind)"; without one, it is empty.
        /// </summary>
        public void Log(LogLevel level, Side side, string message)
        {
            string sender = "";
            if (side != null)
            {
                sender = String.Format("{0}({1})", side.pipe.Name, side.kind);
            }
            LogEventInfo info = new LogEventInfo(level, sender, message);
            logger.Log(info);
        }
        #endregion

        #region Configuring
        /// <summary>
        /// Updates both the list and the config; the file is rewritten immediately. The config must
        /// have a Config root with a Pipes child.
        /// </summary>
        public void AddPipe(Pipe p)
        {
            Pipes.Add(p);

            XmlElement pipesElement = xmlConfig["Config"]["Pipes"];
            XmlElement el = xmlConfig.CreateElement("Pipe");
            el.Attributes.Append(xmlConfig.CreateAttribute("name")).Value = p.Name;
            el.Attributes.Append(xmlConfig.CreateAttribute("adsPort")).Value = p.DevPort.ToString();
            el.Attributes.Append(xmlConfig.CreateAttribute("prgPort")).Value = p.PrgPort.ToString();
            pipesElement.AppendChild(el);
            xmlConfig.Save(configFileName);
        }

        /// <summary>
        /// The config node is found by the old pipe's name, and only the first match is changed. If
        /// no node matches, the list is still replaced and the file is saved unchanged.
        /// </summary>
        public void ReplacePipe(int index, Pipe newPipe)
        {
            Pipe p = Pipes[index];
            Pipes[index] = newPipe;
            
            XmlElement pipesElement = xmlConfig["Config"]["Pipes"];
            foreach (XmlNode node in pipesElement.ChildNodes)
            {
                if (node.Attributes["name"].Value == p.Name)
                {
                    node.Attributes["name"].Value = newPipe.Name;
                    node.Attributes["adsPort"].Value = newPipe.DevPort.ToString();
                    node.Attributes["prgPort"].Value = newPipe.PrgPort.ToString();
                    break;
                }
            }
            xmlConfig.Save(configFileName);
        }

        /// <summary>
        /// Removes the first config node whose name matches, then saves.
        /// </summary>
        public void RemovePipe(Pipe p)
        {
            Pipes.Remove(p);

            XmlElement pipesElement = xmlConfig["Config"]["Pipes"];
            foreach (XmlNode node in pipesElement.ChildNodes)
            {
                if (node.Attributes["name"].Value == p.Name)
                {
                    pipesElement.RemoveChild(node);
                    break;
                }
            }
            xmlConfig.Save(configFileName);
        }
        #endregion
    }
}
