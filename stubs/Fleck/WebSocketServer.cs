// Stands in for Fleck's WebSocketServer: listens on the location's address and port ("ws://host:port"),
// hands every accepted connection to the Start callback, and serves it on a thread of its own.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly IPAddress address;
        private readonly int port;
        private TcpListener listener;
        private Action<IWebSocketConnection> config;
        private readonly List<WebSocketConnection> connections = new List<WebSocketConnection>();
        private volatile bool disposed;

        public WebSocketServer(string location)
        {
            Uri uri = new Uri(location);
            Location = location;
            // A host name is resolved through DNS here; Fleck accepts only an IP address in the
            // location and throws otherwise.
            address = uri.Host == "0.0.0.0" ? IPAddress.Any : (IPAddress.TryParse(uri.Host, out IPAddress ip) ? ip : Dns.GetHostAddresses(uri.Host)[0]);
            port = uri.Port;
        }

        public string Location { get; private set; }

        /// <summary>Listen again when accepting fails (the listener is then started anew).</summary>
        public bool RestartAfterListenError { get; set; }

        public void Start(Action<IWebSocketConnection> config)
        {
            this.config = config;
            listener = new TcpListener(address, port);
            listener.Start();
            Thread thread = new Thread(AcceptLoop) { IsBackground = true, Name = "Fleck accept " + port };
            thread.Start();
        }

        private void AcceptLoop()
        {
            while (!disposed)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (disposed || !RestartAfterListenError)
                    {
                        return;
                    }
                    try
                    {
                        listener.Stop();
                        listener = new TcpListener(address, port);
                        listener.Start();
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                    }
                    continue;
                }
                WebSocketConnection connection = new WebSocketConnection(client, Forget);
                lock (connections)
                {
                    connections.Add(connection);
                }
                config(connection);
                connection.StartReceiving();
            }
        }

        private void Forget(WebSocketConnection connection)
        {
            lock (connections)
            {
                connections.Remove(connection);
            }
        }

        public void Dispose()
        {
            disposed = true;
            listener?.Stop();
            WebSocketConnection[] open;
            lock (connections)
            {
                open = connections.ToArray();
            }
            foreach (WebSocketConnection connection in open)
            {
                connection.Close();
            }
        }
    }
}
