using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// Values are ordinal indexes, not baud rates: Baud_9600 is 3.
    /// </summary>
    public enum TMBaudRate
    {
        Baud_1200 = 0,
        Baud_2400,
        Baud_4800,
        Baud_9600,
        Baud_19200,
        Baud_38400,
        Baud_57600,
        Baud_115200
    }

    public enum TMFormat
    {
        BIT_8_None = 0, //<! 8 data bits, no parity
        BIT_7_Even = 1, //<! 7 data bits, even parity
        BIT_7_Odd = 2,  //<! 7 data bits, odd parity
        BIT_8_Odd = 3,  //<! 8 data bits, odd parity
        BIT_7_None = 4, //<! 7 data bits, no parity
        /// <summary>
        /// Same meaning as BIT_8_None under a different code; both values are kept as distinct
        /// members.
        /// </summary>
        BIT_8None = 5,  //<! 8 data bits, no parity
        RS232_8E1 = 6   //<! 8 data bits, even parity, 1 stop bit
    }

    public enum TMHandShake
    {
        None = 0,
        XON_XON = 1,
        CTS_RTS = 2
    }

    public enum WaveType
    {
        Const = 0,
        Sin,
        Triangle,
        Square,
        Slope,
        Ln,
        Random,
        Off
    }

    /// <summary>
    /// Driver contract for one device type; the IComm it uses is owned and opened by the caller.
    /// </summary>
    public interface IDeviceComm
    {
        #region Device communication APIs

        /// <summary>
        /// Connect to device
        /// </summary>
        /// <param name="comm">IComm object for underlying communication</param>
        /// <param name="reconnect">true if the comm has been connected before, so this call is to re-connect</param>
        /// <returns>true for ok</returns>
        bool Connect(IComm comm, bool reconnect);

        /// <summary>
        /// Disconnect to device
        /// </summary>
        /// <param name="comm">IComm object for underlying communication</param>
        /// <returns>true for ok</returns>
        bool Disconnect(IComm comm);

        /// <summary>
        /// Check device work-time configuration
        /// </summary>
        /// <param name="offlineChannels">A list for the offline channels; if empty list returned. It must not be null.</param>
        /// <param name="channelValids">Every element in the list indicates whether a channel is valid or not. If there are not any valid channels, it returns an empty list. It must not be null</param>
        void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids);

        /// <summary>
        /// Read basic info for RT
        /// </summary>
        /// <param name="serialNo">Serial No.</param>
        /// <param name="interval">Glb config interval</param>
        /// <param name="fifoMode">Glb config fifo mode</param>
        /// <param name="timeCalib">Glb config time calibration</param>
        /// <returns>true if ok</returns>
        bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib);

        /// <summary>
        /// Set interval
        /// </summary>
        /// <param name="comm">IComm object for underlying communication</param>
        /// <param name="param">Configureation</param>
        /// <param name="interval">Glb config interval</param>
        /// <param name="channels">The list of channels to configure</param>
        /// <returns>true if ok</returns>
        bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels);

        /// <summary>
        /// Read channel info for RT
        /// </summary>
        /// <param name="comm">IComm object for underlying communication</param>
        /// <param name="channels">Channel info list</param>
        /// <returns>true if ok</returns>
        bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels);

        /// <summary>
        /// Update channel info object according to device knowledge
        /// </summary>
        /// <param name="channels">Channel info list to update</param>
        void UpdateChannelInfo(List<ChannelInfo> channels);

        /// <summary>
        /// Read data for RT
        /// </summary>
        /// <param name="comm">IComm object for underlying communication</param>
        /// <param name="dataTime">Data time</param>
        /// <param name="configChanged">Whether the configuration has been changed</param>
        /// <param name="sessionChanged">Whether the session, date/time and serial-no, has been changed</param>
        bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged);

        /// <summary>
        /// Write data for RT
        /// </summary>
        /// <param name="comm">IComm object for underlying communication</param>
        int WriteData(IComm comm, Dictionary<int, Double> dataDict);

        /// <summary>
        /// Reports supported device types, default ports, a configuration URL and a driver id,
        /// without any communication.
        /// </summary>
        bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out string configUrl, out int id);

        #endregion
    }
}
