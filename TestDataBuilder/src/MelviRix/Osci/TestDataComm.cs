/*
 * A simulated oscilloscope behind IOsciDeviceComm that produces channel data from the shared
 * TestDataBuilderDataModel. Most device commands do nothing and report success. Channels and the
 * per-channel rawDatas buffers are built from Setting.Tags, either in ReceiveSetting or lazily in
 * IsRunning. StartAcq resets the sample counter and latch time. Each GetLatchCount then generates
 * one buffer per channel, sized by the time elapsed since the previous latch. GetRawData returns
 * the buffer that the last GetLatchCount produced for the requested channel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using MelviRix.Log;
using MelviRix.Power.Base;

namespace MelviRix.Osci
{
	public class TestDataComm : IOsciDeviceComm
    {
        public OsciDevice Device { get; set; }
		/// <summary>
		/// The same singleton the dialog configures, so channel count and data depend on the last
		/// dialog choice.
		/// </summary>
		private TestDataBuilder.TestDataBuilderDataModel Setting = TestDataBuilder.TestDataBuilderDataModel.Instance;
		private int dataNum = 10000;
        private int dataTime = 100;
		private bool _isAcq = false;
		private bool _isRec = false;
        /// <summary>
        /// One buffer per channel, indexed by ChNo - 1, and replaced on every GetLatchCount.
        /// </summary>
        private byte[][] rawDatas;
		public TestDataComm()
		{
			Device = new TestDataBuilder.TestDevice();
			Device.SampleRate = 100000;
			Device.RecordTime = CommonDevParams.RecordTime850;
			Device.PreTrigger = 10;
			Device.LogicType =MultiLogicType.Invalid;
			// Channels stay empty until ReceiveSetting or IsRunning fills them from the tags.
			Device.Channels = new List<OsciChannel>();
		}
		public bool Open(string host)
		{
			return true;
		}
		
		public void Close()
		{
		}
		public DateTime GetDeviceTime()
		{
			DateTime ret = DateTime.Now;
			return ret;
		}

		public bool SaveData()
		{
			return true;
		}

		public bool SetRecordToHD()
		{
			return true;
		}
		public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
		{
			bool result = true;
			return result;
		}
		public bool ReceiveSetting()
		{
			bool result = true;
			return result;
		}
		public bool ReceiveSetting(string[] allowedModel)
		{
			bool result = true;

			Device.Channels = new List<OsciChannel>();
			// Reallocated here, discarding earlier buffers. Its length equals the tag count,
			// matching Device.Channels.
			rawDatas=new byte[Setting.Tags.Count][];
			for (int i = 0; i < Setting.Tags.Count; i++) 
			{
				OsciChannel ch = new OsciChannel();
				ch.ChNo = i + 1;
				ch.ChLabel = "CH" + (i + 1).ToString();
				ch.Scale = Setting.Tags[i].Scale;
				ch.Offset = Setting.Tags[i].DC;
				// Range is scaled by 1200 before mapping. For example, Range 0.5 gives 600, which
				// maps to the first RangeType value greater than 600.
				ch.Range = GetRangeType(Setting.Tags[i].Range*1200);
				ch.ConType = 2;
				Device.Channels.Add(ch);
			}
			return result;
		}
		public bool SendInitSetting()
		{
			return true;
		}
		public bool SendSetting()
		{
			return true;
		}
		public bool TestCommand(string cmd, out string buf)
		{
			buf = "";
			return true;
		}

		public bool TestSendCommand(string cmd)
		{
			return true;
		}

		public bool GetDevStatus(out bool isAcq, out bool isRec)
		{
			isAcq = _isAcq;
			isRec = _isRec;
			return true;
		}

		public bool StartAcq()
		{
			bool result = true;
            // Resets the sample counter and latch reference, so the first GetLatchCount measures
            // from acquisition start.
            Setting.InitNextNo();
            latestLatchTime = DateTime.Now;
			_isAcq = true;
			return result;
		}

		public bool StopAcq()
		{
			_isAcq = false;
			return true;
		}

		public bool StartRec()
		{
			_isRec = true;
			return true;
		}

		public bool StopRec()
		{
			_isRec = false;
			return true;
		}

		public bool TurnLcdOn(string host)
		{
			return true;
		}

		public bool TurnLcdOff(string host)
		{
			return true;
		}

		public bool GetAcqStartTime(out DateTime startTime)
		{
			startTime = DateTime.Now;
			return true;
		}

		public bool ExecLatch()
		{
			bool result = true;
            
			return result;
		}

        DateTime latestLatchTime = DateTime.Now;
		public bool GetLatchCount(out long count)
		{
            // Samples = elapsed ms × SampleRate / 1000. For example, 250 ms at 100000 Hz gives
            // 25000 samples. A negative elapsed time, such as after a clock change, yields 100
            // samples.
            dataTime = (int)(DateTime.Now.Subtract(latestLatchTime)).TotalMilliseconds;
            dataNum = dataTime * Setting.SampleRate / 1000;
            if (dataNum < 0) dataNum = 100;

            // The reported latch count adds the new sample count to Setting.NextNo.
            count = Setting.NextNo + dataNum;
            latestLatchTime = DateTime.Now;

            // One task per channel generates buffers concurrently, and WaitAll blocks until all
            // are ready. Results are stored by channel index, which relies on rawDatas being at
            // least as long as Channels.
            var tasks = new Task<byte[]>[Device.Channels.Count];
            for (int i = 0; i < Device.Channels.Count; i++)
            {
                int chIndex = i;
                tasks[i] = Task.Factory.StartNew(() => createData(chIndex, dataNum));
            }
            Task.WaitAll(tasks);
            for (int i = 0; i < tasks.Length; i++)
            {
                rawDatas[i] = tasks[i].Result;
            }
            return true;
		}
        /// <summary>
        /// Delegates to Setting.GetRawData with the tag's scale and channel index; it can run on
        /// several threads at once.
        /// </summary>
        private byte[] createData(int i, int dataNum) 
        {
            return Setting.GetRawData(Setting.Tags[i].Scale, i, dataNum);
        }
		public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
		{
			bool result = true;
            // chNo is 1-based. dataCount comes from the latch difference, not from the buffer
            // length.
            int count = (int)(latchCount - lastLatchCount);
            int ch = chNo-1;
            data = rawDatas[ch];
            dataCount = count;
            return result;
		}
		


		public bool SetupMode()
		{
			return true;
		}

		public bool SetRange(List<OsciChannel> newRanges)
		{
			bool result = true;
			return result;
		}
		public int GetStatusCondition()
		{
			return 0;
		}

		public bool GetConditionBit(int condition, int i)
		{
			return false;
		}



		/// <summary>
		/// Enum.GetValues returns members sorted by value, so this picks the smallest member
		/// strictly greater than v. A v equal to a member's value moves on to the next one. If no
		/// member is larger, it returns Invalid.
		/// </summary>
		public static RangeType GetRangeType(double v)
		{
			var rangeTypes = Enum.GetValues(typeof(RangeType));
			foreach (RangeType rt in rangeTypes)
			{
				if (v<(int)rt)
				{
					return rt;
				}
			}
			return RangeType.Invalid;
		}

		
		public bool IsRunning()
		{
            // Channels are built only when missing or empty. Unlike ReceiveSetting, this path
            // leaves ConType unset.
            if ((Device.Channels == null) || (Device.Channels.Count == 0)) 
            {
                Device.Channels = new List<OsciChannel>();
                rawDatas = new byte[Setting.Tags.Count][];
                for (int i = 0; i < Setting.Tags.Count; i++) 
                {
                    OsciChannel ch = new OsciChannel();
                    ch.ChNo = i + 1;
                    ch.ChLabel = "CH" + (i + 1).ToString();
                    ch.Scale = Setting.Tags[i].Scale;
                    ch.Offset = Setting.Tags[i].DC;
                    ch.Range = GetRangeType(Setting.Tags[i].Range * 1200);
                    Device.Channels.Add(ch);
                }
            }
            return true;
		}

		public bool SendChCmd(int chIndex, CalibProperty func, string value)
		{
			bool result = true;
			
			// Two channel indices share one element number: 0 and 1 give ELEMent1, and 2 and 3
			// give ELEMent2. The commands are only written to the log.
			string ch = string.Format(":ELEMent{0}", chIndex / 2 + 1);
			//VOLT
			LogWriter.Instance.WriteToLog(EventLogEntryType.Information,"---------------WT5000---------------------");
			if (func == CalibProperty.VoltageRange1200V)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Information,":VOLTage:RANGe" + ch + " " + value);
			}else if (func == CalibProperty.CurrentRange40A)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Information,":CURRent:RANGe" + ch + " " + value);
			} else if (func == CalibProperty.ExternalCurrentRange1V)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Information,":CURRent:SRATio" + ch + " " + value);
			} else if (func == CalibProperty.ExternalCurrentRange40mV)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Information,":CURRent:CT:RESistance" + ch + " " + value);
			}

			return result;
		}
		public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
		{
			bool result = false;
			for (int i = 0; i < cmdList.Count; i++)
			{
				// The first command always runs, and later ones run only while the previous result
				// is true. An empty list returns false.
				if (i == 0 || result == true)
					result = SendChCmd(cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
			}

			return result;
		}
		private double CalcDiv(RangeType range)
		{
			// Scales the range's integer value down by 10000. For example, 600 gives 0.06.
			double div = ((int)range) / 10000.0;
			return div;
		}

	}
}
