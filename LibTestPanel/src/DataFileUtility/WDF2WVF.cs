/*
 * Converts a DL950 WDF recording into a WVF pair: a binary .wvf data file and a .hdr header. It
 * reads each trace through a native reader whose handle the instance holds. ConvertAsync is the UI
 * entry point: it skips the work when both outputs exist, otherwise it deletes leftovers and runs
 * Convert on a BackgroundWorker while the main window shows progress. Convert opens the reader,
 * collects device and trace settings with ReadInfo, streams every channel's samples into the .wvf
 * in channel order, then builds grouped header data, saves the .hdr and closes the reader. The
 * header is written only on full or partial success and after the data, so a .hdr beside the .wvf
 * marks a finished conversion.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Windows;
using System.Linq;          // For Max etc
using System.Collections.Generic;
using MelviRix.Log;
using MelviRix.Monitor;
using MelviRix.Data.WVFFile;
using System.Windows.Controls;
using MelviRix.Message;
using MelviRix.Test.Panel;
namespace DataFileUtility
{
    /// <summary>
    /// WVF 转换 DataProvider
    /// 提供Dl950数据文件读取服务
    /// </summary>
    internal class WDF2WVF
    {
        /// <summary>
        /// DL950 BlockNo is fixed to 0.
        /// </summary>
        const int blockNo = 0;

        /// <summary>
        /// Native reader handle, non-zero while a WDF file is open. OpenReader sets it, ReadInfo
        /// and the sample reads in Convert use it, and CloseReader releases it. Because this is
        /// per-instance state, calls that convert on one instance must not overlap.
        /// </summary>
        IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// OpenReader calls its Open before using FA.API. Some entry points may be null, and
        /// ReadInfo checks those before use.
        /// </summary>
        WDFFileAccess FA = new WDFFileAccess();

        public WDF2WVF()
        {
        }

        #region - Converter operations -
        /// <summary>
        /// Returns true only when two checks pass. The first four bytes must match a fixed
        /// signature. Then, after skipping 28 bytes, a 32-byte ASCII field must start with DL950.
        /// FileShare.ReadWrite lets the file be inspected while another handle still has it open
        /// for writing.
        /// </summary>
        public static bool IsDL950WDFFile(string path)
        {
            bool ret = false;

            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    Byte[] byt = reader.ReadBytes(4);
                    ret = byt[0] == 0x25 && byt[1] == 0x57 && byt[2] == 0x44 && byt[3] == 0x46;
                    if (ret)
                    {
                        // Skips the bytes between the signature and the model field; the value
                        // read here is discarded.
                        byt = reader.ReadBytes(28);
                        //DL950,8,1,6.1.17036.0
                        byt = reader.ReadBytes(32);
                        ret = Encoding.ASCII.GetString(byt).StartsWith("DL950");
                    }

                    return ret;
                }
            }
        }

        /// <summary>
        /// Returns true only when a background conversion was started. If both outputs already
        /// exist, postAction runs at once on the calling thread and false is returned. If the
        /// source is missing, nothing runs and false is returned. Failures inside the worker do not
        /// change the return value; they are shown in dialogs when the worker completes.
        /// </summary>
        public bool ConvertAsync(string srcFile, string dstFile, Action postAction)
        {
            bool ret = false;
            try
            {
                string hdrFile = null;
                string wvfFile = null;
                MakeWVFFileName(dstFile, out hdrFile, out wvfFile);
                // Both .hdr and .wvf must exist to count as converted, since Convert writes the
                // header only after the data.
                if (File.Exists(hdrFile) && File.Exists(wvfFile))
                {
                    if (postAction != null)
                    {
                        postAction();
                    }
                }
                else if (File.Exists(srcFile) == true)
                {
                    // Removes a single leftover file from an earlier failed run. This matters
                    // because the .wvf is later opened with OpenOrCreate, which does not truncate
                    // old content.
                    DeleteWVFFile(dstFile);

                    string taskMsg = "数据转换中...";
                    // Use Background worker to convert the WDF files
                    BackgroundWorker work = new BackgroundWorker();
                    work.WorkerReportsProgress = true;
                    // The indicator is optional: if the main window does not implement
                    // IBusyIndicator, the conversion still runs, just without progress display.
                    IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                    if (busyIndicator != null)
                    {
                        busyIndicator.ShowProgressIndicator(taskMsg);
                    }

                    // Runs on a thread-pool thread. An exception escaping Convert closes the
                    // native reader here and is reported as OpenFileFailed, so args.Result holds a
                    // ConvertErrorCode for the cast in the completion handler.
                    work.DoWork += (s, args) =>
                    {
                        try
                        {
                            args.Result = this.Convert(work, srcFile, dstFile);
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error to convert, src:{0}, dst:{1}, exception:{2}", srcFile, dstFile, ex.Message));
                            CloseReader();
                            args.Result = ConvertErrorCode.OpenFileFailed;
                        }
                    };
                    // BackgroundWorker raises this on the starting thread when that thread has a
                    // synchronization context, so the indicator is updated there.
                    work.ProgressChanged += (sender, e) =>
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, "");
                        }
                    };
                    work.RunWorkerCompleted += (s, args) =>
                    {
                        if (busyIndicator != null)
                        {
                            busyIndicator.HideProgressIndicator();
                        }

                        // A partial conversion still runs postAction after informing the user; any
                        // other error shows an error dialog and skips postAction.
                        ConvertErrorCode err = (ConvertErrorCode)args.Result;
                        if (err == ConvertErrorCode.None)
                        {
                            if (postAction != null)
                            {
                                postAction();
                            }
                        }
                        else if (err == ConvertErrorCode.ConvertPartialChannel)
                        {
                            MessageDialog.ShowMessage(Application.Current.MainWindow, MakeErrorString(err));
                            if (postAction != null)
                            {
                                postAction();
                            }
                        }
                        else
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, MakeErrorString(err));
                        }
                    };


                    //Start convert work.
                    work.RunWorkerAsync();


                    ret = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error to convert, src:{0}, dst:{1}, exception:{2}", srcFile, dstFile, ex.Message));
            }

            return ret;
        }

        /// <summary>
        /// Synchronous conversion; work may be null, in which case no progress is reported. It
        /// returns None on full success and ConvertPartialChannel when output stopped at the 2 GiB
        /// limit. It returns OpenFileFailed when opening, reading info or reading samples fails,
        /// and SaveFileFailed when writing throws or the header cannot be saved.
        /// </summary>
        public ConvertErrorCode Convert(BackgroundWorker work, string srcFile, string dstFile)
        {
            string hdrFile = null;
            string wvfFile = null;
            MakeWVFFileName(dstFile, out hdrFile, out wvfFile);
            
            ConvertErrorCode ret = OpenReader(srcFile) ? ConvertErrorCode.None : ConvertErrorCode.OpenFileFailed;
            if (ret == ConvertErrorCode.None)
            {
                double percent = 0;
                WVFDeviceInfo devInfo = null;

                // An empty trace list counts as an open failure, which also keeps the Max and Min
                // calls below from throwing on an empty sequence.
                ret = ReadInfo(out devInfo) && devInfo != null && devInfo.tagInfos.Count > 0 ? ConvertErrorCode.None : ConvertErrorCode.OpenFileFailed;
                if (ret == ConvertErrorCode.None)
                {
                    int maxBlockSize = devInfo.tagInfos.Max(t => t.blockSize);
                    int minBlockSize = devInfo.tagInfos.Min(t => t.blockSize);
                    // Calibration mode is on when channels record different point counts. Shorter
                    // channels are then stretched so that every channel in the .wvf has
                    // maxBlockSize points.
                    bool calibMode = maxBlockSize != minBlockSize;
                    double[] rateOfBlockSize = new double[devInfo.tagInfos.Count];
                    for (int iChannel = 0; iChannel < devInfo.tagInfos.Count; iChannel++)
                    {
                        // Stretch factor per channel. For example, maxBlockSize 1000 and a channel
                        // of 250 points give 4.0; the longest channels get 1.0 and are copied
                        // unchanged.
                        rateOfBlockSize[iChannel] = maxBlockSize * 1.0 / devInfo.tagInfos[iChannel].blockSize;
                    }
                    int channelCount = 0;
                    // 2 GiB, that is 2147483648 bytes. The value starts as a long so that the
                    // multiplication below happens in long arithmetic instead of overflowing int.
                    long sizeLimit = 2;
                    sizeLimit *= 1024 * 1024 * 1024;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Convert datafile from:{0}, to:{1}, calibMode:{2} in WDF2WVF.Convert()", srcFile, dstFile, calibMode));

                    try
                    {
                        int readLenPerBlock = 100000;
                        // Progress budget: reads are at most 100000 points each. Ninety percent is
                        // spread over the estimated number of reads, and the last 10 is reported
                        // after the header is saved. One channel of 250000 points gives totalTask
                        // 2.5, taskCount 3 and 30 percent per read.
                        double totalTask = (CalcTotalBlockSize(devInfo)) * 1.0 / readLenPerBlock;
                        int taskCount = totalTask == (int)totalTask ? (int)totalTask : (int)totalTask + 1;
                        double percentPerTask = (100-10) * 1.0 / taskCount;
                        using (FileStream fs = new FileStream(wvfFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            using (BinaryWriter writer = new BinaryWriter(fs))
                            {
                                WDFResultKind err = WDFResultKind.WDF_OK;
                                // Stops at the first read error; ret is then set to a failure, so
                                // no header is written.
                                for (int iChannel = 0; iChannel < devInfo.tagInfos.Count && err == WDFResultKind.WDF_OK; ++iChannel)
                                {
                                    // Bytes per sample come from the type code that ReadInfo
                                    // stored; unknown codes fall back to 2.
                                    int pointSize = CalcDataSize(((WVFTagInfoEx)devInfo.tagInfos[iChannel]).vDataType);
                                    int blockLen = devInfo.tagInfos[iChannel].blockSize;
                                    long pointIndex = 0;
                                    long oldPoint = 0;
                                    // Holds the most recent sample so it can be repeated,
                                    // including by the tail fill after the read loop.
                                    byte[] duplicatedData = new byte[pointSize];
                                    while (blockLen > 0 && err == WDFResultKind.WDF_OK)
                                    {
                                        Byte[] outData;
                                        long readCount = 0;
                                        int readLen = readLenPerBlock;
                                        if (readLen > blockLen)
                                        {
                                            readLen = blockLen;
                                        }
                                        // Reads up to readLen points of this channel starting at
                                        // pointIndex. readCount reports how many came back and
                                        // drives the position and remaining count below.
                                        err = (WDFResultKind)WDFFileAPI.WdfGetScaleWave64Data(FA.API.WdfGetScaleWave64, handle, (uint)iChannel, blockNo, pointIndex, readLen, pointSize, ref readCount, out outData);
                                        if (err == WDFResultKind.WDF_OK)
                                        {
                                            // Upsampling: each input point is written once for
                                            // every output slot from oldPoint through newPoint.
                                            // With rate 4.0, input 0 gives newPoint round(4-1)=3
                                            // and fills slots 0..3; input 1 fills 4..7. With rate
                                            // 1000/300, input 0 gives round(2.33)=2 and fills
                                            // 0..2; input 1 gives round(5.67)=6 and fills 3..6.
                                            // The copy counts therefore alternate between 3 and 4.
                                            if (calibMode && rateOfBlockSize[iChannel] > 1)
                                            {
                                                for (long inIndex = pointIndex; inIndex < pointIndex+readLen; ++inIndex)
                                                {
                                                    Array.Copy(outData, (inIndex - pointIndex) * pointSize, duplicatedData, 0, pointSize);
                                                    long newPoint = (long)System.Math.Round((inIndex + 1) * rateOfBlockSize[iChannel] - 1);

                                                    // The iDup < maxBlockSize bound keeps rounding from
                                                    // writing more than maxBlockSize points for this
                                                    // channel.
                                                    for (long iDup=oldPoint; iDup<=newPoint && iDup< maxBlockSize; ++iDup)
                                                    {
                                                        writer.Write(duplicatedData, 0, pointSize);
                                                    }
                                                    oldPoint = newPoint + 1;
                                                }
                                            }
                                            else
                                            {
                                                // Channels at full length, or all channels when
                                                // block sizes match, are written exactly as
                                                // returned.
                                                writer.Write(outData, 0, outData.Length);
                                            }
                                            // Advancing by readCount rather than readLen keeps the
                                            // position and the remaining count in step with what
                                            // the reader actually returned.
                                            pointIndex += readCount;
                                            percent += percentPerTask;
                                            blockLen -= (int)readCount;

                                            if (work != null)
                                            {
                                                work.ReportProgress((int)percent);
                                            }
                                        }
                                        else
                                        {
                                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Error occured when read wdf file:" + srcFile + ", " + err.ToString());
                                            ret = ConvertErrorCode.OpenFileFailed;
                                        }
                                    }
                                    // If rounding left the last slots unfilled, the final sample
                                    // is repeated until the channel reaches maxBlockSize points.
                                    // This keeps every stretched channel the same length in the
                                    // file.
                                    if (calibMode && rateOfBlockSize[iChannel] > 1 && oldPoint < maxBlockSize)
                                    {
                                        for (long iDup = oldPoint; iDup < maxBlockSize; ++iDup)
                                        {
                                            writer.Write(duplicatedData, 0, pointSize);
                                        }
                                    }

                                    //获取写入字节数， 超过2G 保留部分文件
                                    if (writer.BaseStream.Position < sizeLimit)
                                    {
                                        // Channels are written back to back, so Position is the
                                        // file size so far; only channels ending below the limit
                                        // are counted.
                                        channelCount++;
                                    }
                                    else
                                    {
                                        // The channel that crossed the limit stays in the .wvf but
                                        // is not counted. The header trimming below therefore
                                        // omits that channel and every later one.
                                        ret = ConvertErrorCode.ConvertPartialChannel;
                                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Convert partial channels[{0}], because size[{1}] exceed 2Gbytes.", channelCount, writer.BaseStream.Position));
                                        break;
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A write exception makes the result SaveFileFailed and skips the header,
                        // leaving a .wvf without a .hdr.
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Error occured when write file:" + wvfFile + ex.ToString());
                        ret = ConvertErrorCode.SaveFileFailed;
                    }
                    if (ret == ConvertErrorCode.None || ret == ConvertErrorCode.ConvertPartialChannel)
                    {
                        
                        if (channelCount < devInfo.tagInfos.Count)
                        {
                            // Drops trace descriptions beyond the channels actually written, so
                            // the header matches the data; on full success channelCount equals the
                            // count and nothing is removed.
                            devInfo.tagInfos.RemoveRange(channelCount, devInfo.tagInfos.Count - channelCount);
                        }

                        #region . 更新通道设置 .
                        if (calibMode)
                        {
                            // Every kept channel now holds maxBlockSize points. The shared
                            // horizontal resolution therefore becomes the smallest raw resolution
                            // among them (for example, 1e-6 and 4e-6 give 1e-6), and each trace is
                            // rewritten with that resolution and block size.
                            devInfo.hResolution = devInfo.tagInfos.Min(t => ((WVFTagInfoEx)t).hRawResolution);
                            for (int i = 0; i < devInfo.tagInfos.Count; ++i)
                            {
                                devInfo.tagInfos[i].blockSize = maxBlockSize;
                                ((WVFTagInfoEx)devInfo.tagInfos[i]).hRawResolution = devInfo.hResolution;
                            }
                        }
                        #endregion

                        // A failed header save turns even a partial result into SaveFileFailed.
                        if (WriteHeaderFile(hdrFile, devInfo) != ConvertErrorCode.None)
                        {
                            ret = ConvertErrorCode.SaveFileFailed;
                        }

                        if (work != null)
                        {
                            work.ReportProgress(100);
                        }
                    }
                }
                // Closes the native reader after success and after the read and write failures
                // handled above.
                CloseReader();
            }

            return ret;
        }

        private void MakeWVFFileName(string file, out string hdrFile, out string wvfFile)
        {
            // Both output names come from dstFile with its extension replaced. For example,
            // out/run1.dat gives out/run1.hdr and out/run1.wvf.
            hdrFile = Path.ChangeExtension(file, ".hdr");
            wvfFile = Path.ChangeExtension(file, ".wvf");
        }

        /// <summary>
        /// Deletes whichever of the two outputs exists. If a deletion throws, it logs a warning and
        /// returns false; ConvertAsync does not check the result.
        /// </summary>
        private bool DeleteWVFFile(string path)
        {
            bool ret = false;
            try
            {
                string hdrFile =null;
                string wvfFile = null;
                MakeWVFFileName(path, out hdrFile, out wvfFile);

                if (File.Exists(hdrFile))
                {
                    File.Delete(hdrFile);
                }
                if (File.Exists(wvfFile))
                {
                    File.Delete(wvfFile);
                }
                ret = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error occured when delete exist wvf data file:" + path + ex.ToString());
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Builds header data from the trimmed device info and saves it. A null headPath skips the
        /// save and returns the result of CreateHeaderInfo.
        /// </summary>
        private ConvertErrorCode WriteHeaderFile(string headPath, WVFDeviceInfo deviceInfo)
        {
            WVFHeaderInfo hdrInfo = null;
            ConvertErrorCode ret = CreateHeaderInfo(deviceInfo, out hdrInfo);
            if (ret == ConvertErrorCode.None && hdrInfo != null && headPath != null)
            {
                ret = hdrInfo.Save(headPath) ? ConvertErrorCode.None : ConvertErrorCode.SaveFileFailed;
            }
            return ret;
        }

        /// <summary>
        /// Fills the shared header fields, adds one zero start offset per trace, and packs traces
        /// into groups of up to four. Six traces give groupNum 2 and groups holding 4 and 2 traces.
        /// An empty trace list returns OpenFileFailed and leaves info null.
        /// </summary>
        private ConvertErrorCode CreateHeaderInfo(WVFDeviceInfo deviceInfo, out WVFHeaderInfo info)
        {
            info = null;
            ConvertErrorCode ret = ConvertErrorCode.None;

            if (deviceInfo.tagInfos.Count > 0)
            {
                WVFHeaderInfo headerInfo = new WVFHeaderInfo();
                headerInfo.publicInfo.traceTotalNum = deviceInfo.tagInfos.Count;
                headerInfo.publicInfo.groupNum = (deviceInfo.tagInfos.Count % 4 == 0) ? deviceInfo.tagInfos.Count / 4 : deviceInfo.tagInfos.Count / 4 + 1;


                // The standard block size is the largest trace block size, which in calibration
                // mode equals every trace's size.
                headerInfo.privateInfo.stdBlockSize = CalcBlockSize(deviceInfo); 
                headerInfo.privateInfo.stdHResolution = deviceInfo.hResolution;
                headerInfo.privateInfo.startOffsets.Clear();
                deviceInfo.tagInfos.ForEach(tag => headerInfo.privateInfo.startOffsets.Add(0));

                headerInfo.groups.Clear();
                WVFGroupInfo curGroupInfo = null;
                for (int i = 0; i < deviceInfo.tagInfos.Count && ret == ConvertErrorCode.None; ++i)
                {
                    if (curGroupInfo == null)
                    {
                        curGroupInfo = new WVFGroupInfo();
                        curGroupInfo.blockNum = 1;
                        headerInfo.groups.Add(curGroupInfo);
                    }
                    curGroupInfo.traces.Add(Convert(deviceInfo, deviceInfo.tagInfos[i]));
                    curGroupInfo.traceNum++;
                    // Closing a group at four traces makes the next trace start a new group, which
                    // keeps the group count equal to groupNum.
                    if (curGroupInfo.traceNum == 4)
                    {
                        curGroupInfo = null;
                    }
                }
                info = headerInfo;
            }
            else
            {
                ret = ConvertErrorCode.OpenFileFailed;
            }
            return ret;
        }

        /// <summary>
        /// Maps one trace. Name and vertical settings come from the tag, and the raw horizontal
        /// resolution comes from the extended tag. Horizontal offset, unit and trigger time are
        /// shared from the device. The tag must be a WVFTagInfoEx, or the cast throws.
        /// </summary>
        private static WVFTraceInfo Convert(WVFDeviceInfo device, WVFTagInfo tag)
        {
            WVFTraceInfo traceInfo = new WVFTraceInfo();
            WVFTagInfoEx tagEx = (WVFTagInfoEx)tag;

            traceInfo.traceName = tag.name;
            traceInfo.blockSize = tag.blockSize;

            traceInfo.vResolution = tag.vResolution;
            traceInfo.vOffset = tag.vOffset;
            traceInfo.vUnit = tag.vUnit;

            traceInfo.hResolution = tagEx.hRawResolution;
            traceInfo.hOffset = device.hOffset;
            traceInfo.hUnit = device.hUnit;
            traceInfo.triggerTime = device.triggerTime;

            traceInfo.vDecimalPoint = tag.vDecimalPoint;
            traceInfo.vDataType = tagEx.vDataType;
            traceInfo.vMaxData = tagEx.vMaxData;
            traceInfo.vMinData = tagEx.vMinData;
            return traceInfo;
        }

        /// <summary>
        /// Returns the largest block size. With no traces it would return int.MinValue, but
        /// CreateHeaderInfo calls it only when traces exist.
        /// </summary>
        private static int CalcBlockSize(WVFDeviceInfo deviceInfo)
        {
            int blockSize = int.MinValue;
            for (int i = 0; i < deviceInfo.tagInfos.Count; ++i)
            {
                if (deviceInfo.tagInfos[i].blockSize > blockSize)
                {
                    blockSize = deviceInfo.tagInfos[i].blockSize;
                }
            }
            return blockSize;
        }

        /// <summary>
        /// Sums the block sizes into a long so that many large channels cannot overflow int;
        /// Convert uses the total to estimate the number of reads for progress.
        /// </summary>
        private static long CalcTotalBlockSize(WVFDeviceInfo deviceInfo)
        {
            long totalSize = 0;
            for (int i = 0; i < deviceInfo.tagInfos.Count; ++i)
            {
                totalSize += deviceInfo.tagInfos[i].blockSize;
            }
            return totalSize;
        }

        /// <summary>
        /// Success needs three things: FA.Open must succeed, the native open must return 0, and the
        /// handle must be non-zero. Any failure is logged and returns false.
        /// </summary>
        private bool OpenReader(string path)
        {
            bool ret = FA.Open(path);
            if (ret)
            {
                ret = FA.API.WdfOpenFileEx(ref handle, path, 0) == 0 && handle != IntPtr.Zero;
            }
            if (!ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happened when opening wdf reader, file:{0}", path));
            }
            return ret;
        }

        private void CloseReader()
        {
            if (handle != IntPtr.Zero)
            {
                FA.API.WdfCloseFile(ref handle);
            }
        }

        /// <summary>
        /// Reads device-wide values first (date, time, horizontal resolution and offset), then
        /// per-trace settings. Each native call runs only if the previous one returned WDF_OK, so
        /// the first failure stops all later calls and traces. Returns true whenever a handle is
        /// open; deviceInfo then holds the traces read before any failure, and Convert rejects an
        /// empty list.
        /// </summary>
        private bool ReadInfo(out WVFDeviceInfo deviceInfo)
        {
            bool ret = false;
            if (handle != IntPtr.Zero)
            {
                UInt32 traceNum = 0;
                // The trace count sizes the per-trace buffers below; if this call fails, traceNum
                // stays 0 and no traces are read.
                WDFResultKind wdfResult = (WDFResultKind)FA.API.WdfGetTraceNumber(handle, ref traceNum);

                StringBuilder strDate = new StringBuilder(256);
                StringBuilder strTime = new StringBuilder(256);
                double hr = 1;
                if (wdfResult == WDFResultKind.WDF_OK)
                {
                    wdfResult = (WDFResultKind)FA.API.WdfGetDate(handle, 0, 0, strDate);
                }
                if (wdfResult == WDFResultKind.WDF_OK)
                {
                    wdfResult = (WDFResultKind)FA.API.WdfGetTime(handle, 0, 0, strTime);
                }
                if (wdfResult == WDFResultKind.WDF_OK)
                {
                    wdfResult = (WDFResultKind)FA.API.WdfGetHResolution(handle, 0, 0, ref hr);
                }
                
                double ho = 0;
                if (wdfResult == WDFResultKind.WDF_OK)
                {
                    wdfResult = (WDFResultKind)FA.API.WdfGetHOffset(handle, 0, 0, ref ho);
                }

                DateTime trigTime = DateTime.Now;
                DateTime.TryParse(strDate.ToString() + " " + strTime.ToString(), out trigTime);
                // Trigger time keeps the date, hour and minute, drops the seconds, and adds the
                // horizontal offset in seconds. A trigger at 10:15:42 with ho -0.5 gives
                // 10:14:59.5.
                DateTime basicTime = new DateTime(trigTime.Year, trigTime.Month, trigTime.Day,
                                        trigTime.Hour, trigTime.Minute, 0).AddSeconds(ho);
                deviceInfo = new WVFDeviceInfo()
                {
                    hResolution = hr,
                    hOffset = ho,
                    hUnit = "s",
                    triggerTime = basicTime,
                    tagInfos = new List<WVFTagInfo>()
                };


                // Each buffer gets 256 characters of capacity to receive a trace's name and units
                // from the native calls.
                StringBuilder[] name = new StringBuilder[traceNum];
                StringBuilder[] vUnit = new StringBuilder[traceNum];
                StringBuilder[] hUnit = new StringBuilder[traceNum];

                for (uint i = 0; i < traceNum && wdfResult == WDFResultKind.WDF_OK; ++i)
                {
                    name[i] = new StringBuilder(256);
                    vUnit[i] = new StringBuilder(256);
                    hUnit[i] = new StringBuilder(256);

                    Int64 pointNum = 0;
                    double vResolution = 0;
                    double vOffset = 0;
                    double hRawResolution = 1;
                    double maxData = 0;
                    double minData = 0;
                    WDFVDataType dataType = WDFVDataType.wdfDataTypeSINT16;
                    wdfResult = (WDFResultKind)FA.API.WdfGetTraceName(handle, i, name[i]);
                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetVUnit(handle, i, blockNo, vUnit[i]);
                    }
                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetHUnit(handle, i, blockNo, hUnit[i]);
                    }

                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        // Prefers the raw horizontal resolution when the loaded API provides that
                        // entry point, and otherwise falls back to the per-trace horizontal
                        // resolution.
                        if (FA.API.WdfGetRawHResolution != null)
                        {
                            wdfResult = (WDFResultKind)FA.API.WdfGetRawHResolution(handle, i, blockNo, ref hRawResolution);
                        }
                        else
                        {
                            wdfResult = (WDFResultKind)FA.API.WdfGetHResolution(handle, i, blockNo, ref hRawResolution);
                        }
                    }
                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetVResolution(handle, i, blockNo, ref vResolution);
                    }
                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetVOffset(handle, i, blockNo, ref vOffset);
                    }
                    
                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetBlockSize64(handle, i, blockNo, ref pointNum);
                    }
                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetVDataType(handle, i, blockNo, ref dataType);
                    }
                    // Max and min are optional entry points; when either is missing, its value
                    // stays 0.
                    if (wdfResult == WDFResultKind.WDF_OK && FA.API.WdfGetVMaxData != null)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetVMaxData(handle, i, blockNo, ref maxData);
                    }
                    if (wdfResult == WDFResultKind.WDF_OK && FA.API.WdfGetVMinData != null)
                    {
                        wdfResult = (WDFResultKind)FA.API.WdfGetVMinData(handle, i, blockNo, ref minData);
                    }

                    if (wdfResult == WDFResultKind.WDF_OK)
                    {
                        // A trace is added only when every call for it succeeded; the point count
                        // and the value range are narrowed to int here.
                        deviceInfo.tagInfos.Add(
                            new WVFTagInfoEx()
                            {
                                name = name[i].ToString(),
                                vResolution = vResolution,
                                vOffset = vOffset,
                                vUnit = vUnit[i].ToString(),
                                blockSize = (int)pointNum,
                                vDataType = MakeVDataTypeString(dataType),
                                hRawResolution = hRawResolution,
                                vMaxData = (int)maxData,
                                vMinData = (int)minData,
                            });
                    }

                    // Once the loop has run at least once, the device horizontal unit is replaced
                    // by that of the first trace, overriding the initial s.
                    deviceInfo.hUnit = hUnit[0].ToString();
                }

                ret = true;
            }
            else
            {
                deviceInfo = null;
            }
            return ret;
        }

        #endregion

        /// <summary>
        /// Maps the native sample type to the WVF type code used in the header and by CalcDataSize;
        /// any other type yields an empty string.
        /// </summary>
        private static string MakeVDataTypeString(WDFVDataType type)
        {
            string ret = "";
            if (type == WDFVDataType.wdfDataTypeSINT16)
            {
                ret = "IS2";
            }
            else if (type == WDFVDataType.wdfDataTypeUINT16)
            {
                ret = "IU2";
            }
            else if (type == WDFVDataType.wdfDataTypeLOGIC16)
            {
                ret = "B16";
            }
            else if (type == WDFVDataType.wdfDataTypeSINT32)
            {
                ret = "IS4";
            }
            else if (type == WDFVDataType.wdfDataTypeUINT32)
            {
                ret = "IU4";
            }
            else if (type == WDFVDataType.wdfDataTypeFLOAT)
            {
                ret = "FS4";
            }
            else if (type == WDFVDataType.wdfDataTypeLOGIC32)
            {
                ret = "B32";
            }
            return ret;
        }

        /// <summary>
        /// Bytes per sample for a type code: 16-bit codes give 2 and 32-bit codes give 4. Anything
        /// else, including an empty code, defaults to 2.
        /// </summary>
        private static int CalcDataSize(string strType)
        {
            int ret = 2;
            if (strType == "IS2" || strType == "IU2" || strType == "B16")
            {
                ret = 2;
            }
            else if (strType == "IS4" || strType == "IU4" || strType == "FS4" || strType == "B32")
            {
                ret = 4;
            }

            return ret;
        }

        /// <summary>
        /// Maps error codes to the user-facing messages shown by ConvertAsync; None and any
        /// unlisted code give an empty string.
        /// </summary>
        private static string MakeErrorString(ConvertErrorCode errorCode)
        {
            string ret = "";
            if (errorCode == ConvertErrorCode.OpenFileFailed)
            {
                ret = "打开数据文件失败。";
            }
            else if (errorCode == ConvertErrorCode.SaveFileFailed)
            {
                ret = "保存数据文件失败。";
            }
            else if (errorCode == ConvertErrorCode.ConvertPartialChannel)
            {
                ret = "由于数据大小超过2G，只有部分通道转换成功。";
            }
            return ret;
        }
    }
}
