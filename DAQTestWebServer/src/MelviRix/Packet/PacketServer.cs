/*
 * Runs a blocking TCP server on port 6010 that gives each accepted client its own thread. Execute
 * binds and listens, then starts ListenClient on a separate thread. ListenClient wraps each
 * accepted socket in a PacketComm and starts MessageLoop for it. MessageLoop receives one block at
 * a time, passes it to that connection's handler and sends back any non-null reply, closing the
 * socket on a failed receive or any exception. The running flag, set by Execute and cleared by
 * Terminate, is the stop condition checked by all these loops.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace MelviRix.Packet
{
    //***********************
    //PacketServer.cs
    // Wrap the packet server
    //***********************
    public class PacketServer
    {
        Socket serverSocket;
        // server port 
        int portNo = 6010;      
        // server thread complete
        bool running;
        // dump count
        int count;

        public PacketServer()
        {
        }

        public void Execute()
        {
            Console.WriteLine("Start server...");

            this.serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint serverEP = new IPEndPoint(IPAddress.Any, this.portNo);
            this.serverSocket.Bind(serverEP);
            // Up to 10 pending connections may wait in the backlog before Accept takes them.
            this.serverSocket.Listen(10);
            this.running = true;

            Console.WriteLine("Server enter listening state...");

            Thread thread = new Thread(new ThreadStart(this.ListenClient));
            thread.Start();
        }

        public void Terminate()
        {
            Console.WriteLine("Server is teminated.");
            // Closing the listening socket makes a pending Accept throw, which is how ListenClient
            // wakes up to check running. Each MessageLoop only checks running between messages,
            // and a receive on an accepted socket has no timeout.
            this.serverSocket.Close();
            this.running = false;
            Thread.Sleep(2000);
        }

        void ListenClient()
        {
            while (this.running)
            {
                try
                {
                    // Accept blocks until a client connects. Any failure, including the one caused
                    // by Terminate closing the socket, is printed, and the loop then re-checks
                    // running.
                    Socket socket = this.serverSocket.Accept();
                    PacketComm socketWrapper = new PacketComm(socket);
                    IPEndPoint endPoint = socket.RemoteEndPoint as IPEndPoint;

                    Console.WriteLine("Connect to client[{0}].", endPoint.Address.ToString());

                    Thread thread = new Thread(new ParameterizedThreadStart(this.MessageLoop));
                    thread.Start(socketWrapper);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        void MessageLoop(object param)
        {
            PacketComm socketWrapper = (PacketComm)param;
            while (this.running)
            {
                try
                {
                    FuncBlock recv = null;
                    bool retRecv = socketWrapper.RecvCmd(out recv);
                    if (retRecv == true && recv != null)
                    {
                        Console.WriteLine("Recv:{0}", (FuncType)recv.func);
                        // Dispatch goes through the PacketComm's own handler, so state is kept per
                        // connection; a null reply means nothing is sent back.
                        FuncBlock send = socketWrapper.DispatchBlock(recv);
                        if (send != null)
                        {
                            socketWrapper.SendCmd(send);
                            Console.WriteLine("Send:{0}", (FuncType)recv.func);
                        }
                    }
                    // RecvCmd fails when the peer closes, when the length header is below 4 or
                    // above 2 MB, on a short read, or when the packet does not parse. Each of
                    // these ends the connection and its thread.
                    if (retRecv == false)
                    {
                        Console.WriteLine("Failed to send and recevice message, close socket.");
                        socketWrapper.Close();
                        break;
                    }
                    // Counts loop passes across all connections without synchronization.
                    this.count++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    socketWrapper.Close();
                    break;
                }
            }
        }


        protected virtual FuncBlock DispatchBlock(FuncBlock block)
        {
            return null;
        }
    }
}
