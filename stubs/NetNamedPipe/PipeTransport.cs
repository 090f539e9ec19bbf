// Stands in for WCF's named-pipe transport (NetNamedPipeBinding on net.pipe://localhost/<name>) where
// it does not work: under Mono. Mono's net.pipe channels build only request/reply channels while its
// Buffered NetNamedPipeBinding asks for a duplex session (the client cannot open at all), and in
// Streamed mode each call takes a new connection, a call waits forever for a pipe nobody serves, and
// back-to-back calls are reset while the server re-listens. The DriverProxy link (030 client, 005 host)
// needs what named pipes give on Windows: a machine-local endpoint found by name alone, that refuses
// an open at once when no process serves it. Under Mono that link is made as net.tcp on 127.0.0.1: the
// same path, on a port taken from the pipe's name (20000-29999, the same for every process), with the
// binding's transfer mode, size limit and timeouts. Elsewhere the named pipe is used as given.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NetNamedPipe
{
    public static class PipeTransport
    {
        private static readonly bool onMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>The binding to use for a link configured as this named-pipe binding.</summary>
        public static Binding Binding(NetNamedPipeBinding pipe)
        {
            if (!onMono)
            {
                return pipe;
            }
            return new NetTcpBinding(SecurityMode.None)
            {
                TransferMode = pipe.TransferMode,
                MaxReceivedMessageSize = pipe.MaxReceivedMessageSize,
                SendTimeout = pipe.SendTimeout,
                ReceiveTimeout = pipe.ReceiveTimeout
            };
        }

        /// <summary>The address to use for net.pipe://localhost/&lt;name&gt;.</summary>
        public static string Address(string pipeAddr)
        {
            if (!onMono)
            {
                return pipeAddr;
            }
            string path = new Uri(pipeAddr).AbsolutePath;
            // 127.0.0.1, not localhost: Mono listens on every interface for "localhost".
            return string.Format("net.tcp://127.0.0.1:{0}{1}", Port(path), path);
        }

        /// <summary>FNV-1a of the path: string.GetHashCode is not the same in every runtime.</summary>
        private static int Port(string path)
        {
            uint hash = 2166136261;
            foreach (char c in path)
            {
                hash = (hash ^ c) * 16777619;
            }
            return 20000 + (int)(hash % 10000);
        }
    }
}
