using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelviRix.Data.WVFFile
{
    /// <summary>
    /// Reads a wave file: the header (.hdr beside the .wvf of the path) with ReadHeader, then the
    /// raw samples of one trace at a time with ReadData.
    /// </summary>
    public class WVFDataFileReader
    {
        private string path;
        private WVFHeaderInfo header;
        private List<WVFTraceInfo> traces = new List<WVFTraceInfo>();
        private List<long> traceOffsets = new List<long>();

        /// <summary>A reader of the wave file at path (the .wvf; null to set it later with SetPath).</summary>
        public WVFDataFileReader(string path)
        {
            SetPath(path);
        }

        public void SetPath(string path)
        {
            this.path = path;
            header = null;
            traces.Clear();
            traceOffsets.Clear();
        }

        /// <summary>Reads the header; false when it is missing or not a wave header.</summary>
        public bool ReadHeader()
        {
            traces.Clear();
            traceOffsets.Clear();
            header = string.IsNullOrEmpty(path) ? null : WVFHeaderInfo.Load(Path.ChangeExtension(path, ".hdr"));
            if (header == null)
            {
                return false;
            }
            long offset = header.dataOffset;
            foreach (WVFGroupInfo group in header.groups)
            {
                foreach (WVFTraceInfo trace in group.traces)
                {
                    traces.Add(trace);
                    traceOffsets.Add(offset);
                    offset += (long)group.blockNum * trace.blockSize * WVFHeaderInfo.SampleSize(trace.vDataType);
                }
            }
            return traces.Count > 0;
        }

        /// <summary>The traces and time base of the header read; false before ReadHeader succeeded.</summary>
        public bool GetDeviceInfo(out WVFDeviceInfo deviceInfo)
        {
            deviceInfo = null;
            if (traces.Count == 0)
            {
                return false;
            }
            WVFTraceInfo first = traces[0];
            deviceInfo = new WVFDeviceInfo()
            {
                hResolution = header.privateInfo.stdHResolution > 0 ? header.privateInfo.stdHResolution : first.hResolution,
                hOffset = first.hOffset,
                hUnit = first.hUnit,
                triggerTime = first.triggerTime,
                tagInfos = traces.Select(MakeTagInfo).ToList(),
            };
            return true;
        }

        /// <summary>The trace at index; tagInfo stays as it is and false is returned when there is none.</summary>
        public bool GetTagInfo(int index, ref WVFTagInfo tagInfo)
        {
            if (index < 0 || index >= traces.Count)
            {
                return false;
            }
            tagInfo = MakeTagInfo(traces[index]);
            return true;
        }

        /// <summary>Sample type (VDataType) of the trace at index.</summary>
        internal string GetDataType(int index)
        {
            return traces[index].vDataType;
        }

        /// <summary>
        /// Raw samples startNo, startNo + 1, ... of one trace (num of them, fewer at the trace's end;
        /// a negative num reads to the end). False when the header is not read, the trace or
        /// startNo is out of range, or the data file is missing or shorter than its header says.
        /// </summary>
        public bool ReadData(int index, long startNo, int num, out int readNum, out byte[] data)
        {
            readNum = 0;
            data = null;
            if (index < 0 || index >= traces.Count || startNo < 0 || startNo > traces[index].blockSize)
            {
                return false;
            }
            long rest = traces[index].blockSize - startNo;
            int count = (int)(num < 0 || num > rest ? rest : num);
            int size = WVFHeaderInfo.SampleSize(traces[index].vDataType);
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long position = traceOffsets[index] + startNo * size;
                    if (fs.Length < position + (long)count * size)
                    {
                        return false;
                    }
                    fs.Seek(position, SeekOrigin.Begin);
                    byte[] buffer = new byte[(long)count * size];
                    int read = 0;
                    while (read < buffer.Length)
                    {
                        int n = fs.Read(buffer, read, buffer.Length - read);
                        if (n <= 0)
                        {
                            return false;
                        }
                        read += n;
                    }
                    data = buffer;
                    readNum = count;
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static WVFTagInfo MakeTagInfo(WVFTraceInfo trace)
        {
            return new WVFTagInfo()
            {
                name = trace.traceName,
                blockSize = trace.blockSize,
                vResolution = trace.vResolution,
                vOffset = trace.vOffset,
                vUnit = trace.vUnit,
                vDecimalPoint = trace.vDecimalPoint,
            };
        }
    }
}
