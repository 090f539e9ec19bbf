/*
 * Runs a drift-analysis test. Raw scans are recorded into rotating raw data files, and are also
 * folded into per-interval average, minimum and maximum values, which go into a statistic memory
 * cache and a statistic data file. CreateFileDataProvider or OnRecovered sets up both outputs and
 * the accumulator lists. Each AppendFileData call then writes raw scans, rolls the raw file at
 * split boundaries, and has AppendStatisticData emit one statistic scan per completed window.
 * GetData serves the statistic cache, shifting numbers during a recovered test. StopRecord and
 * RecoverRawDataFile close raw files and move them from the temp folder into the test's data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Configuration;
using System.IO;

using MelviRix.Message;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;


namespace MelviRix.Server.Test
{
	/// <summary>
	/// Records raw files and statistic files side by side, sharing the rwLock, fileDataProvider and
	/// fullDataProvider state from RecoverableTest.
	/// </summary>
	public class DriftAnalysisTest : RecoverableTest
	{
		protected IDataProvider		fileRawDataProvider;			//直接记录到文件的缓存
		/// <summary>
		/// Points into the temp subfolder, and raw .ptf files are created in that same folder until
		/// StopRecordRawDataFile moves them out.
		/// </summary>
		public override string FileFullPath { get { return DataFolder + @"\temp\" + Setting.MakeTrendDataFileName(); } }	//趋势文件名与趋势测试相同
		protected List<TagInfo>		statisticTags;
		/// <summary>
		/// Open overwrites this and the next three fields from the test setting; the defaults only
		/// apply before Open has run.
		/// </summary>
		protected double			statisticInterval = 1;			//统计时间间隔，一般为1秒钟
		protected double			splitInterval = 86400;			//分割存储时间间隔，一般为1天
		protected int				statisticDataNum = 1;			//统计数据条数
		protected int				splitDataNum = 1;				//分割存储数据条数
		/// <summary>
		/// The last raw data number that belongs in the current raw file, e.g. origin 0 and
		/// splitDataNum 864000 give 863999; AppendFileData splits once endNo reaches it.
		/// </summary>
		protected long				splitDataNo = -1;				//下一个分割存储的数据No
		/// <summary>
		/// Used by AppendStatisticData as the next raw data number to fold into the statistics, and
		/// advanced to the raw NextNo after each call.
		/// </summary>
		protected long				statisticDataNo = -1;			//已统计到的统计数据条数
		/// <summary>
		/// These five lists run in parallel, one entry per raw tag, and keep a partial window
		/// across AppendStatisticData calls until a window closes.
		/// </summary>
		protected List<double>		sumList = new List<double>();	//当前各通道已统计数值的累加
		protected List<int>			sumNumList = new List<int>();	//当前各通道已统计的数值条数
		protected List<double>		minList = new List<double>();	//当前各通道已统计的最小值
		protected List<double>		maxList = new List<double>();	//当前各通道已统计的最大值
		protected List<ushort>		statusList = new List<ushort>();//当前各通道的状态量
		protected string			rawDataFilePath = "";
		protected DisplaySetting	rawDataDispSetting;


		/// <summary>
		/// The raw file provider stays null until CreateFileDataProvider or OnRecovered creates it,
		/// and AppendFileData skips raw writing while it is null.
		/// </summary>
		public DriftAnalysisTest(DataEngine engine, string dataFolder, DeviceSetting[] devices = null, bool trialMode = false) : base(engine, dataFolder, devices, trialMode)
		{
			fileRawDataProvider = null;
			isMathChValid = true;				//总是有效，暂不支持通道运算
		}

		public override void GetData(ref long startNo, ref long endNo, out IDataProvider data)
		{
			// In a recovered test the statistic cache restarts numbering, so numbers shown to
			// clients are offset by the count of already recovered scans.
			if (isRecoverTest)
			{
                IDataProvider memData = null;
                GetDataBase(ref startNo, ref endNo, out memData);

				if (memData != null)
                {
                    if (!IsRecovering())
                    {
                        // Example: recoveredDataNo 500 and a cache holding 0..49 give a copy
                        // numbered 500..549, and a request startNo of 10 comes back as 510.
                        long recoveredDataNo = GetRecoveredDataNo();
                        data = new MemDataProvider(memData.Tags, memData.OriginNo + recoveredDataNo, memData.OriginTime, memData.Interval, 100, true, false);

                        for (long i = memData.OriginNo; i < memData.NextNo; i++)
                        {
                            byte[] scan = memData.GetScanData(i);
                            data.AppendData(i + recoveredDataNo, scan);
                        }

                        startNo = startNo + recoveredDataNo;
                        endNo = endNo + recoveredDataNo;
                    }
                    else
                    {
                        // While recovery is still running, no data is returned and both numbers
                        // are set to -1.
                        data = null;
                        startNo = -1;
                        endNo = -1;
                    }
				}
				else
				{
					// With nothing in the statistic cache, this falls back to the statistic file
					// provider and returns at most its last 101 scans, e.g. NextNo 250 gives
					// 149..249.
					using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
					{
						if (fileDataProvider != null)
						{
							if (fileDataProvider.DataNum > 0)
							{
								endNo = fileDataProvider.NextNo - 1;
								startNo = endNo - 100;
								if (startNo < fileDataProvider.OriginNo)
									startNo = fileDataProvider.OriginNo;
								data = null;
								fileDataProvider.GetData(startNo, endNo, ref data);
							}
							else
							{
								// An empty file yields endNo one below startNo, which marks an
								// empty range, and an empty memory provider with the file's
								// layout.
								endNo = fileDataProvider.OriginNo - 1;
								startNo = fileDataProvider.OriginNo;
								data = new MemDataProvider(fileDataProvider.Tags, fileDataProvider.OriginNo, fileDataProvider.OriginTime, fileDataProvider.Interval, 10000, true, false);
							}
						}
						else
						{
							data = null;
						}
					}
				}
			}
			else
			{
				GetDataBase(ref startNo, ref endNo, out data);
			}
		}

		protected override void CheckMathConfigValid()
		{
			isMathChValid = true;
		}

		protected override void OnRecovered(IDataProvider data)
		{
			// The base recovery runs first, so Setting and the data folders are available for the
			// raw file steps below.
			base.OnRecovered(data);

			// Leftover raw files from the earlier run are moved out of the temp folder before a
			// new raw file is created there.
			RecoverRawDataFile();

			fileRawDataProvider = CreateRawFileDataProvider(data);					//创建并设置raw data文件
			// The first split point is splitDataNum scans after the raw origin, e.g. origin 0 with
			// 86400 scans per file gives 86399.
			splitDataNo = data.OriginNo + splitDataNum - 1;
			StartRecordRawDataFile();												//开始存储raw data

			statisticDataNo = data.OriginNo;										//创建统计结果文件
			// One zeroed accumulator entry per raw tag, then ResetStatitic replaces them with the
			// min and max sentinels.
			for (int i = 0; i < data.TagNum; i++)
			{
				sumList.Add(0);
				sumNumList.Add(0);
				minList.Add(0);
				maxList.Add(0);
				statusList.Add(0);
			}
			ResetStatitic();

			DateTime time = data.OriginTime;										//动态创建统计内存数据缓存
			statisticTags = new List<TagInfo>();
			data.Tags.ForEach(t => { statisticTags.AddRange(MakeStatisticTags(t)); });
			// Indexes are renumbered across the flattened list, so each raw tag i owns statistic
			// indexes 3i (avg), 3i+1 (min) and 3i+2 (max).
			for (int i = 0; i < statisticTags.Count; i++)
			{
				statisticTags[i].index = (short)i;
			}

			using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				// The statistic cache is numbered from 0 at the raw origin time, independent of
				// the raw OriginNo.
				fullDataProvider = CreateStatisticMemDataProvider(statisticTags, 0, time);
			}
		}

		public override void OnStart(long startCheckNo = -1)
		{
			// The data folder is created only for a fresh start; a negative startCheckNo is the
			// default.
			if(startCheckNo < 0)
				CreateDataFolder();
		}

		public override ErrorCode Open(Session session, ConfigdataEntities context, long testID, out TestSetting testSetting)
		{
			ErrorCode result = base.Open(session, context, testID, out testSetting);

			if (testSetting != null)
			{
				DriftAnalysisTestSetting trsTestSetting = new DriftAnalysisTestSetting(testSetting);
				statisticInterval = trsTestSetting.StatisticInterval;
				splitInterval = trsTestSetting.RawFileSplitInterval;
				// Window and file sizes are counted in scans, e.g. a 1 s statistic interval at a
				// 0.1 s scan interval gives 10, and 86400 s gives 864000; the casts truncate
				// fractions.
				statisticDataNum = (int)(statisticInterval / testSetting.Interval);
				splitDataNum = (int)(splitInterval / testSetting.Interval);
			}

			using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				// The saved display setting is loaded, or rebuilt from the test setting, only when
				// the first session opens the test.
				if (result == ErrorCode.None && Setting != null && sessions.Count == 1)
				{
					//加载已保存的显示设置
					if (!LoadDisplaySetting())			//失败时
						ConstructDisplaySetting();		//根据测试设置创建显示设置						
				}
			}

			return result;
		}

		public override ErrorCode Close(Guid sessionID)
		{
			ErrorCode result = base.Close(sessionID);

			using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				// The display setting is saved only when the last session closes.
				if(sessions.Count == 0)	//不考虑返回值，因为存储有bug时，应让关闭流程走完
					SaveDisplaySetting();
			}

			return result;
		}

		public override ErrorCode UpdateSetting(Session session, ConfigdataEntities context, TestSetting ts)
		{
			// Channel change is checked before base.UpdateSetting, comparing the current Setting
			// with ts, and only for a test that is already created.
			bool channelChanged = TestRunnerStatusHelper.IsTestCreated(Setting.Status) && IsTestSettingChannelChanged(Setting, ts);
			ErrorCode result = base.UpdateSetting(session, context, ts);
			if (result == ErrorCode.None && channelChanged)
			{
				ConstructDisplaySetting();
				SaveDisplaySetting();
			}
			return result;
		}

		protected override bool StopRecord(bool needFormalize)
		{
			bool result = base.StopRecord(needFormalize);
			// The raw file is closed after the base stop, and failures here do not change the
			// returned result.
			StopRecordRawDataFile();				//不考虑返回值，因为存储有bug时，应让停止操作先不管，继续执行

			SaveDisplaySetting();					//不考虑返回值，因为存储有bug时，应让停止操作先不管，继续执行
			return result;
		}

		protected override void AppendFileData(long startNo, long endNo, byte[] buffer)			//由子类实现
		{
			if (fileRawDataProvider != null)
			{
				// The incoming block reaches the split point, so it is cut there: scans up to
				// splitDataNo go to the current file, and the rest go to a new file.
				if (splitDataNo <= endNo)//需要分割
				{
					int scanSize = fileRawDataProvider.GetScanSize();
					// Example: startNo 95, endNo 104, splitDataNo 99 gives 5 scans (95..99) for
					// the old file and 5 (100..104) for the new one.
					int buffer1Len = (int)(splitDataNo - startNo + 1);
					int buffer2Len = (int)(endNo - splitDataNo);
					byte[] buffer1 = new byte[scanSize * buffer1Len];
					Array.Copy(buffer, 0, buffer1, 0, buffer1.Length);
					fileRawDataProvider.AppendData(startNo, buffer1);
					// Statistics are folded in before the split, because SplitRecordRawDataFile
					// replaces fileRawDataProvider and AppendStatisticData reads from it.
					AppendStatisticData();
					SplitRecordRawDataFile();
					if (buffer2Len > 0)
					{
						byte[] buffer2 = new byte[scanSize * buffer2Len];
						Array.Copy(buffer, scanSize * buffer1Len, buffer2, 0, buffer2.Length);
						// The new file's OriginNo equals the old NextNo, so the remaining scans
						// continue the numbering, e.g. from 100.
						fileRawDataProvider.AppendData(fileRawDataProvider.OriginNo, buffer2);
					}
				}
				else
				{
					fileRawDataProvider.AppendData(startNo, buffer);
				}
			}
			AppendStatisticData();
			if (IsAlarmSetted)
			{
				// Alarm status is updated against the statistic file provider over the raw number
				// range of this block.
				UpdateAlarmStatus(fileDataProvider, startNo, endNo);
			}
		}

		protected override bool WriteDataFile()
		{
			// When a raw provider exists, its WriteData result replaces the base result; if that
			// write throws, the exception is logged and the base result is kept.
			bool result = base.WriteDataFile();
			if (fileRawDataProvider != null)
			{
				string folder = System.IO.Path.GetDirectoryName(FileFullPath);
				try
				{
					result = (fileRawDataProvider as FileDataProvider).WriteData();
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Error occured when trying to write raw data to file: " + ex.ToString());
				}
			}
			return result;
		}

		protected override IDataProvider CreateFileDataProvider(IDataProvider data)
		{
			// Sets up the raw file, accumulators and statistic cache in the same steps OnRecovered
			// uses, then returns the statistic file provider as the base class's file provider.
			fileRawDataProvider = CreateRawFileDataProvider(data);					//创建并设置raw data文件
			splitDataNo = data.OriginNo + splitDataNum - 1;
			StartRecordRawDataFile();												//开始存储raw data

			statisticDataNo = data.OriginNo;										//创建统计结果文件
			for (int i = 0; i < data.TagNum; i++)
			{
				sumList.Add(0);
				sumNumList.Add(0);
				minList.Add(0);
				maxList.Add(0);
				statusList.Add(0);
			}
			ResetStatitic();

			DateTime time = data.OriginTime;										//动态创建统计内存数据缓存
			statisticTags = new List<TagInfo>();
			data.Tags.ForEach(t => { statisticTags.AddRange(MakeStatisticTags(t)); });
			for (int i = 0; i < statisticTags.Count; i++)
			{
				statisticTags[i].index = (short)i;
			}

			using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				fullDataProvider = CreateStatisticMemDataProvider(statisticTags, 0, time);
			}

			// The statistic file shares its tags, start number 0 and start time with the statistic
			// cache, so both receive the same scans at matching numbers.
			return CreateStatisticFileDataProvider(statisticTags, 0, time);
		}



		protected override void ConstructDisplaySetting()
		{
			// All groups are disabled first, and only the three statistic groups below are turned
			// back on.
			for (int i = 0; i < displaySetting.groups.Length; i++)//只设置Group[0]，其它不使用
			{
				displaySetting.groups[i].use = false;
			}

			displaySetting.ResetMarks();
			displaySetting.labelMode = LabelMode.ShowLogicalNo;//显示逻辑通道号
			displaySetting.showAlarm = Setting.IsAlarmSetted();

			for (int i = 0; i < 3; i++)//前3个组为统计值
			{
				GroupSetting group = displaySetting.groups[i];
				//显示设置
				group.use = true;
				// Group 0 is the average, group 1 the minimum, group 2 the maximum, in the same
				// order as MakeStatisticTags.
				if (i == 0)
					group.groupName = "平均值";
				else if (i == 1)
					group.groupName = "最小值";
				else
					group.groupName = "最大值";
				group.zoneMode = (byte)DisplayMode.Overlay;
				group.dataPerLine = 1;
				group.cursorA = -1;
				group.cursorB = -1;
				group.viewStartDataNo = 0;

				for (int j = 0; j < Setting.Groups[0].Channels.Count; j++)
				{
					DeviceChannelSetting devChSetting = null;
					// A channel comes from an element when Channel is set, and otherwise from its
					// terminal's channel.
					if (Setting.Groups[0].Channels[j].Channel != null)
					{
						devChSetting = Setting.Groups[0].Channels[j].Channel;		//元件
					}
					else
					{
						devChSetting = Setting.Groups[0].Channels[j].Terminal.Channel;		//端子
					}

					WaveSetting wave = group.waves[j];
					// Logical numbers 100+j, 200+j and 300+j for avg, min and max use the same
					// offsets of 100, 200 and 300 that MakeStatisticTags adds to channel numbers.
					wave.logicalChNo = j + (i + 1) * 100;
					wave.use = true;
					wave.scaleMin = devChSetting.Channel.min;
					wave.scaleMax = devChSetting.Channel.max;
					wave.zoneMin = 0;
					wave.zoneMax = 100;
					wave.format = DigitFormat.DotOne;
					wave.meterType = MeterType.Indicator;
					wave.color = GroupSetting.GetColor(j);

					wave.yAxis.no = (short)j;
					wave.yAxis.type = AxisType.Normal;
					wave.yAxis.titleMode = TitleMode.Custom;
					wave.yAxis.title = "";

					wave.yAxis.tripUse[0] = true;
					wave.yAxis.tripValue[0] = devChSetting.Channel.max;
					wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);

					wave.yAxis.tripUse[1] = true;
					wave.yAxis.tripValue[1] = devChSetting.Channel.min;
					wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);

					wave.yAxis.tripUse[2] = false;
					wave.yAxis.tripValue[2] = devChSetting.Channel.max;
					wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);

					wave.yAxis.tripUse[3] = false;
					wave.yAxis.tripValue[3] = devChSetting.Channel.min;
					wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);

					wave.yAxis.frontChNo = -1;
					wave.yAxis.gridUse = false;
					wave.yAxis.gridValue = 1;
				}

				// Wave slots beyond the configured channel count are cleared, so no leftover waves
				// from an earlier layout stay visible.
				for (int k = Setting.Groups[0].Channels.Count; k < DataHelper.NUM_WavePerGroup; k++)
				{
					WaveSetting wave = group.waves[k];
					wave.logicalChNo = -1;
					wave.use = false;
				}
			}

			bool autoX = false;	//X轴自动缩放
			int intValue = 0;
			// Auto X scaling is on only when the app setting parses to exactly 1; a missing or
			// non-numeric value leaves it off.
			if (Int32.TryParse(ConfigurationManager.AppSettings["RealtimeTrendAutoScaleX"], out intValue))
			{
				autoX = intValue == 1;
			}

			displaySetting.autoX = autoX;
			if (autoX == true)
			{
				for (int i = 0; i < displaySetting.groups.Length; i++)
				{
					// A negative dataPerLine is written when auto X is on, replacing the per-group
					// value of 1 set above.
					displaySetting.groups[i].dataPerLine = -100;
				}
			}

			if (ConfigurationManager.AppSettings["RealtimeTrendShareY"] == "1")		//1:共享Y轴
			{
				for (int j = 0; j < 3; j++)
				{
					// The loop leaves firstUsedCh at the first channel index, which is 0 whenever
					// the group has channels.
					int firstUsedCh = -1;
					for (int i = 0; i < Setting.Groups[0].Channels.Count; i++)
					{
						DeviceChannelSetting devChSetting = null;
						if (Setting.Groups[0].Channels[i].Channel != null)
						{
							devChSetting = Setting.Groups[0].Channels[i].Channel;		//元件
						}
						else
						{
							devChSetting = Setting.Groups[0].Channels[i].Terminal.Channel;		//端子
						}
						if (firstUsedCh < 0)
						{
							firstUsedCh = i;
						}
					}

					GroupSetting group = displaySetting.groups[j];
					for (int i = 0; i < group.waves.Length; i++)
					{
						if (group.waves[i].use)
						{
							// In shared-Y mode every used wave points at one axis with a fixed 0
							// to 40 scale, and autoY is enabled.
							group.waves[i].yAxis.no = (short)firstUsedCh;
							group.waves[i].scaleMin = 0;
							group.waves[i].scaleMax = 40;
						}
					}
					displaySetting.autoY = true;
					group.waves[firstUsedCh].yAxis.title = " ";
				}
			}
		}

		protected MelviRix.Data.Core.DisplaySetting ConstructRawDataDisplaySetting()
		{
			// Builds the display layout stored with each raw file: one group whose waves use
			// logical numbers 0..n-1, matching the raw tags.
			MelviRix.Data.Core.DisplaySetting result = new MelviRix.Data.Core.DisplaySetting(50, MelviRix.Data.Core.DataHelper.NUM_WavePerGroup);

			for (int i = 0; i < result.groups.Length; i++)
			{
				result.groups[i].use = false;
			}

			result.labelMode = LabelMode.ShowLogicalNo;//显示逻辑通道号
			result.showAlarm = Setting.IsAlarmSetted();

			GroupSetting group = result.groups[0];//单组	

			//显示设置
			group.use = true;
			group.groupName = Setting.Groups[0].Name;
			group.zoneMode = (byte)DisplayMode.Overlay;
			// Uses dataPerLine -1000 for raw data, instead of the 1 used by the statistic groups.
			group.dataPerLine = -1000;
			group.cursorA = -1;
			group.cursorB = -1;
			group.viewStartDataNo = 0;

			for (int j = 0; j < Setting.Groups[0].Channels.Count; j++)
			{
				DeviceChannelSetting devChSetting = null;
				if (Setting.Groups[0].Channels[j].Channel != null)
				{
					devChSetting = Setting.Groups[0].Channels[j].Channel;		//元件
				}
				else
				{
					devChSetting = Setting.Groups[0].Channels[j].Terminal.Channel;		//端子
				}

				WaveSetting wave = group.waves[j];
				wave.logicalChNo = j;
				wave.use = true;
				wave.scaleMin = devChSetting.Channel.min;
				wave.scaleMax = devChSetting.Channel.max;
				wave.zoneMin = 0;
				wave.zoneMax = 100;
				wave.format = DigitFormat.DotOne;
				wave.meterType = MeterType.Indicator;
				wave.color = GroupSetting.GetColor(j);

				wave.yAxis.no = (short)j;
				wave.yAxis.type = AxisType.Normal;
				wave.yAxis.titleMode = TitleMode.Custom;
				wave.yAxis.title = "";

				wave.yAxis.tripUse[0] = true;
				wave.yAxis.tripValue[0] = devChSetting.Channel.max;
				wave.yAxis.tripColor[0] = GroupSetting.GetColor(0);

				wave.yAxis.tripUse[1] = true;
				wave.yAxis.tripValue[1] = devChSetting.Channel.min;
				wave.yAxis.tripColor[1] = GroupSetting.GetColor(1);

				wave.yAxis.tripUse[2] = false;
				wave.yAxis.tripValue[2] = devChSetting.Channel.max;
				wave.yAxis.tripColor[2] = GroupSetting.GetColor(2);

				wave.yAxis.tripUse[3] = false;
				wave.yAxis.tripValue[3] = devChSetting.Channel.min;
				wave.yAxis.tripColor[3] = GroupSetting.GetColor(3);

				wave.yAxis.frontChNo = -1;
				wave.yAxis.gridUse = false;
				wave.yAxis.gridValue = 1;
			}

			for (int j = Setting.Groups[0].Channels.Count; j < MelviRix.Data.Core.DataHelper.NUM_WavePerGroup; j++)
			{
				WaveSetting wave = group.waves[j];
				wave.logicalChNo = -1;
				wave.use = false;
			}

			return result;
		}

		protected IDataProvider CreateRawFileDataProvider(IDataProvider data)
		{
			long originNo = data.OriginNo;
			DateTime originTime = data.OriginTime;
			List<TagInfo> tags = data.Tags;
			// The raw provider uses the test scan interval; each new raw file gets fresh StartGuid
			// and FileGuid values.
			int maxDataNum = DataProviderHelper.CalcMaxDataNum(data.Interval, 60);

			rawDataDispSetting = ConstructRawDataDisplaySetting();
			return new FileDataProvider(tags, originNo, originTime, data.Interval, maxDataNum, true, false, true, rawDataDispSetting) { StartGuid = Guid.NewGuid(), FileGuid = Guid.NewGuid() };
		}

		protected IDataProvider CreateStatisticMemDataProvider(List<TagInfo> tags, long startNo, DateTime startTime)
		{
			// The statistic providers use statisticInterval as their scan interval, so one
			// statistic scan stands for one full window.
			int maxDataNum = DataProviderHelper.CalcMaxDataNum(statisticInterval, 60);
			return new MemDataProvider(tags, startNo, startTime, statisticInterval, maxDataNum, true, false);
		}

		protected IDataProvider CreateStatisticFileDataProvider(List<TagInfo> tags, long startNo, DateTime startTime)
		{
			int maxDataNum = DataProviderHelper.CalcMaxDataNum(statisticInterval, 60);
			return new FileDataProvider(tags, startNo, startTime, statisticInterval, maxDataNum, true, false, true, displaySetting) { StartGuid = Guid.NewGuid(), FileGuid = Guid.NewGuid() };
		}

		protected bool SplitRecordRawDataFile()
		{
			// The new file's origin number and time are taken before StopRecordRawDataFile, which
			// sets fileRawDataProvider to null.
			long originNo = fileRawDataProvider.NextNo;
			DateTime originTime;
			fileRawDataProvider.GetTime(fileRawDataProvider.NextNo - 1, out originTime);
			// The new origin time is one interval after the last recorded scan, e.g. a last scan
			// at 23:59:59.9 with 0.1 s gives 00:00:00.0.
			originTime = originTime.AddSeconds(fileRawDataProvider.Interval);
			List<TagInfo> tags = fileRawDataProvider.Tags;
			double interval = fileRawDataProvider.Interval;

			StopRecordRawDataFile();
			int maxDataNum = DataProviderHelper.CalcMaxDataNum(interval, 60);
			fileRawDataProvider = new FileDataProvider(tags, originNo, originTime, interval, maxDataNum, true, false, true, rawDataDispSetting) { StartGuid = Guid.NewGuid(), FileGuid = Guid.NewGuid() };
			bool result = StartRecordRawDataFile();
			// The next split point is splitDataNum scans further on, e.g. originNo 864000 gives
			// 1727999.
			splitDataNo = originNo + splitDataNum - 1;
			return result;
		}

		protected bool StartRecordRawDataFile()
		{
			// The raw file name is the test node ID plus the origin time to the second, so two
			// files of one test with the same origin second share a path, and the earlier one is
			// deleted.
			string folder = System.IO.Path.GetDirectoryName(FileFullPath);
			// timestamp for raw data file:

			rawDataFilePath = Path.Combine(folder, string.Format("{0}-{1}.ptf", ((Node)Setting).ID, fileRawDataProvider.OriginTime.ToString("yyyy-MM-dd-HH-mm-ss")));
			DeleteFile(rawDataFilePath);

			bool result = true;

			// Open File for recording.
			try
			{
				// An empty file is created first, and OpenWriter then opens it for appending
				// scans.
				File.Create(rawDataFilePath).Close();
			}
			catch (Exception ex)
			{
				result = false;
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
					string.Format("Failed to create file[{0}] in DriftAnalysisTest.StartWriteRawDataFile(). Exception:{1}", rawDataFilePath, ex.Message));
			}

			// Open File for writing, and start writing.
			if (result)
			{
				FileDataProvider fileProvider = fileRawDataProvider as FileDataProvider;
				result = fileProvider.OpenWriter(rawDataFilePath);

				if (result)
				{
					// The header is written under a named mutex keyed by the file name, the same
					// key StopRecordRawDataFile uses for its final writes.
					FileMutexExecutor.MutexExec(Path.GetFileName(rawDataFilePath), () =>
					{
						result = fileProvider.WriteInfo();
					});

					if (!result)
					{
						LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
							string.Format("Failed to WriteInfo[{0}] in DriftAnalysisTest.StartWriteRawDataFile().", rawDataFilePath));
					}
				}
				else
				{
					LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
						string.Format("Failed to OpenWriter[{0}] in DriftAnalysisTest.StartWriteRawDataFile().", rawDataFilePath));
				}
			}
			// Returns false if creating the file, opening the writer or writing the header fails,
			// and logs each failure.
			return result;
		}

		protected bool StopRecordRawDataFile()
		{
			bool result = false;

			if (fileRawDataProvider != null)
			{
				try
				{
					FileDataProvider provider = fileRawDataProvider as FileDataProvider;
					// Remaining data and marks are flushed under the file-name mutex before the
					// writer is closed and the mark file merged in.
					FileMutexExecutor.MutexExec(Path.GetFileName(rawDataFilePath), () =>
					{
						provider.WriteData();
						provider.WriteMark();
					});
					provider.CloseWriter();
					provider.MergeMarkFile();

					FileInfo oldFi = new FileInfo(rawDataFilePath);
					string newPath = DataFolder + Setting.MakeRelativeFilePath() + Path.GetFileName(rawDataFilePath);
					int retryCount = 0;
					// The move into the test's data folder is tried up to three times, 20 ms
					// apart, while the file is still in use.
					for (; retryCount < 3; retryCount++)
					{
						try
						{
							oldFi.MoveTo(newPath);
							LogWriter.Instance.WriteToLog(EventLogEntryType.Verbose, "Succeed to move data file to DataFolder in StopWriteRawDataFile.");
							break;
						}
						catch
						{
							LogWriter.Instance.WriteToLog(EventLogEntryType.Verbose, "Failed to move data file to DataFolder, the file was occupied, retry... in StopWriteRawDataFile");
							Thread.Sleep(20);
						}
					}

					if (retryCount == 3)
					{
						LogWriter.Instance.WriteToLog(EventLogEntryType.Verbose, "Failed to move data file to DataFolder in StopWriteRawDataFile");
					}

					// The provider is cleared and true returned even when all move attempts fail;
					// only an exception before this point leaves the provider set and returns
					// false.
					fileRawDataProvider = null;
					result = true;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to stop record. Path:{0}, Exception:{1} in StopWriteRawDataFile", FileFullPath, ex.Message));

				}
			}
			return result;
		}

		/// <summary>
		/// Returns three trend tags per raw tag, in the order avg, min, max, each a clone with a
		/// suffix and a channel number offset by 100, 200 or 300.
		/// </summary>
		protected static List<TagInfo> MakeStatisticTags(TagInfo tag)
		{
			List<TagInfo> result = new List<TagInfo>();
			TagInfo tAvg = (tag.Clone() as TagInfo);
			string strAvg = "_avg";
			tAvg.dataType = (short)DataType.Trend;
			tAvg.tagNo = tag.tagNo + strAvg;
			tAvg.tagComment = tag.tagComment + strAvg;
			tAvg.channelInfo.type = 260;
			tAvg.channelInfo.no = tag.channelInfo.no + 100;
			tAvg.channelInfo.tagNo = tag.channelInfo.tagNo + strAvg;
			tAvg.channelInfo.tagComment = tag.channelInfo.tagComment + strAvg;
			result.Add(tAvg);

			TagInfo tMin = (tag.Clone() as TagInfo);
			string strMin = "_min";
			tMin.dataType = (short)DataType.Trend;
			tMin.tagNo = tag.tagNo + strMin;
			tMin.tagComment = tag.tagComment + strMin;
			tMin.channelInfo.type = 260;
			tMin.channelInfo.no = tag.channelInfo.no + 200;
			tMin.channelInfo.tagNo = tag.channelInfo.tagNo + strMin;
			tMin.channelInfo.tagComment = tag.channelInfo.tagComment + strMin;
			result.Add(tMin);

			TagInfo tMax = (tag.Clone() as TagInfo);
			string strMax = "_max";
			tMax.dataType = (short)DataType.Trend;
			tMax.tagNo = tag.tagNo + strMax;
			tMax.tagComment = tag.tagComment + strMax;
			tMax.channelInfo.type = 260;
			tMax.channelInfo.no = tag.channelInfo.no + 300;
			tMax.channelInfo.tagNo = tag.channelInfo.tagNo + strMax;
			tMax.channelInfo.tagComment = tag.channelInfo.tagComment + strMax;
			result.Add(tMax);

			return result;
		}

		protected void AppendStatisticData()
		{
			List<byte[]> updateData = new List<byte[]>();

			// Every raw scan from statisticDataNo up to the raw NextNo is folded into the per-tag
			// accumulators.
			for (long n = statisticDataNo; n < fileRawDataProvider.NextNo; n++)
			{
				for (int i = 0; i < fileRawDataProvider.TagNum; i++)
				{
					double chValue = 0;
					ushort status = 0;
					fileRawDataProvider.GetData(i, n, ref chValue, ref status);

					// Only values whose high status byte is zero are counted; others still step
					// toward the window boundary but add nothing.
					if ((byte)(status >> 8) == 0)
					{
						sumList[i] += chValue;
						sumNumList[i]++;
						if (chValue > maxList[i])
							maxList[i] = chValue;
						if (chValue < minList[i])
							minList[i] = chValue;
						// Alarm bits in the low byte are ORed over the window, so any alarm seen
						// in the window stays set in the result.
						statusList[i] = (ushort)(statusList[i] | (status & 0x00ff));	//取报警状态，可能有多个报警状态
					}
				}

				// A window closes after raw number n when (n+1) is a multiple of statisticDataNum,
				// e.g. with 10 after n = 9, 19, 29; with 1, n = 0 is skipped and its value joins n
				// = 1's window.
				if (n > 0 && (n + 1) % statisticDataNum == 0)
				{
					// The scan buffer is sized from the statistic file provider, three 6-byte
					// entries per raw tag.
					byte[] scanData = new byte[fileDataProvider.GetScanSize()];
					UpdateStatisticDataBuffer(scanData);
					updateData.Add(scanData);
					ResetStatitic();
				}
			}

			// The finished statistic scans are appended to both the cache and the statistic file
			// under the writer lock, keeping their numbers in step.
			using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				updateData.ForEach(scan =>
				{
					fullDataProvider.AppendData(fullDataProvider.NextNo, scan);
					fileDataProvider.AppendData(fileDataProvider.NextNo, scan);
				});
			}

			statisticDataNo = fileRawDataProvider.NextNo;
		}

		protected void UpdateStatisticDataBuffer(byte[] scanData)
		{
			// tagIndex counts through the statistic tags in MakeStatisticTags order, three per raw
			// tag.
			int tagIndex = 0;
			for (int i = 0; i < fileRawDataProvider.TagNum; i++)
			{
				DataStatus dataStatus = DataStatus.Normal;

				//平均值
				double value = 0;
				// With no counted samples the average is written as 0 with a NoData status.
				if (sumNumList[i] > 0)
				{
					value = sumList[i] / sumNumList[i];
					dataStatus = DataStatus.Normal;
				}
				else
				{
					dataStatus = DataStatus.NoData;
				}
				UpdateDataBuffer(scanData, tagIndex++, value, MakeDataStatus(statusList[i], dataStatus));

				//最小值
				if (minList[i] == Double.MaxValue)	// -1（-1:无数据）
				{
					// A minimum still at the MaxValue sentinel means no sample was counted in the
					// window.
					dataStatus = DataStatus.NoData;
				}
				else if (minList[i] == Double.MinValue)	// -2（-2:负无穷）
				{
					// A minimum of Double.MinValue is marked negative infinity; the value written
					// is the float cast, which becomes negative infinity.
					dataStatus = DataStatus.NegInf;
				}
				else
				{
					dataStatus = DataStatus.Normal;
				}
				UpdateDataBuffer(scanData, tagIndex++, minList[i], MakeDataStatus(statusList[i], dataStatus));


				//最大值
				if (maxList[i] == Double.MinValue)	// -1（-1:无数据）
				{
					// A maximum still at the MinValue sentinel means no sample was counted, and
					// Double.MaxValue is marked positive infinity.
					dataStatus = DataStatus.NoData;
				}
				else if (maxList[i] == Double.MaxValue)	// -2（-2:正无穷）
				{
					dataStatus = DataStatus.PosInf;
				}
				else
				{
					dataStatus = DataStatus.Normal;
				}
				UpdateDataBuffer(scanData, tagIndex++, maxList[i], MakeDataStatus(statusList[i], dataStatus));

			}
		}

		protected ushort MakeDataStatus(ushort almSts, DataStatus status)
		{
			// The data status goes into the high byte and the alarm bits into the low byte, e.g.
			// status 1 with alarms 0x05 gives 0x0105.
			return (ushort)(((int)status << 8) | (almSts & 0x00ff));
		}

		// 从测试源更新Buffer
		protected void UpdateDataBuffer(byte[] scanData, int tagIndex, double chValue, UInt16 status)
		{
			// Each statistic tag takes 6 bytes at offset tagIndex*6: the 2-byte status, then the
			// value as a 4-byte float, both in the machine's byte order.
			const int TAG_LEN = 6;
			byte[] buffer = new byte[TAG_LEN];		//状态2字节 + 点值4字节

			Array.Copy(BitConverter.GetBytes(status), buffer, 2);	//copy状态
			Array.Copy(BitConverter.GetBytes((float)chValue), 0, buffer, 2, 4);	//copy数值

			Array.Copy(buffer, 0, scanData, tagIndex * TAG_LEN, TAG_LEN);
		}

		protected void ResetStatitic()
		{
			for (int i = 0; i < sumList.Count; i++)
			{
				sumList[i] = 0;
				sumNumList[i] = 0;
				// The sentinels let the first counted sample replace min and max, and let
				// UpdateStatisticDataBuffer recognise an empty window.
				minList[i] = Double.MaxValue;
				maxList[i] = Double.MinValue;
				statusList[i] = 0;
			}
		}

		protected static bool DeleteFile(string path)
		{
			// Returns false only if the check or delete throws; a missing file counts as success.
			bool result = true;

			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch (Exception ex)
			{
				result = false;
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
					string.Format("Failed to delete exist file[{0}] in DriftAnalysisTest.DeleteFile(). Exception:{1}", path, ex.Message));
			}

			return result;
		}

        private void GetDataBase(ref long startNo, ref long endNo, out IDataProvider data)
        {
            using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                // The statistic cache answers when math channels are valid; otherwise the engine
                // provides data for this test ID, at most 100 at a time.
                if (isMathChValid)
                {
                    data = null;
                    if (fullDataProvider != null)
                    {
                        if (fullDataProvider.DataNum > 0)
                        {
                            // An endNo of -1 asks for everything up to the newest cached scan.
                            if (endNo == -1)
                                endNo = fullDataProvider.NextNo - 1;
                            // When endNo is below startNo, data stays null and both numbers keep
                            // their values.
                            if (endNo >= startNo)
                            {
                                fullDataProvider.GetData(startNo, endNo, ref data);
                                if (data != null)
                                {
                                    // The numbers are narrowed to what the cache actually
                                    // returned.
                                    startNo = data.OriginNo;
                                    endNo = data.NextNo - 1;
                                }
                            }
                        }
                    }
                }
                else
                {
                    data = engine.GetDataProvider(ID, ref startNo, ref endNo, 100);
                }
            }
        }

		protected void RecoverRawDataFile()
		{
			string tempFolder = System.IO.Path.GetDirectoryName(FileFullPath);
			string targetFolder = DataFolder + Setting.MakeRelativeFilePath();

			try
			{
				// Raw files left in the temp folder by the node-ID name pattern are moved to the
				// data folder; a failed move is logged inside NormalizeFile and the loop goes on.
				string[] files = Directory.GetFiles(tempFolder, string.Format("{0}-*.ptf", ((Node)Setting).ID));
				foreach (string f in files)
				{
					string dstPath = targetFolder + Path.GetFileName(f);
					NormalizeFile(f, dstPath);
					LogWriter.Instance.WriteToLog(EventLogEntryType.Verbose, string.Format("Recover raw data file:{0} in DriftAnalysisTest.RecoverRawDataFile()", f));
				}
			}
			catch (Exception ex)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened in DriftAnalysisTest.RecoverRawDataFile(). Ex:{0}", ex));
			}
		}

		protected static bool NormalizeFile(string srcPath, string dstPath)
		{
			bool result = false;
			try
			{
				// An existing file at the destination is replaced.
				if (File.Exists(dstPath))
				{
					File.Delete(dstPath);
				}
				File.Move(srcPath, dstPath);

				// A mark sidecar left beside the source path is deleted, not moved.
				string markFilePath = srcPath + ".mrk";
				if (File.Exists(markFilePath))
				{
					File.Delete(markFilePath);
				}

				result = true;
				LogWriter.Instance.WriteToLog(EventLogEntryType.Verbose,
					string.Format("Succeed to normalize data file from:{0} to:{1} in DriftAnalysisTest.NormalizeFile", srcPath, dstPath));
			}
			catch (Exception ex)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Verbose,
					string.Format("Failed to normalize data file from:{0} to:{1} in DriftAnalysisTest.NormalizeFile. Exception:{2}", srcPath, dstPath, ex));
			}

			// Returns true only when the move succeeded; failures are logged at Verbose level.
			return result;
		}
	}
}
