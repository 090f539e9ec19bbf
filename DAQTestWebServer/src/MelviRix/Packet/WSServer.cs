/*
 * Runs as a Windows service that hosts a Fleck WebSocket endpoint and one or more WCF web service
 * hosts. Each WebSocket gets a WSComm, stored in commDict under its connection, and incoming
 * binary data is routed to it. When a connection's handler reports a client connect,
 * OnCommHandleOpened looks for another WSComm with the same non-empty ClientID. If it finds one,
 * it moves that comm's handler onto the new connection and drops the old entry, so the client
 * resumes the existing session. Comms remove themselves from the dictionary through
 * HandlerClosedEvent when they close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fleck;
using System.ServiceProcess;
using MelviRix.Log;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.ServiceModel.Web;
using DAQTestWebServer.WebServer;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Packet
{
    //*********************************************
    // WSServer.cs
    // Wrap web socket server
    //*********************************************
    //We make the clientID persistant so that we can reconnect to the service when the client page is refreshed(re-loaded).
    //To do this:
    //   the client should use sessionStorage to keep the state instead of localStorage
    //   we maintain a WSComm dictionary keyed by WebSocket that includes WSComm objects from both the connecting and connected WebSockets
    //When a new WSComm tries to connect, we will make sure that there is no existing connected Comm with the same clientID
    public class WSServer : ServiceBase
    {
        /// <summary>
        /// Default only; the constructor always replaces it.
        /// </summary>
        UInt16 portNo = 6003;
        Dictionary<IWebSocketConnection, WSComm> commDict = new Dictionary<IWebSocketConnection, WSComm>();
        /// <summary>
        /// Guards every read and write of commDict, which is touched both from Fleck socket
        /// callbacks and from comm events.
        /// </summary>
        object lockObject = new object();
        List<WebServiceHost> webHost = new List<WebServiceHost>();
        WebSocketServer server;

        public WSServer(UInt16 portNo)
        {
            this.portNo = portNo;
        }

        protected override void OnStart(string[] args)
        {
            // Logging is set up before Execute so startup messages, including web host failures,
            // reach the log file.
            this.InitializeLogSystem();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "DAQTestWebServer started.");
            Execute();
        }
        protected override void OnStop()
        {
            // The WebSocket server is disposed first, then each web host is closed, and logging is
            // finalized last so the stop message is still written.
            this.server?.Dispose();
            if (this.webHost != null)
            {
                foreach (var host in this.webHost)
                {
                    host?.Close();
                }
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "DAQTestWebServer stopped.");
            FinalizeLogSystem();
        }

        //Initialize the log system by LogWriter
        public void InitializeLogSystem()
        {
            LogWriter.SetSoftwareName("DAQTestWebServer");
            string executePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string logPath = executePath + "\\log\\";
            string logName = "Log.txt";
            LogWriter.SetPath(logPath, logName);
            // Every log entry is also echoed to the console.
            LogWriter.LogAppendedEvent += (MelviRix.Log.Log log) => { Console.WriteLine(log.GetMessage()); };
        }

        //Finalize the log system by LogWriter
        public void FinalizeLogSystem()
        {
            LogWriter.Instance.FinalizeLog();
        }

        public void Execute()
        {
            server = new WebSocketServer("ws://0.0.0.0:" + this.portNo);
            // This makes Fleck try listening again after a listen error instead of staying
            // stopped.
            server.RestartAfterListenError = true;
            server.Start(socket => {
                socket.OnOpen = () =>
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "OnOpen in WSServer.");
                    //Open a WSComm for each WebSocket, and assign it to a FuncHandler
                    this.TryGetComm(socket, true);
                };
                socket.OnClose = () =>
                {
                    // OnClose never creates a comm, and it does not remove the entry. A socket
                    // closed by the client therefore stays in commDict, and its handler remains
                    // available for OnCommHandleOpened to move to a new connection with the same
                    // ClientID.
                    var comm = this.TryGetComm(socket, false);
                    if(comm != null)
                        comm.OnClose();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "OnClose in WSServer.");
                };
                socket.OnBinary = data => {
                    // Creates the comm if none exists yet for this socket, so data arriving before
                    // OnOpen is not dropped.
                    this.TryGetComm(socket, true).OnBinary(data);
                    };
            });

            try
            {
                // A configuration error throws here before any host is opened and is only logged;
                // the WebSocket server keeps running.
                var portDict = GetWebServicePortNoConfig();
                foreach (var kv in portDict)
                {
                    // Each configured port gets its own DAQTestWebService host listening on all
                    // interfaces; the site name is only used in the log.
                    WebServiceHost host = new WebServiceHost(typeof(DAQTestWebService), new Uri(string.Format("http://0.0.0.0:{0}", kv.Key)));
                    host.Open();
                    this.webHost.Add(host);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Start web service on port:{0},site:{1}", kv.Key, kv.Value));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to start web service. Exception:{0}", ex.Message));
            }
        }

        //Get the WSComm from the list or open and return a new one
        WSComm TryGetComm(IWebSocketConnection socket, bool newIfNonexist)
        {
            WSComm comm = null;
            lock (this.lockObject)
            {
                // With newIfNonexist false an unknown socket gives null, and nothing is added.
                if (this.commDict.ContainsKey(socket))
                {
                    comm = this.commDict[socket];
                }
                else if (newIfNonexist)
                {
                    comm = new WSComm(socket);
                    comm.HandleOpenedEvent = this.OnCommHandleOpened;
                    comm.HandlerClosedEvent = this.OnCommHandlerClosed;
                    this.commDict.Add(socket, comm);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Open and add to list in WSServer.");
                }
                else
                    comm = null;
            }
            return comm;
        }
        /// <summary>
        /// Returns true when a previous connection's handler was moved onto openedComm. The search
        /// and the removal each take the lock separately, and the handler swap between them runs
        /// outside it.
        /// </summary>
        bool OnCommHandleOpened(WSComm openedComm)
        {
            WSComm comm = null;
            lock (this.lockObject)
            {
                foreach (var item in this.commDict)
                {
                    if (item.Value != openedComm)
                    {
                        // The new comm itself is skipped, and comms without a client ID are never
                        // matched.
                        if (!String.IsNullOrEmpty(item.Value.ClientID))
                        {
                            if (item.Value.ClientID == openedComm.ClientID)
                            {
                                comm = item.Value;
                                break;
                            }
                        }
                    }
                }
            }
            bool ret = false;
            if (comm != null)
            {//The same client has connected already. We switch to the old one.
                // The old comm is left without a handler. Because its entry is removed here, a
                // later close of that comm finds nothing to remove.
                FuncHandler h = comm.TakeHandler();
                openedComm.SetHandler(h);
                lock (this.lockObject)
                {
                    this.commDict.Remove(comm.Socket);
                }
                ret = true;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Reconnect in WSServer, clientID:{openedComm.ClientID}!");
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Connect in WSServer, clientID:{openedComm.ClientID}!");
            }
            return ret;
        }
        void OnCommHandlerClosed(object sender, EventArgs args)
        {
            lock (this.lockObject)
            {
                // Remove does nothing when the socket is no longer present, for example after its
                // handler was moved to a reconnecting comm.
                this.commDict.Remove(((WSComm)sender).Socket);
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, $"Remove client from list in WSServer, clientID:{((WSComm)sender).ClientID}!");
        }

        public static Dictionary<int, string> GetWebServicePortNoConfig()
        {
            // Used when the WebPortNo app setting is missing or empty.
            string webPortNo = "web:6004";
            var param = ConfigurationManager.AppSettings["WebPortNo"];
            if (!String.IsNullOrEmpty(param))
            {
                webPortNo = param;
            }
            
            // Entries are separated by ';' and each has the form name:port. Example:
            // "web:6004;api:6005" gives {6004: "web", 6005: "api"}. A repeated port keeps the last
            // name, and an entry without a colon or with a non-numeric port throws.
            var portArr = webPortNo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var portConfig = new Dictionary<int, string>();
            foreach (var portInfo in portArr)
            {
                var pInfoArr = portInfo.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                portConfig[int.Parse(pInfoArr[1])] = pInfoArr[0];
            }

            return portConfig;
        }
    }
}
