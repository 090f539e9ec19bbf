/*
 * Defines a WCF service contract for driver operations. Per-device calls take a FakeComm that
 * identifies the channel by its display address. Results come back as return values and out
 * parameters, each carried in the reply message. The contract itself sets no order of calls.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

using MelviRix.Data.Core;

namespace MelviRix.Driver.LibDriverProxyContract {
    [ServiceContract]
    public interface IDriverProxyService {
        [OperationContract]
        void CreateInstance(FakeComm comm);
        [OperationContract]
        int GetProxyPid();
        [OperationContract]
        void ShutdownProxy();
        [OperationContract]
        void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids);
        /// <summary>
        /// The bool return and the reconnect flag pass through the contract as plain values.
        /// </summary>
        [OperationContract]
        bool Connect(FakeComm comm, bool reconnect);
        [OperationContract]
        bool Disconnect(FakeComm comm);
        /// <summary>
        /// Returns several driver descriptors at once through out parameters, avoiding a separate
        /// round trip for each.
        /// </summary>
        [OperationContract]
        bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id);
        [OperationContract]
        bool ReadBasicInfo(FakeComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib);
        [OperationContract]
        bool ReadChannelInfo(FakeComm comm, out List<ChannelInfo> channels);
        /// <summary>
        /// The data dictionary maps an int key to a list of doubles, returned together with the
        /// change flags in one reply.
        /// </summary>
        [OperationContract]
        bool ReadData(FakeComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged);
        [OperationContract]
        bool SetConfig(FakeComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels);
        [OperationContract]
        void UpdateChannelInfo(List<ChannelInfo> channels);
        [OperationContract]
        int WriteData(FakeComm comm, Dictionary<int, double> dataDict);
    }
}
