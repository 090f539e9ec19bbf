using System;
using System.ServiceModel;
using MelviRix.Log;

namespace MelviRix.Proxy
{
    /// <summary>
    /// Holds the client of one Proxy.exe for a 041 driver (DA100, MX100): Open connects to the
    /// proxy's net.tcp address, Execute runs a call on the client, Close ends the channel.
    /// </summary>
    public class ProxyExecutor
    {
        private ProxyClient client;

        /// <summary>
        /// Replaces any earlier client with one connected to uri; false if the proxy cannot be
        /// reached.
        /// </summary>
        public bool Open(string uri)
        {
            Close();
            try
            {
                client = new ProxyClient(MakeBinding(), new EndpointAddress(uri));
                client.Open();
                return true;
            }
            catch (Exception e)
            {
                Drop(e);
                return false;
            }
        }

        /// <summary>
        /// True when the action ran without an exception. A failed call aborts the client, so every
        /// later call returns false until the next Open.
        /// </summary>
        public bool Execute(Action<ProxyClient> action)
        {
            if (client == null)
            {
                return false;
            }
            try
            {
                action(client);
                return true;
            }
            catch (Exception e)
            {
                Drop(e);
                return false;
            }
        }

        public void Close()
        {
            if (client != null)
            {
                try
                {
                    client.Close();
                    client = null;
                }
                catch (Exception e)
                {
                    Drop(e);
                }
            }
        }

        private void Drop(Exception e)
        {
            if (client != null)
            {
                client.Abort();
                client = null;
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                string.Format("Proxy communication failed. Exception:{0}", e.Message));
        }

        /// <summary>
        /// Matches Proxy.exe's "TestServiceTcpBinding" (App.config): no security, block data up to
        /// the largest message.
        /// </summary>
        private static NetTcpBinding MakeBinding()
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            return binding;
        }
    }
}
