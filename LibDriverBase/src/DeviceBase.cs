/*
 * Wraps one device driver and the link it talks over. Setup builds an IComm from CommParam and
 * gives it, with the channel list, to the IDeviceComm driver. Connect, the read calls and
 * WriteData then forward to that driver and pass the stored comm each time. Until Setup has stored
 * a driver, each forwarding method returns false, 0 or empty defaults, or does nothing. Setup,
 * Connect and Disconnect log their outcome.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Driver
{
	public class DeviceBase
	{
		protected IComm comm;
		protected IDeviceComm device;

		public DeviceBase()
		{
		}

		/// <summary>
		/// Looks the driver up by name in DriverHelper.DriverDict, so LoadDrivers must have
		/// registered it; an unknown name or a failed construction returns false.
		/// </summary>
		public virtual bool Setup(CommParam param, string driverName, List<MelviRix.Data.Core.ChannelInfo> channels)
		{
			bool ret = false;
			IDeviceComm deviceComm = DriverHelper.CreateDeviceComm(driverName);
			if (deviceComm != null)
			{
				ret = Setup(param, deviceComm, channels);
			}
			return ret;
		}

		/// <summary>
		/// deviceComm must not be null. The driver always receives a one-second TimeSpan, and the
		/// method returns true for every comm type, even when MakeComm gives null for
		/// CommType.None.
		/// </summary>
		public virtual bool Setup(CommParam param, IDeviceComm deviceComm, List<MelviRix.Data.Core.ChannelInfo> channels)
		{
			this.comm = MakeComm(param);
			device = deviceComm;
			device.SetConfig(comm, param, new TimeSpan(0,0,1), channels);
			
			MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information,
				string.Format("DeviceBase Setup, connection string:{0}.", param.MakeConnectionString()));
			
			return true;
		}

		public virtual bool Connect(bool reconnect)
		{
			bool ret = false;
			if (device != null)
			{
				// reconnect is passed through unchanged; the log line records the result even when
				// no driver is set.
				ret = device.Connect(comm, reconnect);
			}

            MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information,
                string.Format("Connect to device, result:{0}", ret));

			return ret;
		}

		public virtual bool Disconnect()
		{
			bool ret = false;
			if (device != null)
			{
				ret = device.Disconnect(comm);
			}

            MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information,
                "Disconnect to device");

			return ret;
		}

		public virtual void CheckChannelConfig(List<MelviRix.Data.Core.ChannelInfo> offlineChannels, List<bool> channelValids)
		{
			if (device != null)
			{
                device.CheckChannelConfig( offlineChannels, channelValids);
			}
		}

		public virtual bool ReadBasicInfo(out string serialNo,out TimeSpan interval,out bool fifoMode, out bool timeCalib)
		{
			bool ret = false;
			if (device != null)
			{
				ret = device.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
			}
			else
			{
				// Without a driver, the out values fall back to an empty serial number and a
				// one-second interval.
				serialNo = "";
				interval = new TimeSpan(0,0,1);
				fifoMode = false;
				timeCalib = false;
			}
			return ret;
		}

		public virtual bool ReadChannelInfo(out List<MelviRix.Data.Core.ChannelInfo> channels)
		{
			bool ret = false;
			if (device != null)
			{
				ret = device.ReadChannelInfo(comm, out channels);
			}
			else
			{
				channels = new List<MelviRix.Data.Core.ChannelInfo>();
			}
			return ret;
		}

		public virtual void UpdateChannelInfo(List<MelviRix.Data.Core.ChannelInfo> channels)
		{
			if (device != null)
			{
				device.UpdateChannelInfo(channels);
			}
		}

		public virtual bool ReadData(out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
		{
			bool ret = false;
			if (device != null)
			{
				ret = device.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged);
			}
			else
			{
				configChanged = false;
                sessionChanged = false;
				// DateTime.MinValue marks that no data was read.
				dataTime = DateTime.MinValue;
				dataDict = new Dictionary<int, List<double>>();
			}
			return ret;
		}

		public virtual int WriteData(Dictionary<int, double> dataDict)
		{
			int ret = 0;
			if (device != null)
			{				
				// Only WriteData catches driver exceptions: a failed write is logged as a warning
				// and reported as 0 written.
				try
				{
					ret = device.WriteData(comm, dataDict);
				}
				catch (Exception ex)
				{
					MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Warning,
						string.Format("Failed in DeviceBase.WriteData(). Ex:{0}", ex.Message));
				}
			}
			return ret;
		}

		/// <summary>
		/// Picks the IComm implementation from CommType. RS232 uses SyncSerial, SOCKET uses
		/// SyncSocket, TM GPIB and TM Ethernet use SyncTMCommProxy, any other type except None uses
		/// SyncTMComm, and None gives null. The full param goes to each so it can read its own
		/// settings.
		/// </summary>
		private static IComm MakeComm(CommParam param)
		{
			IComm comm = null;
			if (param.CommType == CommType.RS232)
			{
				SyncSerial serial = new SyncSerial();
				serial.Setup(param.RS232, param.Timeout,param);
				comm = serial;
			}
			else if (param.CommType == CommType.SOCKET)
			{
				comm = new SyncSocket(param.Ethernet.Host, param.Ethernet.Port, param.Timeout, param);
			}
			else if (param.CommType == CommType.TM_CTL_GPIB || param.CommType == CommType.TM_CTL_ETHER)
			{
				SyncTMCommProxy tcomm = new SyncTMCommProxy();
				tcomm.Setup(param, param.Timeout);
				comm = tcomm;
			}
			else if (param.CommType != CommType.None)
			{
				SyncTMComm tcomm = new SyncTMComm();
				tcomm.Setup(param, param.Timeout);
				comm = tcomm;
			}
			return comm;
		}
	}
}
