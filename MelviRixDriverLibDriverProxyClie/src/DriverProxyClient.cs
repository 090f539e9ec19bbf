/*
 * Wraps the WCF channel for IDriverProxyService as a typed client over an unsecured named pipe
 * binding. Each public method first sets the inner channel's operation timeout from its own
 * operationTimeoutSecs argument. It then passes its arguments unchanged to the service operation
 * of the same name and returns that operation's result and out values. OperationTimeout stays on
 * the channel, so setting it on every call stops one call's timeout from carrying into the next.
 * The 180-second default matches the three-minute send and receive timeouts set on the binding.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MelviRix.Driver.LibDriverProxyContract;
using MelviRix.Data.Core;
using NetNamedPipe;




namespace MelviRix.Driver.LibDriverProxyClient
{
    public class DriverProxyClient : ClientBase<IDriverProxyService>
    {
        /// <summary>
        /// The binding from MakeBinding goes through PipeTransport.Binding, and the pipe name goes
        /// through PipeTransport.Address, before ClientBase builds the channel. Opening the channel
        /// is left to the caller.
        /// </summary>
        public DriverProxyClient(string namePipeAddr) : 
            base(PipeTransport.Binding(MakeBinding()), new EndpointAddress(PipeTransport.Address(namePipeAddr)))
        {

        }

        private static NetNamedPipeBinding MakeBinding()
        {
            // Security is off. MaxReceivedMessageSize is raised to int.MaxValue so large buffered
            // replies, such as ReadData's per-key value lists, are not rejected for size. Send and
            // receive timeouts are both three minutes.
            NetNamedPipeBinding binding = new NetNamedPipeBinding
                (NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                TransferMode = TransferMode.Buffered,
                SendTimeout = new TimeSpan(0, 3, 0),
                ReceiveTimeout = new TimeSpan(0, 3, 0)
            };

            return binding;
        }

        public void CreateInstance(FakeComm comm, int operationTimeoutSecs = 180)
        {
            // An operationTimeoutSecs of 180 gives 00:03:00, the same limit as the binding's send
            // and receive timeouts.
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            Channel.CreateInstance(comm);
        }

        public int GetProxyPid(int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            int ret = Channel.GetProxyPid();
            return ret;
        }

        /// <summary>
        /// This only asks the proxy to stop. Closing this client and waiting for the process to
        /// exit are left to the caller, as DriverProxyExecutor does.
        /// </summary>
        public void ShutdownProxy(int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            Channel.ShutdownProxy();
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids,
            int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            Channel.CheckChannelConfig(offlineChannels, channelValids);
        }

        public bool Connect(FakeComm comm, bool reconnect, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            bool ret = Channel.Connect(comm, reconnect);
            return ret;
        }

        public bool Disconnect(FakeComm comm, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            bool ret = Channel.Disconnect(comm);
            return ret;
        }

        /// <summary>
        /// All four out values come from the service reply; nothing is read from a local driver.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos,
            out string configUrl, out int id, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            bool ret = Channel.GetDriverInfo(out devTypes, out portNos,
                out configUrl, out id);
            return ret;
        }

        public bool ReadBasicInfo(FakeComm comm, out string serialNo, 
            out TimeSpan interval, out bool fifoMode, out bool timeCalib,
            int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            bool ret = Channel.ReadBasicInfo(comm, out serialNo, out interval,
                out fifoMode, out timeCalib);
            return ret;
        }

        public bool ReadChannelInfo(FakeComm comm, out List<ChannelInfo> channels,
            int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            bool ret = Channel.ReadChannelInfo(comm, out channels);
            return ret;
        }

        /// <summary>
        /// dataDict maps an int key to a list of doubles. The whole dictionary travels in one
        /// buffered message, which is why the binding allows messages up to int.MaxValue bytes.
        /// </summary>
        public bool ReadData(FakeComm comm, out DateTime dataTime,
            out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged,
            int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            bool ret = Channel.ReadData(comm, out dataTime, out dataDict,
                out configChanged, out sessionChanged);
            return ret;
        }

        public bool SetConfig(FakeComm comm, CommParam param, TimeSpan interval,
            List<ChannelInfo> channels, int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            bool ret = Channel.SetConfig(comm, param, interval, channels);
            return ret;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels,
            int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);
            Channel.UpdateChannelInfo(channels);
        }

        /// <summary>
        /// The int result is whatever the service returns; this wrapper gives it no meaning of its
        /// own.
        /// </summary>
        public int WriteData(FakeComm comm, Dictionary<int, double> dataDict,
            int operationTimeoutSecs = 180)
        {
            InnerChannel.OperationTimeout = TimeSpan.FromSeconds(operationTimeoutSecs);

            int ret = Channel.WriteData(comm, dataDict);
            return ret;
        }
    }
}
