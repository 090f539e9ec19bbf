/*
 * Reads WVF wave data files and turns their header into the tag, scale and timing values the test
 * panel works with. The static helpers read a display setting or a header summary without keeping
 * any state. ReadWaveDataFileInfo parses the header and builds one TagInfo per channel through the
 * private Convert. It can also override each channel's limits with the span of a matching
 * OsciDevice channel, and it keeps the opened reader in waveFileReader. ReadWaveScanData needs
 * that reader, so it returns a not-found code until ReadWaveDataFileInfo has succeeded once.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Osci;
using System;
using System.Collections.Generic;
using System.Linq;


namespace MelviRix.Test.Panel
{
    public class WaveDataFile
    {
        /// <summary>
        /// Upper limit on the number of points per channel that one ReadWaveScanData call reads;
        /// larger requested ranges are cut to this size.
        /// </summary>
        public const int waveBlockDataSize = 200000;
        /// <summary>
        /// Path of the file whose header was last read successfully by ReadWaveDataFileInfo; it
        /// stays empty until such a read succeeds and is not changed by later failed reads.
        /// </summary>
        public string CurrentFilePath { get; private set; } = "";
        /// <summary>
        /// Reader opened by the last successful ReadWaveDataFileInfo and reused by
        /// ReadWaveScanData; it is null until then.
        /// </summary>
        public WVFDataFileReader waveFileReader = null;

        /// <summary>
        /// 载入显示配置
        /// </summary>
        /// <param name="dataFilePath"></param>
        public static bool LoadWaveDisplaySetting(string dataFilePath, out DisplaySetting dispSetting)
        {
            bool ok = false;

            // The setting is built with fixed constructor arguments and then filled from the data
            // file path; on failure the caller gets false and a null dispSetting, so the out value
            // is usable only when the return is true.
            DisplaySetting dispSetting2 = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            ok = dispSetting2.Load(dataFilePath);
            if (ok)
            {
				dispSetting = dispSetting2;
            }
            else
            {
                dispSetting = null;
            }
            return ok;
        }

        /// <summary>
        /// 读取波形数据的文件头信息
        /// </summary>
        /// <param name="filePath"></param>
        public static bool ReadWaveDataFileInfoDirectly(string filePath, out int dataNum, out double interval, out DateTime startTime, out DateTime endTime)
        {
            // The ErrorCode is kept only internally; the caller sees just whether it stayed
            // Success, so a missing file and an unreadable header both give false.
            ErrorCode err = ErrorCode.Success;
            // These defaults are what the caller gets on any failure: no points, interval 1 and
            // both times DateTime.MinValue.
            dataNum = 0;
            interval = 1;
            startTime = DateTime.MinValue;
            endTime = DateTime.MinValue;

            // The path is lower-cased before the extension test, so .WVF and .Wvf are accepted as
            // well; ReadWaveDataFileInfo does not check the extension at all.
            if (System.IO.File.Exists(filePath) && filePath.ToLower().EndsWith(".wvf"))
            {
                // A fresh reader is made for each call, and nothing from this static method is
                // stored in waveFileReader.
                WVFDataFileReader file = new WVFDataFileReader((string)null);
                file.SetPath(filePath);
                if (file.ReadHeader())
                {
                    WVFDeviceInfo devInfo;
                    if (file.GetDeviceInfo(out devInfo))
                    {
                        interval = devInfo.hResolution;
                        dataNum = devInfo.tagInfos[0].blockSize; //注意：数据点数就为通道数据数

                        startTime = devInfo.triggerTime;
                        // The end time is derived from the trigger time plus dataNum samples at
                        // the horizontal resolution, so it depends on the first tag's block size.
                        endTime = DataProviderHelper.AddInterval(startTime, interval, dataNum);
                    }
                    else
                    {
                        err = ErrorCode.TestWaveFileReadError;
                    }
                }
                else
                {
                    err = ErrorCode.TestWaveFileReadError;
                }
            }
            else
            {
                err = ErrorCode.TestWaveFileNotFoundError;
            }
            return err == ErrorCode.Success;
        }

        /// <summary>
        /// 读取波形数据的文件头信息
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="tagInfos"></param>
        /// <param name="originNo"></param>
        /// <param name="originTime"></param>
        /// <param name="interval"></param>
        /// <param name="dataNum"></param>
        /// <param name="scales"></param>
        /// <param name="offsets"></param>
        /// <returns></returns>
        public ErrorCode ReadWaveDataFileInfo(string filePath, OsciDevice dev, out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out int dataNum, out List<double> scales, out List<double> offsets)
        {
            // Unlike the static variant, this returns the ErrorCode itself and, on success, leaves
            // the reader open in waveFileReader for later scan reads.
            ErrorCode err = ErrorCode.Success;
            // On failure tags, scales and offsets stay null, originNo is -1 and interval is 1.
            tags = null;
            originNo = -1;
            originTime = DateTime.MinValue;
            interval = 1;
            dataNum = 0;
            scales = null;
            offsets = null;

            if (System.IO.File.Exists(filePath))
            {
                WVFDataFileReader file = new WVFDataFileReader((string)null);
                file.SetPath(filePath);
                if (file.ReadHeader())
                {
                    WVFDeviceInfo devInfo;
                    if (file.GetDeviceInfo(out devInfo))
                    {
                        // All three lists are filled in the same loop, so entry i of each list
                        // belongs to channel i of the file.
                        tags = new List<TagInfo>();
                        scales = new List<double>();
                        offsets = new List<double>();
                        for(int i=0; i < devInfo.tagInfos.Count; ++i)
                        {
                            TagInfo t = Convert(i, devInfo.tagInfos[i]);
                            tags.Add(t);
                            // Only channels that have a counterpart at the same index on the given
                            // device get that device channel's span; the rest keep the
                            // -30000..30000 limits set by Convert, and a null device leaves all of
                            // them unchanged.
                            if (dev != null && i < dev.Channels.Count)
                            {
                                double min, max;
                                CalcOsciChSpan(dev.Channels[i], out min, out max);
                                t.channelInfo.min = min;
                                t.channelInfo.max = max;
                            }
                            scales.Add(devInfo.tagInfos[i].vResolution);
                            offsets.Add(devInfo.tagInfos[i].vOffset);
                        }

                        // On success, sample numbering starts at 0, at the trigger time.
                        originNo = 0;
                        originTime = devInfo.triggerTime;
                        interval = devInfo.hResolution;
                        dataNum = devInfo.tagInfos[0].blockSize; //注意：数据点数就为通道数据数

                        // The reader and path are stored only after the header and device info
                        // have been read, so a failed call leaves the previously opened reader and
                        // path in place.
                        waveFileReader = file;
                        CurrentFilePath = filePath;
                    }
                    else
                    {
                        err = ErrorCode.TestWaveFileReadError;
                    }
                }
                else
                {
                    err = ErrorCode.TestWaveFileReadError;
                }
            }
            else
            {
                err = ErrorCode.TestWaveFileNotFoundError;
            }
            return err;
        }

        /// <summary>
        /// 读取波形扫描数据
        /// </summary>
        /// <param name="startNo">起始编号：当返回时为实际读取的起始编号</param>
        /// <param name="endNo">终止编号：当返回时为实际读取的终止编号</param>
        /// <param name="data"></param>
        /// <returns></returns>
        public ErrorCode ReadWaveScanData(ref long startNo, ref long endNo, out byte[] data)
        {
            ErrorCode err = ErrorCode.Success;
            data = null;

            if (waveFileReader != null)
            {
                bool ok;
                // The requested range is inclusive and capped. For example, startNo 0 and endNo
                // 499999 ask for 500000 points, which is cut to waveBlockDataSize, 200000.
                int num = (int)(endNo - startNo + 1);
                if (num > waveBlockDataSize)
                {
                    num = waveBlockDataSize;
                }
                int readNum = 0;

                WVFDeviceInfo devInfo;
                ok = waveFileReader.GetDeviceInfo(out devInfo);
                if (ok && devInfo != null)
                {
                    int chNum = devInfo.tagInfos.Count;
                    byte[][] data2 = new byte[chNum][];
                    // The loop stops at the first channel whose ReadData fails, and that failure
                    // becomes TestWaveFileReadError.
                    for (int i = 0; i < chNum && ok; ++i)
                    {
                        //注意：数据点数就为通道数据数
                        ok = waveFileReader.ReadData(i, startNo, num, out readNum, out data2[i]);
                    }

                    // If the first channel returned no bytes, data stays null and endNo unchanged,
                    // while the returned code is still Success.
                    if (ok && data2[0].Length > 0)
                    {
                        // Channel blocks are laid end to end, each sized by channel 0's length.
                        // For example, 3 channels of 800 bytes give 2400 bytes, with channel 2 at
                        // offset 1600.
                        int chDataLen = data2[0].Length;
                        data = new byte[chDataLen * chNum];
                        for (int i = 0; i < chNum; ++i)
                        {
                            Array.Copy(data2[i], 0, data, chDataLen * i, chDataLen);
                        }
                        // endNo is rewritten to the last point actually read, using the count from
                        // the last channel read: startNo 100 and readNum 50 give endNo 149.
                        // startNo itself is not changed.
                        endNo = startNo + readNum - 1;
                    }
                }

                if (ok)
                {
                    err = ErrorCode.Success;
                }
                else
                {
                    err = ErrorCode.TestWaveFileReadError;
                }
            }
            else
            {
                // No reader has been opened by ReadWaveDataFileInfo yet.
                err = ErrorCode.TestWaveFileNotFoundError;
            }
            return err;
        }

        /// <summary>
        /// Builds a TagInfo for an oscilloscope channel with a zero-based index and one-based
        /// channel numbers, so index 2 gives devChNo and no 3. The span from CalcOsciChSpan fills
        /// min/max, origMin/origMax and rangeMin/rangeMax alike. The label serves as both tag
        /// number and comment, and decimal places are fixed at 6.
        /// </summary>
        public static TagInfo Convert(int index, Osci.OsciChannel ch)
        {
            double min, max;
            CalcOsciChSpan(ch, out min, out max);

            TagInfo ret = new TagInfo()
            {
                index = (short)index,
                devIndex = 0,
                devChNo = (short)(index + 1),
                dataType = 1028, //实时浮点型
                decimalPoint = 6,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                channelInfo = new ChannelInfo()
                {
                    no = (short)(index + 1),
                    type = 0x104,
                    decimalPoint = 6,
                    min = min,
                    max = max,
                    origMin = min,
                    origMax = max,
                    rangeMin = min,
                    rangeMax = max,
                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,
                    unit = ch.Unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4],
                }
            };
            // All four alarm slots are set to zero, so the tag carries no alarm.
            for (int i = 0; i < 4; ++i)
            {
                ret.channelInfo.alarmTypes[i] = 0;
                ret.channelInfo.alarmValues[i] = 0;
            }
            return ret;
        }

		/// <summary>
		/// Same layout as the oscilloscope overload, but name, unit and decimal point come from the
		/// file's tag. Display limits are fixed at -30000..30000, and the original and range limits
		/// at 0; ReadWaveDataFileInfo replaces min and max when a device channel matches.
		/// </summary>
		private static TagInfo Convert(int wtagIndex, WVFTagInfo wtag)
        {
            TagInfo ret = new TagInfo()
            {
                index = (short)wtagIndex,
                devIndex = 0,
                devChNo = (short)(wtagIndex + 1),
                dataType = 1028, //实时浮点型
                decimalPoint = wtag.vDecimalPoint,
                tagNo = wtag.name,
                tagComment = wtag.name,
                channelInfo = new ChannelInfo()
                {
                    no = (short)(wtagIndex + 1),
                    type = 0x104,
                    decimalPoint = wtag.vDecimalPoint,
                    min = -30000,
                    max = 30000,
                    origMin = 0,
                    origMax = 0,
                    rangeMin = 0,
                    rangeMax = 0,
                    tagNo = wtag.name,
                    tagComment = wtag.name,
                    unit = wtag.vUnit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4],
                }
            };
            for (int i = 0; i < 4; ++i)
            {
                ret.channelInfo.alarmTypes[i] = 0;
                ret.channelInfo.alarmValues[i] = 0;
            }
            return ret;
        }

        /// <summary>
        /// Computes the display span of an oscilloscope channel from its Range and its linear
        /// factors A and B.
        /// </summary>
        private static void CalcOsciChSpan(OsciChannel ch, out double min, out double max)
        {
            min = 0;
            max = 100;
            // A range of 200 or 500 is taken as the span itself. Any other value is divided by
            // 1000, so 5000 gives -5..5 and 1500 gives -1.5..1.5. The span is then scaled
            // linearly with A and B.
            if ((int)ch.Range == 200 || (int)ch.Range == 500)
            {
                int rr = (int)ch.Range;
                min = -rr;
                max = rr;
            }
            else
            {
                int rr = (int)ch.Range;
                min = -rr / 1000.0;
                max = rr / 1000.0;
            }
            // Example: Range 200 with A 2 and B 1 gives -200..200, then -399..401; Range 5000 with
            // A 1 and B 0 stays at -5..5.
            min = min * ch.A + ch.B;
            max = max * ch.A + ch.B;
        }
    }
}
