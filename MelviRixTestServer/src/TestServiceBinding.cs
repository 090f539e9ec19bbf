using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MelviRix.TestServer
{
    /// <summary>
    /// The binding of the test server's endpoint: net.tcp without security, with quotas large
    /// enough for whole test settings, device lists and data blocks. The server's App.config
    /// binding TestServiceTcpBinding has the same values.
    /// </summary>
    public static class TestServiceBinding
    {
        public static Binding Create()
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxBufferPoolSize = 524288;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = 64;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.OpenTimeout = TimeSpan.FromSeconds(10);
            binding.SendTimeout = TimeSpan.FromMinutes(1);
            binding.ReceiveTimeout = TimeSpan.FromHours(24);
            return WithoutTransactionFlow(binding);
        }

        /// <summary>
        /// The binding without its transaction-flow element. No operation flows a transaction, and
        /// under Mono that element's channel factory and listener leave a transaction scope of
        /// their own open on the thread that opens them: afterwards every System.Data.SQLite
        /// connection on that thread joins a transaction that never commits, so its writes are
        /// lost.
        /// </summary>
        public static Binding WithoutTransactionFlow(Binding binding)
        {
            CustomBinding custom = new CustomBinding(binding);
            for (int i = custom.Elements.Count - 1; i >= 0; i--)
            {
                if (custom.Elements[i] is TransactionFlowBindingElement)
                {
                    custom.Elements.RemoveAt(i);
                }
            }
            return custom;
        }
    }
}
