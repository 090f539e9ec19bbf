/*
 * Runs one data acquisition pipeline over a list of devices. Start wraps each device in a
 * DeviceData with its own provider. Each Execute drives UpdateData, which polls the devices and,
 * once every device provider is ready, builds the chain of synchronizer, resampler and calculator
 * a single time. After that, every update synchronizes (except in fast mode), resamples and
 * calculates, and the calculator's output is the provider the query methods read. A reader/writer
 * lock with a 5000 timeout guards that provider: queries take the reader side, while Calculate and
 * AckAlarm take the writer side.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Engine.Sync;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelviRix.Data.Engine
{
	public class DAQTask : ITask
	{
		/// <summary>
		/// Scan count limit for GetRawData; the constructor replaces the 1000 default with a value
		/// derived from the test interval.
		/// </summary>
		private int maxDataNumToRequire = 1000;
		private TestSetting testSetting;
		private List<IDevice> devices;
		private List<DeviceSetting> deviceSettings;
		/// <summary>
		/// One entry per device, filled by Start in the same order as devices.
		/// </summary>
		private List<DeviceData> deviceDataList;
		private IDataProvider dataProvider;
		private SynchronizerBase synchronizer;
		private DataProviderResampler resampler;
		private DataProviderCalculator calculator;
		private bool running;
		private ReaderWriterLock rwLock = new ReaderWriterLock();
		private readonly int lockTimeout = 5000;
		/// <summary>
		/// True when the test interval is below 1/1000; the synchronizer is then skipped and only
		/// the first device's provider is resampled.
		/// </summary>
		private bool fastMode;
		/// <summary>
		/// Latches true once all device providers are ready, so the pipeline is set up only once.
		/// </summary>
		private bool deviceDataReady;

		public DAQTask(TestSetting testSetting, List<DeviceSetting> deviceSettings, List<IDevice> devices)
		{
			// Attaches a handler that ignores every appended log entry.
			LogWriter.LogAppendedEvent += new LogAppendedHandler(log => {});
			this.testSetting = testSetting;
			this.deviceSettings = deviceSettings;
			this.devices = devices;
			this.deviceDataList = new List<DeviceData>();
			this.synchronizer = (SynchronizerBase)new NearestPointSynchronizer();
			this.resampler = new DataProviderResampler();
			this.calculator = new DataProviderCalculator();
			this.maxDataNumToRequire = DataProviderHelper.CalcMaxDataNum(testSetting.Interval, 30.0);
			this.fastMode = testSetting.Interval < 1.0 / 1000.0;
			this.deviceDataReady = false;
		}

		public bool Start()
		{
			for (int i = 0; i < this.devices.Count; ++i)
			{
				// Each device must be a DeviceRunner; any other IDevice makes this cast throw.
				List<ChannelInfo> channels = ((DeviceRunner) this.devices[i]).GetChannels();
				// The device interval is divided by one million before it is handed to the
				// provider, so 500 becomes 0.0005.
				double num = (double)this.devices[i].GetInterval() / 1000000.0;
				IDataProvider provider = DataProviderHelper.ConstructDataProvider(channels, num);
				this.deviceDataList.Add(new DeviceData(devices[i], provider));
			}
			LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to start DAQTask. FastMode:{0}", (object)this.fastMode));
			this.running = true;
			return true;
		}

		public void Stop()
		{
			this.running = false;
			LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Stop DAQTask.", new object[0]));
		}

		public bool IsRunning()
		{
			return this.running;
		}

		public void Execute()
		{
			if (this.running)
				this.UpdateData();
		}

		/// <summary>
		/// Copies a window of the pipeline output. A value of -1 for startNo or endNo means the
		/// first or last available number, and startNo is raised to the first available number. A
		/// maxDataNum of zero or less defaults to a value derived from the provider interval and
		/// 5.0, capped at 8000. A wider window keeps its newest points: with 100..20000 available,
		/// -1/-1 and a cap of 8000, startNo becomes 20000 - 8000 + 1 = 12001. On success the refs
		/// hold the returned range; otherwise null is returned and the refs may already have been
		/// changed.
		/// </summary>
		public IDataProvider GetDataProvider(ref long startNo, ref long endNo, int maxDataNum = -1)
		{
			IDataProvider dataProvider = (IDataProvider)null;
			using (new ReaderLockWrapper(this.rwLock, this.lockTimeout))
			{
				if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
				{
					long startNo1;
					long endNo1;
					this.GetDataRange(out startNo1, out endNo1);
					if (startNo == -1L)
						startNo = startNo1;
					if (startNo < startNo1)
						startNo = startNo1;
					if (endNo == -1L)
						endNo = endNo1;
					if (maxDataNum <= 0)
					{
						maxDataNum = DataProviderHelper.CalcMaxDataNum(this.dataProvider.Interval, 5.0);
						if (maxDataNum > 8000)
							maxDataNum = 8000;
					}
					if (endNo - startNo + 1L > (long)maxDataNum)
						startNo = endNo - (long)maxDataNum + 1L;
					// endNo is not clamped from above, so a request past the last available number
					// fails here and yields null.
					if (startNo >= startNo1 && startNo <= endNo1 && (endNo >= startNo1 && endNo <= endNo1) && endNo >= startNo)
					{
						this.dataProvider.GetData(startNo, endNo, ref dataProvider);
						dataProvider.GetDataRange(out startNo, out endNo);
					}
				}
			}
			return dataProvider;
		}

		/// <summary>
		/// Builds raw scan bytes from the pipeline output, limited to maxDataNumToRequire scans;
		/// dataBuf is null before the pipeline is set up.
		/// </summary>
		public void GetRawData(ref long startNo, ref long endNo, out byte[] dataBuf)
		{
			using (new ReaderLockWrapper(this.rwLock, this.lockTimeout))
			{
				if (this.dataProvider != null)
					dataBuf = DataProviderHelper.MakeScanData(this.dataProvider, ref startNo, ref endNo, this.maxDataNumToRequire);
				else
					dataBuf = (byte[])null;
			}
		}

		/// <summary>
		/// Returns a detached snapshot: a new memory provider with cloned tags and a 1000-scan
		/// buffer, filled with the current data, alarm info and alarm hold state. The snapshot
		/// stays empty when the source OriginNo is negative, and null is returned before the
		/// pipeline exists.
		/// </summary>
		public IDataProvider GetDataProvider()
		{
			IDataProvider dataProvider1 = (IDataProvider)null;
			using (new ReaderLockWrapper(this.rwLock, this.lockTimeout))
			{
				if (this.dataProvider != null)
				{
					List<TagInfo> tags;
					this.GetTags(out tags);
					int dataNumInBuffer = 1000;
					dataProvider1 = (IDataProvider)new MemDataProvider(tags, dataNumInBuffer);
					if (this.dataProvider.OriginNo >= 0L)
					{
						dataProvider1.AppendData(this.dataProvider);
						IDataProvider dataProvider2 = this.dataProvider;
						IDataProvider dataProvider3 = dataProvider1;
						DataProviderHelper.AppendAlarmInfo(ref dataProvider2, ref dataProvider3);
						Tuple<int, int> alarmHold = this.dataProvider.GetAlarmHold();
						// Alarm hold is applied when either item of the pair is non-zero.
						dataProvider1.HoldAlarm(alarmHold.Item1 != 0 || alarmHold.Item2 != 0, this.dataProvider.GetAlarmInfo());
					}
				}
			}
			return dataProvider1;
		}

		/// <summary>
		/// Tags are cloned so callers cannot change the live provider's tags; returns false with an
		/// empty list before the pipeline exists.
		/// </summary>
		public bool GetTags(out List<TagInfo> tags)
		{
			bool flag = false;
			using (new ReaderLockWrapper(this.rwLock, this.lockTimeout))
			{
				tags = new List<TagInfo>();
				if (this.dataProvider != null)
				{
					foreach (TagInfo tagInfo in this.dataProvider.Tags)
						tags.Add((TagInfo)tagInfo.Clone());
					flag = true;
				}
			}
			return flag;
		}

		public void GetDataRange(out long startNo, out long endNo)
		{
			using (new ReaderLockWrapper(this.rwLock, this.lockTimeout))
			{
				startNo = -1L;
				endNo = -1L;
				// Both numbers stay -1 until the provider is ready.
				if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
					this.dataProvider.GetDataRange(out startNo, out endNo);
			}
		}

		public bool GetAlarmHold()
		{
			bool flag = false;
			using (new ReaderLockWrapper(this.rwLock, this.lockTimeout))
			{
				if (DataProviderHelper.IsDataProviderReady(this.dataProvider))
				{
					for (int index = 0; index < this.dataProvider.TagNum; ++index)
					{
						if (this.dataProvider.GetChannel(index).GetAlarmHold())
						{
							flag = true;
							break;
						}
					}
				}
			}
			return flag;
		}

		public void AckAlarm()
		{
			// Takes the writer side because acknowledging changes channel alarm state.
			using (new WriterLockWrapper(this.rwLock, this.lockTimeout))
			{
				if (!DataProviderHelper.IsDataProviderReady(this.dataProvider))
					return;
				for (int index = 0; index < this.dataProvider.TagNum; ++index)
					this.dataProvider.GetChannel(index).AckAlarm();
			}
		}

		public int GetDeviceNum()
		{
			return this.devices.Count;
		}

		public IDevice GetDevice(int index)
		{
			IDevice device = (IDevice)null;
			if (index >= 0 && index < this.devices.Count)
				device = this.devices[index];
			return device;
		}

		/// <summary>
		/// Maps a flat tag index to a device ID and channel number and writes one value there.
		/// Channel numbers of zero or less are rejected. Every path returns true, including the
		/// error paths that only log.
		/// </summary>
		public bool WriteData(int tagIndex, double value)
		{
			long num1 = -1L;
			int no = -1;
			if (!this.FindChannel(this.testSetting, tagIndex, out num1, out no) || num1 < 0L || no <= 0)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Can not find channel in DAQTask.WriteData({0},{1})", (object)tagIndex, (object)value));
				return true;
			}
			DeviceSetting deviceSetting1 = this.deviceSettings.Where<DeviceSetting>((Func<DeviceSetting, bool>)(d => d.ID == num1)).FirstOrDefault<DeviceSetting>();
			if (deviceSetting1 != null)
			{
				// devices and deviceSettings are indexed in parallel: the device used is the one
				// at the same position as the matching setting.
				int index = this.deviceSettings.IndexOf(deviceSetting1);
				IDevice device = this.devices[index];
				if (device != null)
				{
					Dictionary<int, double> dictionary = new Dictionary<int, double>();
					dictionary.Add(no, value);
					device.WriteData(dictionary);
				}
				else
					LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Can not find IDevice in DAQTask.WriteData({0},{1})", (object)tagIndex, (object)value));
			}
			else
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Can not find DeviceSetting in DAQTask.WriteData({0},{1})", (object)tagIndex, (object)value));
			return true;
		}

		/// <summary>
		/// Devices are polled on every call, before the readiness check.
		/// </summary>
		public bool UpdateData()
		{
			for (int index = 0; index < this.deviceDataList.Count; ++index)
				this.deviceDataList[index].OnExecute(0L);
			if (!this.deviceDataReady)
			{
				this.deviceDataReady = this.IsDeviceDataProviderReady();
				if (this.deviceDataReady)
					this.OnDeviceDataReady();
			}
			if (this.deviceDataReady)
			{
				if (!this.fastMode)
					this.synchronizer.Synchronize();
				this.resampler.Resample();
				// Only Calculate runs under the writer lock; Synchronize and Resample run outside
				// it.
				using (new WriterLockWrapper(this.rwLock, this.lockTimeout))
					this.calculator.Calculate();
			}
			return true;
		}

		/// <summary>
		/// Builds the pipeline. The synchronizer is aligned to the current time as rounded by
		/// CalcIntegralTime to the test interval. Its output, or in fast mode the first device's
		/// provider alone, goes to the resampler, which selects the test's channels by the flat
		/// indexes from MakeChannelIndexes. The calculator then wraps the result.
		/// </summary>
		private void OnDeviceDataReady()
		{
			List<IDataProvider> providers = new List<IDataProvider>();
			this.deviceDataList.ForEach((Action<DeviceData>)(d => providers.Add(d.GetDataProvider())));
			DateTime time = DataProviderHelper.CalcIntegralTime(BaseTime.GetCurrTime(), this.testSetting.Interval);
			IDataProvider provider = (IDataProvider)null;
			if (!this.fastMode)
				provider = this.synchronizer.Setup(time, this.testSetting.Interval, providers);
			List<int> chIndexList = (List<int>)null;
			List<string> chNames = (List<string>)null;
			List<string> tagNos = (List<string>)null;
			DAQTask.MakeChannelIndexes(this.testSetting, this.deviceSettings, out chIndexList, out chNames, out tagNos);
			IDataProvider dataProvider;
			if (!this.fastMode)
				dataProvider = this.resampler.Setup(provider, chIndexList.ToArray(), chNames.ToArray(), tagNos.ToArray());
			else
				dataProvider = this.resampler.Setup(providers[0], chIndexList.ToArray(), chNames.ToArray(), tagNos.ToArray());
			this.dataProvider = this.calculator.Setup(dataProvider, this.testSetting);
			LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "OnDeviceDataReady");
		}

		/// <summary>
		/// Walks groups and their channels in order, counting each channel as one tag: with groups
		/// of 3 and 2 channels, tagIndex 4 is the second channel of the second group. A terminal's
		/// channel setting takes precedence over the channel's own.
		/// </summary>
		private bool FindChannel(TestSetting setting, int tagIndex, out long devID, out int chNo)
		{
			bool flag = false;
			devID = -1L;
			chNo = -1;
			int num = 0;
			DeviceChannelSetting channelSetting = (DeviceChannelSetting)null;
			for (int index1 = 0; index1 < setting.Groups.Count && channelSetting == null; ++index1)
			{
				for (int index2 = 0; index2 < setting.Groups[index1].Channels.Count && channelSetting == null; ++index2)
				{
					if (num == tagIndex)
					{
						TestChannelSetting channel = setting.Groups[index1].Channels[index2];
						DeviceChannelSetting deviceChannelSetting;
						if (channel.Terminal != null)
							deviceChannelSetting = channel.Terminal.Channel;
						else
							deviceChannelSetting = channel.Channel;
						channelSetting = deviceChannelSetting;
						devID = channelSetting.DevID;
						chNo = channelSetting.Channel.no;
						flag = true;
					}
					++num;
				}
			}
			return flag;
		}

		/// <summary>
		/// Returns the first channel setting in the test with the given ID, or null.
		/// </summary>
		private static DeviceChannelSetting FindChannel(TestSetting setting, long id)
		{
			DeviceChannelSetting deviceChannelSetting1 = (DeviceChannelSetting)null;
			for (int index1 = 0; index1 < setting.Groups.Count && deviceChannelSetting1 == null; ++index1)
			{
				for (int index2 = 0; index2 < setting.Groups[index1].Channels.Count && deviceChannelSetting1 == null; ++index2)
				{
					TestChannelSetting channel = setting.Groups[index1].Channels[index2];
					DeviceChannelSetting deviceChannelSetting2;
					if (channel.Terminal != null)
						deviceChannelSetting2 = channel.Terminal.Channel;
					else
						deviceChannelSetting2 = channel.Channel;
					if (deviceChannelSetting2.ID == id)
						deviceChannelSetting1 = deviceChannelSetting2;
				}
			}
			return deviceChannelSetting1;
		}

		/// <summary>
		/// Yields one flag per device channel, true when the test setting uses that channel.
		/// </summary>
		private static void MakeChannelFilter(TestSetting setting, IDevice dev, out List<bool> chEnableList)
		{
			chEnableList = new List<bool>();
			foreach (DeviceChannelSetting channel in dev.GetSetting().Channels)
				chEnableList.Add(DAQTask.FindChannel(setting, channel.ID) != null);
		}

		/// <summary>
		/// Produces three aligned lists, in test group order, for channels whose device is in
		/// devSettings and whose ID is in that device's channel dictionary; other channels are
		/// skipped. Each index counts across all devices' channels laid end to end: with devices of
		/// 8 and 4 channels the offsets are 0 and 8, so a second-device channel with dictionary
		/// index 2 gets 10.
		/// </summary>
		private static void MakeChannelIndexes(TestSetting setting, List<DeviceSetting> devSettings, out List<int> chIndexList, out List<string> chNames, out List<string> tagNos)
		{
			chIndexList = new List<int>();
			chNames = new List<string>();
			tagNos = new List<string>();
			int[] deviceOffsets = new int[devSettings.Count];
			int num1 = 0;
			for (int i = 0; i < devSettings.Count; ++i)
			{
				deviceOffsets[i] = num1;
				num1 += devSettings[i].Channels.Count;
			}
			Dictionary<long, Dictionary<long, Tuple<int, DeviceChannelSetting>>> dictionary1 = new Dictionary<long, Dictionary<long, Tuple<int, DeviceChannelSetting>>>();
			foreach (TestGroupSetting group in (IEnumerable<TestGroupSetting>)setting.Groups)
			{
				foreach (TestChannelSetting channel in (IEnumerable<TestChannelSetting>)group.Channels)
				{
					DeviceChannelSetting chSetting = (DeviceChannelSetting)null;
					if (channel.Terminal != null)
						chSetting = channel.Terminal.Channel;
					else
						chSetting = channel.Channel;
					DeviceSetting deviceSetting = devSettings.Where<DeviceSetting>((Func<DeviceSetting, bool>)(dev => dev.ID == chSetting.DevID)).FirstOrDefault<DeviceSetting>();
					if (deviceSetting != null)
					{
						Dictionary<long, Tuple<int, DeviceChannelSetting>> dictionary2;
						// Each device's channel dictionary is built once and cached by device ID.
						if (!dictionary1.TryGetValue(deviceSetting.ID,out dictionary2))
						{
							dictionary2 = deviceSetting.MakeDeviceChDict();
							dictionary1[deviceSetting.ID] = dictionary2;
						}
						Tuple<int, DeviceChannelSetting> tuple;
						if (dictionary2.TryGetValue(chSetting.ID, out tuple) && tuple != null)
						{
							int index = devSettings.IndexOf(deviceSetting);
							int chIndex = tuple.Item1;
							chIndexList.Add(deviceOffsets[index] + chIndex);
							chNames.Add(channel.Name);
							tagNos.Add(chSetting.Channel.tagNo);
						}
					}
				}
			}
		}

		/// <summary>
		/// True only when every device reports ready, and also when there are none; the loop stops
		/// at the first device that is not ready.
		/// </summary>
		private bool IsDeviceDataProviderReady()
		{
			bool flag = true;
			for (int index = 0; index < this.deviceDataList.Count && flag; flag = this.deviceDataList[index].IsDeviceDataReady(), ++index)
				;
			return flag;
		}
	}
}
