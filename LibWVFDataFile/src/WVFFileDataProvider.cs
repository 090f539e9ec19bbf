using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.WVFFile
{
    /// <summary>
    /// Wave data (raw 2-byte samples per tag, scaled by each tag's scale and offset) held in memory
    /// like <see cref="MemDataProvider"/>, read from a wave file (ReadInfo, ReadData) or recorded
    /// into one: between OpenWriter and CloseWriter each tag's samples also go to a work file of
    /// their own, and CloseWriter joins them tag after tag into the .wvf and writes its .hdr.
    /// </summary>
    public class WVFFileDataProvider : MemDataProvider
    {
        private const string SampleType = "IS2";
        private const int SampleSize = 2;

        private readonly object writerSync = new object();
        private long fileOriginNo = -1;
        private DateTime fileOriginTime = DateTime.MinValue;
        private long fileDataNum;
        private string filePath;
        private string[] workPaths;
        private FileStream[] workFiles;
        private long[] workCounts;

        /// <summary>A reader; ReadInfo gives it its tags and ReadData its samples.</summary>
        public WVFFileDataProvider()
        {
        }

        /// <summary>
        /// Wave data from originNo at originTime on, keeping the newest maxDataNum samples of each
        /// tag in memory (at most <see cref="MemDataProvider.MaxWaveDataNum"/>); a raw sample v of
        /// tag i stands for v × chScales[i] + chOffsets[i].
        /// </summary>
        public WVFFileDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum,
            List<double> chScales, List<double> chOffsets)
            : base(tags, originNo, originTime, interval, Capacity(maxDataNum), false, true, chScales, chOffsets)
        {
            fileOriginNo = originNo;
            fileOriginTime = originTime;
        }

        /// <summary>Samples per tag in the file: read from its header, or written so far.</summary>
        public long FileDataNum
        {
            get
            {
                lock (writerSync)
                {
                    return workCounts != null ? workCounts.Max() : fileDataNum;
                }
            }
        }

        #region reader

        /// <summary>
        /// Takes tags, time base and scaling from the header of the wave file at path (the .wvf);
        /// false when the header is missing or unreadable or a trace does not hold 2-byte samples.
        /// </summary>
        public bool ReadInfo(string path)
        {
            WVFDataFileReader reader = new WVFDataFileReader(path);
            WVFDeviceInfo devInfo;
            if (!reader.ReadHeader() || !reader.GetDeviceInfo(out devInfo))
            {
                return false;
            }
            for (int i = 0; i < devInfo.tagInfos.Count; i++)
            {
                if (WVFHeaderInfo.SampleSize(reader.GetDataType(i)) != SampleSize)
                {
                    return false;
                }
            }
            List<TagInfo> tags = devInfo.tagInfos.Select(MakeTag).ToList();
            int dataNum = devInfo.tagInfos.Max(t => t.blockSize);
            Setup(tags, 0, devInfo.triggerTime, devInfo.hResolution, dataNum, false, true,
                devInfo.tagInfos.Select(t => t.vResolution).ToList(), devInfo.tagInfos.Select(t => t.vOffset).ToList());
            lock (writerSync)
            {
                filePath = path;
                fileOriginNo = 0;
                fileOriginTime = devInfo.triggerTime;
                fileDataNum = dataNum;
            }
            return true;
        }

        /// <summary>
        /// Loads num samples of every tag from startNo on (a negative num: to the end) from the file
        /// ReadInfo read; false when the data file is missing or shorter than its header says.
        /// </summary>
        public bool ReadData(long startNo, int num)
        {
            WVFDataFileReader reader = new WVFDataFileReader(filePath);
            if (!reader.ReadHeader())
            {
                return false;
            }
            for (int i = 0; i < TagNum; i++)
            {
                int readNum;
                byte[] data;
                if (!reader.ReadData(i, startNo, num, out readNum, out data))
                {
                    return false;
                }
                base.AppendData(i, startNo, data);
            }
            return true;
        }

        #endregion

        #region writer

        /// <summary>
        /// Starts recording into the wave file at path; the tags' work files are made in
        /// workFolder. Throws when a work file cannot be made.
        /// </summary>
        public void OpenWriter(string path, string workFolder)
        {
            CloseWriter();
            lock (writerSync)
            {
                Directory.CreateDirectory(workFolder);
                filePath = path;
                workPaths = new string[TagNum];
                workFiles = new FileStream[TagNum];
                workCounts = new long[TagNum];
                try
                {
                    for (int i = 0; i < TagNum; i++)
                    {
                        workPaths[i] = Path.Combine(workFolder, Path.GetFileNameWithoutExtension(path) + "_" + i + ".tmp");
                        workFiles[i] = new FileStream(workPaths[i], FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    }
                }
                catch
                {
                    DropWorkFiles();
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes one tag's raw samples from dataNo on; while a writer is open they also go to the
        /// file at their place from the provider's first data number on.
        /// </summary>
        public override void AppendData(int tagIndex, long dataNo, byte[] data)
        {
            base.AppendData(tagIndex, dataNo, data);
            if (data == null)
            {
                return;
            }
            lock (writerSync)
            {
                if (workFiles == null)
                {
                    return;
                }
                if (fileOriginNo < 0)
                {
                    fileOriginNo = dataNo;
                    fileOriginTime = OriginTime;
                }
                long index = dataNo - fileOriginNo;
                if (index < 0)
                {
                    return;
                }
                FileStream fs = workFiles[tagIndex];
                fs.Seek(index * SampleSize, SeekOrigin.Begin);
                fs.Write(data, 0, data.Length);
                workCounts[tagIndex] = Math.Max(workCounts[tagIndex], index + data.Length / SampleSize);
            }
        }

        /// <summary>
        /// Ends recording: joins the tags' samples, tag after tag and each padded to the longest,
        /// into the .wvf, writes its .hdr and deletes the work files. Does nothing without a writer.
        /// </summary>
        public void CloseWriter()
        {
            lock (writerSync)
            {
                if (workFiles == null)
                {
                    return;
                }
                long blockSize = workCounts.Length > 0 ? workCounts.Max() : 0;
                try
                {
                    using (FileStream wvf = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        foreach (FileStream work in workFiles)
                        {
                            work.SetLength(blockSize * SampleSize);
                            work.Seek(0, SeekOrigin.Begin);
                            work.CopyTo(wvf);
                        }
                    }
                    if (!MakeHeader((int)blockSize).Save(Path.ChangeExtension(filePath, ".hdr")))
                    {
                        throw new IOException("Cannot write the header of " + filePath);
                    }
                    fileDataNum = blockSize;
                }
                finally
                {
                    DropWorkFiles();
                }
            }
        }

        private WVFHeaderInfo MakeHeader(int blockSize)
        {
            WVFHeaderInfo header = new WVFHeaderInfo();
            header.publicInfo.traceTotalNum = TagNum;
            header.privateInfo.stdBlockSize = blockSize;
            header.privateInfo.stdHResolution = Interval;
            WVFGroupInfo group = null;
            for (int i = 0; i < TagNum; i++)
            {
                // Four traces to a group, as the header of a converted recorder file has them.
                if (group == null || group.traceNum == 4)
                {
                    group = new WVFGroupInfo();
                    header.groups.Add(group);
                }
                TagInfo tag = Tags[i];
                group.traces.Add(new WVFTraceInfo()
                {
                    traceName = tag.tagNo,
                    blockSize = blockSize,
                    vResolution = gains != null && i < gains.Count ? gains[i] : 1.0,
                    vOffset = offsets != null && i < offsets.Count ? offsets[i] : 0.0,
                    vUnit = tag.channelInfo != null ? tag.channelInfo.unit : "",
                    hResolution = Interval,
                    triggerTime = fileOriginTime,
                    vDecimalPoint = tag.decimalPoint,
                    vDataType = SampleType,
                    vMaxData = short.MaxValue,
                    vMinData = short.MinValue,
                });
                group.traceNum++;
                header.privateInfo.startOffsets.Add(0);
            }
            header.publicInfo.groupNum = header.groups.Count;
            return header;
        }

        private void DropWorkFiles()
        {
            for (int i = 0; i < workFiles.Length; i++)
            {
                if (workFiles[i] != null)
                {
                    workFiles[i].Dispose();
                    File.Delete(workPaths[i]);
                }
            }
            workFiles = null;
            workPaths = null;
            workCounts = null;
        }

        #endregion

        private static int Capacity(int maxDataNum)
        {
            CheckMaxDataNum(ref maxDataNum, true);
            return maxDataNum;
        }

        /// <summary>A trace as a wave tag: a real-time float named after the trace.</summary>
        private static TagInfo MakeTag(WVFTagInfo wtag, int index)
        {
            return new TagInfo()
            {
                index = (short)index,
                devIndex = 0,
                devChNo = (short)(index + 1),
                dataType = WVFDataType.SINGLE,
                decimalPoint = wtag.vDecimalPoint,
                tagNo = wtag.name,
                tagComment = wtag.name,
                channelInfo = new ChannelInfo()
                {
                    no = index + 1,
                    type = WVFDataType.SINGLE,
                    decimalPoint = wtag.vDecimalPoint,
                    min = -30000,
                    max = 30000,
                    tagNo = wtag.name,
                    tagComment = wtag.name,
                    unit = wtag.vUnit,
                },
            };
        }
    }
}
