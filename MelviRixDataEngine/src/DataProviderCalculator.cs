/*
 * Produces a second data provider from a source provider in which selected channels are
 * recomputed. These channels are scaled by A·x+B, their alarms are re-evaluated against the device
 * channel thresholds, and they are rewritten in a new data type. Setup is called once: it pairs
 * each tag with its test and device channel settings and builds the in-memory destination.
 * Calculate is then called repeatedly. It copies every new source scan, rebuilding recomputed
 * channels and passing the others through byte for byte. dataNo carries the next scan number to
 * process from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;

namespace MelviRix.Data.Engine
{
    public class DataProviderCalculator
    {
        protected IDataProvider srcProvider;
        protected IDataProvider dstProvider;
        protected byte[] dstDataScan;
        protected List<TestChannelSetting> testChList;
        protected List<DeviceChannelSetting> devChList;
        protected List<bool> calcChList;
        /// <summary>
        /// -1 until Setup, which sets it to the source origin number; each Calculate moves it to
        /// the source NextNo.
        /// </summary>
        protected long dataNo = -1;

        public DataProviderCalculator()
        {
        }

        public IDataProvider Setup(IDataProvider provider, TestSetting setting)
        {
            srcProvider = provider;

            // These three lists are indexed by tag and grow in tag order. A tag with no test
            // channel adds nothing, so they can be shorter than the tag list.
            testChList = new List<TestChannelSetting>();
            devChList = new List<DeviceChannelSetting>();
            calcChList = new List<bool>();

            dataNo = provider.OriginNo;

            List<TagInfo> tags = new List<TagInfo>();

            for (int i = 0; i < provider.Tags.Count; i++)
            {
                //init each channel.
                SetupCh(setting, i, provider);

                TagInfo tag = provider.Tags[i].Clone() as TagInfo;

                // A tag past the test's channels has no device channel and passes through
                // unchanged.
                if (i >= devChList.Count)
                {
                    tags.Add(tag);
                    continue;
                }

                ChannelInfo chInfo = devChList[i].Channel;

                tag.decimalPoint = (short)chInfo.decimalPoint;
                tag.channelInfo.decimalPoint = (short)chInfo.decimalPoint;
                tag.channelInfo.unit = chInfo.unit;

                // The copy runs over the tag's alarm array length, so the device channel's alarm
                // arrays must be at least that long.
                for (int j = 0; j < tag.channelInfo.alarmTypes.Length; j++)
                {
                    tag.channelInfo.alarmTypes[j] = chInfo.alarmTypes[j];
                    tag.channelInfo.alarmValues[j] = chInfo.alarmValues[j];
                }

                // Recomputed channels get data type 1028, which MakeScanData writes as a 4-byte
                // float after the status. Their destination scan size can therefore differ from
                // the source's.
                if (calcChList[i])
                {
                    tag.dataType = 1028;
                    tag.channelInfo.type = 260;
                }

                tags.Add(tag);
            }

            // The destination starts at the source's origin number, time and interval, and its
            // capacity comes from DataProviderHelper.CalcMaxDataNum.
            dstProvider = new MemDataProvider(tags, provider.OriginNo, provider.OriginTime, provider.Interval,
                DataProviderHelper.CalcMaxDataNum(provider.Interval, 30), true, false);
            // One scan buffer is reused for every scan appended to the destination.
            dstDataScan = new byte[dstProvider.GetScanSize()];

            return dstProvider;
        }

        /// <summary>
        /// Handles scan numbers from dataNo up to the source NextNo, so repeated calls process only
        /// scans that arrived since the last call; with none new, nothing is appended.
        /// </summary>
        public void Calculate()
        {
            for (long i = dataNo; i < srcProvider.NextNo; i++)
            {
                int chScanPos = 0;
                int dstScanPos = 0;

                // The scan is built in the destination's layout: pass-through channels keep their
                // original bytes, recomputed channels take their destination type's size.
                byte[] srcDataScan = srcProvider.GetScanData(i);

                for (int j = 0; j < srcProvider.TagNum; j++)
                {
                    // Source and destination offsets advance separately. For example, if channel 0
                    // takes 4 bytes in the source and 6 in the destination, channel 1 is read at
                    // offset 4 and written at offset 6.
                    int scanSize = srcProvider.GetChannel(j).GetScanSize();
                    int dstScanSize = dstProvider.GetChannel(j).GetScanSize();

                    // The count check lets tags without a channel setting fall through to a plain
                    // copy.
                    if (j < calcChList.Count && calcChList[j])
                    {
                        double dvalue = 0;
                        ushort status = 0;

                        // The value and status are read decoded through GetData, not from
                        // srcDataScan; only the rebuilt bytes go into the destination scan.
                        srcProvider.GetData(j, i, ref dvalue, ref status);

                        CalcScaling(j, ref dvalue, ref status);

                        System.Array.Copy(MakeScanData(dstProvider.Tags[j].dataType, dstScanSize, dvalue, status), 0,
                            dstDataScan, dstScanPos, dstScanSize);
                    }
                    else
                    {
                        System.Array.Copy(srcDataScan, chScanPos, dstDataScan, dstScanPos, scanSize);
                    }

                    chScanPos += scanSize;
                    dstScanPos += dstScanSize;
                }

                dstProvider.AppendData(i, dstDataScan);
            }

            dataNo = srcProvider.NextNo;
        }

        /// <summary>
        /// Adds nothing when the tag index lies past the test's channels. A terminal's channel
        /// takes precedence over the test channel's own. The tag is recomputed when scaling is on,
        /// when any alarm is of type 1 or 2, or when the configured decimal point differs from the
        /// source tag's.
        /// </summary>
        private void SetupCh(TestSetting setting, int tagIndex, IDataProvider provider)
        {
            TestChannelSetting testCh = GetChannelSetting(setting, tagIndex);

            if (testCh != null)
            {
                DeviceChannelSetting devCh = null;

                if (testCh.Terminal != null)
                    devCh = testCh.Terminal.Channel;
                else
                    devCh = testCh.Channel;

                testChList.Add(testCh);
                devChList.Add(devCh);

                bool isAlarmHold = false;

                for (int i = 0; i < devCh.Channel.alarmTypes.Length && !isAlarmHold; i++)
                {
                    isAlarmHold = (devCh.Channel.alarmTypes[i] == 1) |
                        (devCh.Channel.alarmTypes[i] == 2);

                }

                bool isDecimalPointModified = devCh.Channel.decimalPoint != provider.Tags[tagIndex].channelInfo.decimalPoint;
                bool bCalc = testCh.Scaling || isAlarmHold || isDecimalPointModified;

                calcChList.Add(bCalc);
            }
        }

        /// <summary>
        /// The high byte of status is the scan status. Only when it is 0 are scaling and alarms
        /// applied, and then the whole status is replaced by the alarm bits, leaving the high byte
        /// 0. Example: alarm types [1, 2] with values [100, 10]: a value of 120 sets bit 0 (status
        /// 1), and 5 sets bit 1 (status 2). A non-zero scan status leaves both value and status as
        /// read.
        /// </summary>
        private void CalcScaling(int tagIndex, ref double value, ref ushort status)
        {
            if (tagIndex >= 0 && tagIndex < testChList.Count && tagIndex < devChList.Count)
            {
                TestChannelSetting testCh = testChList[tagIndex];
                DeviceChannelSetting devCh = devChList[tagIndex];

                byte scanStatus = (byte)(status >> 8);
                byte alarmStatus = 0;

                if (scanStatus == 0)
                {
                    if (testCh.Scaling)
                    {
                        value = (value * testCh.A) + testCh.B;
                    }

                    for (int i = 0; i < devCh.Channel.alarmTypes.Length && i < devCh.Channel.alarmValues.Length; i++)
                    {
                        if (devCh.Channel.alarmTypes[i] == 1)
                        {
                            if (value >= devCh.Channel.alarmValues[i])
                            {
                                alarmStatus |= (byte)(1 << i);
                            }
                        }
                        else if (devCh.Channel.alarmTypes[i] == 2)
                        {
                            if (value <= devCh.Channel.alarmValues[i])
                            {
                                alarmStatus |= (byte)(1 << i);
                            }
                        }
                    }

                    status = alarmStatus;
                }
            }
        }

        /// <summary>
        /// Writes the 2-byte status first, in the platform's byte order, then the value in the
        /// width its type selects; an unlisted type leaves the value bytes zero. dataSize must
        /// cover status plus value or Array.Copy throws. Integer types use Math.Round, which rounds
        /// halves to even, so 2.5 gives 2.
        /// </summary>
        private static byte[] MakeScanData(int dataType,
                                        int dataSize,
                                        double dvalue,
                                        ushort status)
        {
            byte[] data = new byte[dataSize];

            // Unless every bit of 6145 is set, bit 4096 is cleared before matching. For example,
            // 4100 & 6145 is 4096, not 6145, so 4100 becomes 4 and is written as Int32.
            if ((dataType & 6145) != 6145)
            {
                dataType = dataType & ~4096;
            }


            int offset = 0;
            byte[] buf = BitConverter.GetBytes(status);
            int length = sizeof(ushort);

            Array.Copy(buf, data, length);
            offset += length;

            if (dataType == 6145)
            {
                data[offset] = (byte)Math.Round(dvalue);
            }
            else if (dataType == 2 ||
                    dataType == 258)
            {
                byte[] item = BitConverter.GetBytes((Int16)Math.Round(dvalue));
                Array.Copy(item, 0, data, offset, item.Length);
            }
            else if (dataType == 2050 ||
                    dataType == 2306)
            {
                byte[] item = BitConverter.GetBytes((UInt16)Math.Round(dvalue));
                Array.Copy(item, 0, data, offset, item.Length);
            }
            else if (dataType == 4 ||
                    dataType == 260)
            {
                byte[] item = BitConverter.GetBytes((Int32)Math.Round(dvalue));
                Array.Copy(item, 0, data, offset, item.Length);
            }
            else if (dataType == 2052 ||
                    dataType == 2308)
            {
                byte[] item = BitConverter.GetBytes((UInt32)Math.Round(dvalue));
                Array.Copy(item, 0, data, offset, item.Length);
            }
            else if (dataType == 1028 ||
                    dataType == 1284 ||
                    dataType == 1540)
            {
                byte[] item = BitConverter.GetBytes((float)dvalue);
                Array.Copy(item, 0, data, offset, item.Length);
            }
            else if (dataType == 1032 ||
                    dataType == 1288)
            {
                byte[] item = BitConverter.GetBytes(dvalue);
                Array.Copy(item, 0, data, offset, item.Length);
            }

            return data;
        }
        /// <summary>
        /// Counts channels across groups in order. With groups of 3 and 2 channels, tag index 4 is
        /// the second channel of the second group; an index past the total gives null.
        /// </summary>
        private static TestChannelSetting GetChannelSetting(TestSetting setting, int tagIndex)
        {
            int index = 0;
            TestChannelSetting testCh = null;

            for (int i = 0; i < setting.Groups.Count && testCh == null; i++)
            {
                TestGroupSetting group = setting.Groups[i];

                for (int j = 0; j < group.Channels.Count && testCh == null; j++, index++)
                {
                    if (index == tagIndex)
                    {
                        testCh = group.Channels[j];
                    }
                }
            }

            return testCh;
        }
    }
}
