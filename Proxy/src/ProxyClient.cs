using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MelviRix.Proxy
{
    /// <summary>
    /// WCF client of one Proxy.exe, made by ProxyExecutor and handed to the actions of 041's DA100
    /// and MX100 drivers. It keeps the device handle that openDA100/openMX100 returned and passes it
    /// to the handle-based IProxy operations, so its callers name only the channel arguments.
    /// </summary>
    public class ProxyClient : ClientBase<IProxy>
    {
        /// <summary>
        /// One field serves both MX100 and DA100. Each open replaces it, so a client works with one
        /// opened device at a time.
        /// </summary>
        private int handle;

        public ProxyClient(Binding binding, EndpointAddress address)
            : base(binding, address)
        {
        }

        #region DAQMX100
        /// <summary>
        /// True when the device opened (errCode 0); its handle is kept for the calls below.
        /// </summary>
        public bool openMX100(string address, ref int errCode)
        {
            // The handle is stored before errCode is checked, so it is replaced even when the open
            // fails.
            handle = Channel.openMX100(address, out errCode);
            return errCode == 0;
        }

        public int closeMX100()
        {
            return Channel.closeMX100(handle);
        }

        public int measStartMX100()
        {
            return Channel.measStartMX100(handle);
        }

        public int measStopMX100()
        {
            return Channel.measStopMX100(handle);
        }

        public int toUnitSerialMX100(ref string serialNo)
        {
            // serialNo is ref here but out to the channel, so the value passed in is never read.
            return Channel.toUnitSerialMX100(handle, out serialNo);
        }

        public int statusFIFOIntervalMX100(int fifoNo)
        {
            return Channel.statusFIFOIntervalMX100(handle, fifoNo);
        }

        public int moduleTypeMX100(int moduleNo)
        {
            return Channel.moduleTypeMX100(handle, moduleNo);
        }

        public int moduleChNumMX100(int moduleNo)
        {
            return Channel.moduleChNumMX100(handle, moduleNo);
        }

        public int GetChannelInfo(int chNo, ref int deciPos, ref double rangeMin, ref double rangeMax,
            ref double min, ref double max, ref string tagNo, ref string tagComment, ref string unit)
        {
            // Every ref argument is filled as out, and values passed in are never read. The
            // contract names this GetChannelInfoMX100.
            return Channel.GetChannelInfoMX100(handle, chNo, out deciPos, out rangeMin, out rangeMax,
                out min, out max, out tagNo, out tagComment, out unit);
        }

        public int measInstChMX100()
        {
            return Channel.measInstChMX100(handle);
        }

        public void measGetDataMX100(int chNo, ref double value, ref int valid, ref int status)
        {
            // value, valid and status are only written; values passed in are ignored.
            Channel.measGetDataMX100(handle, chNo, out value, out valid, out status);
        }
        #endregion

        #region DAQDA100
        /// <summary>
        /// True when the device opened (errCode 0); its handle is kept for the calls below.
        /// </summary>
        public bool openDA100(string address, ref int errCode)
        {
            // As with openMX100, the handle is replaced even when errCode is nonzero.
            handle = Channel.openDA100(address, out errCode);
            return errCode == 0;
        }

        public int closeDA100()
        {
            return Channel.closeDA100(handle);
        }

        public double unitIntervalDA100()
        {
            return Channel.unitIntervalDA100(handle);
        }

        public int unitValidDA100(int unitNo)
        {
            return Channel.unitValidDA100(handle, unitNo);
        }

        public int moduleCodeDA100(int unitNo, int moduleNo)
        {
            return Channel.moduleCodeDA100(handle, unitNo, moduleNo);
        }

        public int channelStatusDA100(int chType, int chNo)
        {
            return Channel.channelStatusDA100(handle, chType, chNo);
        }

        public int toChannelUnitDA100(int chType, int chNo, ref string unit)
        {
            return Channel.toChannelUnitDA100(handle, chType, chNo, out unit);
        }

        public int channelPointDA100(int chType, int chNo)
        {
            return Channel.channelPointDA100(handle, chType, chNo);
        }

        public int measInstChDA100(int chType)
        {
            return Channel.measInstChDA100(handle, chType);
        }

        public void measGetDataDA100(int chType, int chNo, ref double value, ref int status)
        {
            Channel.measGetDataDA100(handle, chType, chNo, out value, out status);
        }
        #endregion

        #region TMCTL
        public bool TMOpen(string host, int commType = 8)
        {
            // commType is always sent, so this class's default of 8, not IProxy's, applies to its
            // callers.
            return Channel.TMOpen(host, commType);
        }

        public void TMClose()
        {
            Channel.TMClose();
        }

        public bool TMReceiveBlockData(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            // The defaults here are the ones that reach the service; keep them in step with
            // IProxy's.
            return Channel.TMReceiveBlockData(out buf, trimTailSize, batchDataSize);
        }

        public bool TMReceive(out string buf)
        {
            return Channel.TMReceive(out buf);
        }

        public bool TMSend(string msg)
        {
            return Channel.TMSend(msg);
        }
        #endregion
    }
}
