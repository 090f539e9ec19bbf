using System.ServiceModel;

namespace MelviRix.Proxy
{
    /// <summary>
    /// The operations Proxy.exe publishes on net.tcp (Program: contract "MelviRix.Proxy.IProxy"),
    /// implemented by ProxyImpl; the device calls take the handle the open call returned.
    /// ProxyClient calls them for 041's drivers.
    /// </summary>
    [ServiceContract]
    public interface IProxy
    {
        #region DAQMX100
        /// <summary>
        /// Returns the device handle that the other MX100 operations take; ProxyClient treats
        /// errCode 0 as a successful open.
        /// </summary>
        [OperationContract]
        int openMX100(string address, out int errCode);
        [OperationContract]
        int closeMX100(int daqmx100);
        [OperationContract]
        int measStartMX100(int daqmx100);
        [OperationContract]
        int measStopMX100(int daqmx100);
        [OperationContract]
        int toUnitSerialMX100(int daqmx100, out string serialNo);
        [OperationContract]
        int statusFIFOIntervalMX100(int daqmx100, int fifoNo);
        [OperationContract]
        int moduleTypeMX100(int daqmx100, int moduleNo);
        [OperationContract]
        int moduleChNumMX100(int daqmx100, int moduleNo);
        [OperationContract]
        int GetChannelInfoMX100(int daqmx100, int chNo,
            out int deciPos,
            out double rangeMin, out double rangeMax,
            out double min, out double max,
            out string tagNo, out string tagComment, out string unit);
        [OperationContract]
        int measInstChMX100(int daqmx100);
        /// <summary>
        /// Results come only through the outs; there is no return code.
        /// </summary>
        [OperationContract]
        void measGetDataMX100(int daqmx100, int chNo, out double value, out int valid, out int status);
        #endregion

        #region DAQDA100
        /// <summary>
        /// Returns the handle for the DA100 operations below; errCode works as for openMX100.
        /// </summary>
        [OperationContract]
        int openDA100(string address, out int errCode);
        [OperationContract]
        int closeDA100(int daqda100);
        [OperationContract]
        double unitIntervalDA100(int daqda100);
        [OperationContract]
        int unitValidDA100(int daqda100, int unitNo);
        [OperationContract]
        int moduleCodeDA100(int daqda100, int unitNo, int moduleNo);
        [OperationContract]
        int channelStatusDA100(int daqda100, int chType, int chNo);
        [OperationContract]
        int toChannelUnitDA100(int daqda100, int chType, int chNo, out string unit);
        [OperationContract]
        int channelPointDA100(int daqda100, int chType, int chNo);
        [OperationContract]
        int measInstChDA100(int daqda100, int chType);
        [OperationContract]
        void measGetDataDA100(int daqda100, int chType, int chNo, out double value, out int status);
        #endregion

        #region TMCTL
        /// <summary>
        /// These default values help only callers compiled against this interface; the service
        /// receives whatever the caller sent.
        /// </summary>
        [OperationContract]
        bool TMOpen(string host, int commType = 8);
        [OperationContract]
        void TMClose();
        [OperationContract]
        bool TMReceiveBlockData(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048);
        [OperationContract]
        bool TMReceive(out string buf);
        [OperationContract]
        bool TMSend(string msg);
        #endregion
    }
}
