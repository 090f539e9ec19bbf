using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Data provider backed by a trend data file (.ptf). A writer keeps the newest scans in memory
    /// like <see cref="MemDataProvider"/> and appends them to the file with WriteData; marks made
    /// meanwhile go to a side file (.mrk) with WriteMark and into the data file with
    /// MergeMarkFile. A reader loads the header, ranges of scans and the marks of a file that
    /// another provider (or process) wrote, also while that file is still being written.
    /// </summary>
    /// <remarks>
    /// File layout, little endian:
    /// fixed header (32 bytes): magic "PTF1", version, scan count (long), mark offset (long, 0 when
    /// no marks are merged), mark count (int), header size = offset of the first scan (int);
    /// then start and file guids, origin number, origin time (ticks), interval (seconds), status
    /// flag, scaled flag, scan size, tags, the display setting (length-prefixed bytes, 0 = none)
    /// and, when scaled, gain and offset per tag; then the scans back to back from the origin
    /// number on; then the merged marks. The side mark file holds marks back to back.
    /// </remarks>
    public class FileDataProvider : MemDataProvider
    {
        private const int Magic = 0x31465450; // "PTF1"
        private const int Version = 1;
        private const int PosDataNum = 8;
        private const int PosMarkOffset = 16;
        private const int FixedHeaderSize = 32;

        private readonly bool withDisplaySetting = true;
        private DisplaySetting displaySetting;
        private string filePath;
        private FileStream writer;
        private FileStream reader;
        private int headerSize = -1;
        private long fileOriginNo = -1;
        private long writtenNo = -1;
        private long fileDataNum;
        private readonly List<DataMark> pendingMarks = new List<DataMark>();

        /// <summary>A reader; OpenReader and ReadInfo/ReadMainInfo give it its tags and data.</summary>
        public FileDataProvider()
        {
        }

        /// <summary>
        /// A writer for data from originNo at originTime on, keeping maxDataNum scans in memory.
        /// With withDisplaySetting the file header carries the display setting.
        /// </summary>
        public FileDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum,
            bool dataStatusExist = true, bool scaled = false, bool withDisplaySetting = true, DisplaySetting displaySetting = null)
            : base(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, scaled)
        {
            this.withDisplaySetting = withDisplaySetting;
            this.displaySetting = displaySetting;
            this.fileOriginNo = originNo;
            this.writtenNo = originNo;
        }

        public Guid StartGuid { get; set; }
        public Guid FileGuid { get; set; }

        /// <summary>Number of scans in the file (read from its header, or written so far).</summary>
        public long FileDataNum { get { return fileDataNum; } }

        /// <summary>The display setting of the file header; null when it has none or it was not read.</summary>
        public DisplaySetting DisplaySetting { get { return displaySetting; } }

        #region writer

        public bool OpenWriter(string path)
        {
            CloseWriter();
            try
            {
                writer = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                filePath = path;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                writer = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the file header. Once scans are in the file the header can only be rewritten
        /// at the same size; otherwise this returns false.
        /// </summary>
        public bool WriteInfo()
        {
            if (writer == null)
            {
                return false;
            }
            if (fileOriginNo < 0)
            {
                fileOriginNo = OriginNo;
                writtenNo = fileOriginNo;
            }
            byte[] header = MakeHeader();
            if (fileDataNum > 0 && header.Length != headerSize)
            {
                return false;
            }
            try
            {
                writer.Position = 0;
                writer.Write(header, 0, header.Length);
                writer.Flush();
                headerSize = header.Length;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Appends to the file every scan after the last one written, up to NextNo - 1. Scans that
        /// left the memory before they were written are stored as invalid data.
        /// </summary>
        public bool WriteData()
        {
            if (writer == null)
            {
                return false;
            }
            if (headerSize < 0 && !ReadHeaderSize(writer) && !WriteInfo())
            {
                return false;
            }
            long endNo = NextNo;
            if (writtenNo < fileOriginNo)
            {
                writtenNo = fileOriginNo;
            }
            try
            {
                List<DataMark> merged = ReadMergedMarks(writer);
                int scanSize = GetScanSize();
                byte[] invalid = null;
                writer.Position = headerSize + (writtenNo - fileOriginNo) * scanSize;
                for (long no = writtenNo; no < endNo; no++)
                {
                    byte[] scan = GetScanData(no);
                    if (scan == null)
                    {
                        scan = invalid ?? (invalid = DataProviderHelper.MakeInvalidScanData(this));
                    }
                    writer.Write(scan, 0, scan.Length);
                }
                writtenNo = Math.Max(writtenNo, endNo);
                fileDataNum = writtenNo - fileOriginNo;
                WriteLong(writer, PosDataNum, fileDataNum);
                WriteMarksAtEnd(writer, merged);
                writer.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public override int AppendMark(DataMark mark)
        {
            int index = base.AppendMark(mark);
            lock (sync)
            {
                pendingMarks.Add(mark);
            }
            return index;
        }

        /// <summary>Appends the marks made since the last call to the side mark file.</summary>
        public bool WriteMark()
        {
            if (filePath == null)
            {
                return false;
            }
            List<DataMark> list;
            lock (sync)
            {
                list = new List<DataMark>(pendingMarks);
                pendingMarks.Clear();
            }
            if (list.Count == 0)
            {
                return true;
            }
            try
            {
                using (FileStream stream = new FileStream(MarkFilePath(filePath), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8))
                {
                    list.ForEach(m => DataMarkIO.Write(w, m));
                }
                return true;
            }
            catch (IOException)
            {
                lock (sync)
                {
                    pendingMarks.InsertRange(0, list);
                }
                return false;
            }
        }

        public void CloseWriter()
        {
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
        }

        /// <summary>
        /// Moves the marks of the side mark file (and any not yet written there) into the data
        /// file after its scans and deletes the side file.
        /// </summary>
        public bool MergeMarkFile()
        {
            if (filePath == null || !WriteMark())
            {
                return false;
            }
            string markPath = MarkFilePath(filePath);
            try
            {
                List<DataMark> sideMarks = ReadMarkFile(markPath);
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (!ReadHeaderSize(stream))
                    {
                        return false;
                    }
                    List<DataMark> marks = ReadMergedMarks(stream);
                    marks.AddRange(sideMarks);
                    WriteMarksAtEnd(stream, marks);
                }
                File.Delete(markPath);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        #endregion

        #region reader

        public bool OpenReader(string path)
        {
            CloseReader();
            try
            {
                reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                filePath = path;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                reader = null;
                return false;
            }
        }

        /// <summary>Reads the whole header, display setting included.</summary>
        public bool ReadInfo()
        {
            return ReadMainInfo(true, -1);
        }

        /// <summary>
        /// Reads the header: tags, origin, interval and scan count, and the display setting when
        /// withDisplaySetting is set. The provider is emptied and will keep maxDataNum scans
        /// (all scans of the file when maxDataNum is not positive). False when the file is not a
        /// data file.
        /// </summary>
        public bool ReadMainInfo(bool withDisplaySetting, int maxDataNum)
        {
            if (reader == null)
            {
                return false;
            }
            try
            {
                reader.Position = 0;
                BinaryReader r = new BinaryReader(reader, Encoding.UTF8);
                if (r.ReadInt32() != Magic || r.ReadInt32() != Version)
                {
                    return false;
                }
                long dataNum = r.ReadInt64();
                long markOffset = r.ReadInt64();
                r.ReadInt32();
                int size = r.ReadInt32();
                Guid startGuid = new Guid(r.ReadBytes(16));
                Guid fileGuid = new Guid(r.ReadBytes(16));
                long originNo = r.ReadInt64();
                DateTime originTime = new DateTime(r.ReadInt64());
                double interval = r.ReadDouble();
                bool statusExist = r.ReadBoolean();
                bool isScaled = r.ReadBoolean();
                int scanSize = r.ReadInt32();
                int tagNum = r.ReadInt32();
                List<TagInfo> fileTags = new List<TagInfo>();
                for (int i = 0; i < tagNum; i++)
                {
                    fileTags.Add(TagInfoIO.Read(r));
                }
                int settingLength = r.ReadInt32();
                byte[] settingBytes = r.ReadBytes(settingLength);
                List<double> fileGains = null;
                List<double> fileOffsets = null;
                if (isScaled)
                {
                    fileGains = new List<double>();
                    fileOffsets = new List<double>();
                    for (int i = 0; i < tagNum; i++)
                    {
                        fileGains.Add(r.ReadDouble());
                        fileOffsets.Add(r.ReadDouble());
                    }
                }

                // A file cut short (a writer that stopped mid-scan) counts only its whole scans.
                long room = ((markOffset > 0 ? markOffset : reader.Length) - size) / Math.Max(scanSize, 1);
                dataNum = Math.Max(0, Math.Min(dataNum, room));

                int capacity = maxDataNum > 0 ? maxDataNum : (int)Math.Min(Math.Max(dataNum, 1), int.MaxValue);
                Setup(fileTags, originNo, originTime, interval, capacity, statusExist, isScaled, fileGains, fileOffsets);
                if (GetScanSize() != scanSize)
                {
                    return false;
                }
                StartGuid = startGuid;
                FileGuid = fileGuid;
                headerSize = size;
                fileOriginNo = originNo;
                writtenNo = originNo + dataNum;
                fileDataNum = dataNum;
                if (withDisplaySetting && settingLength > 0)
                {
                    DisplaySetting setting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
                    displaySetting = setting.Parse(settingBytes) ? setting : null;
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the scans from startNo to endNo (-1: the last one) into the provider. False when
        /// startNo lies outside the file's data.
        /// </summary>
        public bool ReadData(long startNo, long endNo = -1)
        {
            byte[] data = null;
            long lastNo = fileOriginNo + fileDataNum - 1;
            if (headerSize < 0 || startNo < fileOriginNo || startNo > lastNo + 1)
            {
                return false;
            }
            if (startNo == lastNo + 1 && endNo < 0)
            {
                // Everything from the end on: there is nothing (more) to load.
                return true;
            }
            if (!ReadData(ref startNo, ref endNo, ref data))
            {
                return false;
            }
            AppendData(startNo, data);
            return true;
        }

        /// <summary>
        /// Reads the scans from startNo to endNo (-1: the last one) back to back. The range is
        /// clipped to the file's data and startNo/endNo are set to the range read. False when
        /// nothing of the range is in the file.
        /// </summary>
        public bool ReadData(ref long startNo, ref long endNo, ref byte[] data)
        {
            if (reader == null || headerSize < 0)
            {
                return false;
            }
            long lastNo = fileOriginNo + fileDataNum - 1;
            if (startNo < fileOriginNo)
            {
                startNo = fileOriginNo;
            }
            if (endNo < 0 || endNo > lastNo)
            {
                endNo = lastNo;
            }
            if (startNo > endNo)
            {
                return false;
            }
            try
            {
                int scanSize = GetScanSize();
                byte[] buffer = new byte[(endNo - startNo + 1) * scanSize];
                reader.Position = headerSize + (startNo - fileOriginNo) * scanSize;
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = reader.Read(buffer, read, buffer.Length - read);
                    if (n <= 0)
                    {
                        return false;
                    }
                    read += n;
                }
                data = buffer;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the marks from index startIndex to endIndex (-1: the last one): those merged into
        /// the file, then those still in its side mark file. They become the provider's marks.
        /// </summary>
        public bool ReadMark(int startIndex, int endIndex)
        {
            if (reader == null || headerSize < 0)
            {
                return false;
            }
            try
            {
                List<DataMark> all = ReadMergedMarks(reader);
                all.AddRange(ReadMarkFile(MarkFilePath(filePath)));
                if (endIndex < 0 || endIndex >= all.Count)
                {
                    endIndex = all.Count - 1;
                }
                startIndex = Math.Max(0, startIndex);
                lock (sync)
                {
                    marks = startIndex <= endIndex ? all.GetRange(startIndex, endIndex - startIndex + 1) : new List<DataMark>();
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void CloseReader()
        {
            if (reader != null)
            {
                reader.Dispose();
                reader = null;
            }
        }

        /// <summary>Scan count, interval and the times of the first and last scan of the file.</summary>
        public bool ReadDataFileInfo(ref int dataNum, ref double interval, ref DateTime startTime, ref DateTime endTime)
        {
            if (!ReadMainInfo(false, 1))
            {
                return false;
            }
            dataNum = (int)fileDataNum;
            interval = Interval;
            startTime = TimeOf(fileOriginNo);
            endTime = TimeOf(fileOriginNo + Math.Max(fileDataNum - 1, 0));
            return true;
        }

        #endregion

        private static string MarkFilePath(string path)
        {
            return Path.ChangeExtension(path, ".mrk");
        }

        private byte[] MakeHeader()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8))
                {
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(fileDataNum);
                    w.Write(0L);
                    w.Write(0);
                    w.Write(0);
                    w.Write(StartGuid.ToByteArray());
                    w.Write(FileGuid.ToByteArray());
                    w.Write(fileOriginNo);
                    w.Write(TimeOf(fileOriginNo).Ticks);
                    w.Write(Interval);
                    w.Write(dataStatusExist);
                    w.Write(scaled);
                    w.Write(GetScanSize());
                    w.Write(tags.Count);
                    tags.ForEach(t => TagInfoIO.Write(w, t));
                    byte[] setting = withDisplaySetting && displaySetting != null ? displaySetting.GetBytes() : new byte[0];
                    w.Write(setting.Length);
                    w.Write(setting);
                    if (scaled)
                    {
                        for (int i = 0; i < tags.Count; i++)
                        {
                            w.Write(gains != null && i < gains.Count ? gains[i] : 1.0);
                            w.Write(offsets != null && i < offsets.Count ? offsets[i] : 0.0);
                        }
                    }
                }
                byte[] header = stream.ToArray();
                BitConverter.GetBytes(header.Length).CopyTo(header, 28);
                return header;
            }
        }

        /// <summary>Takes header size and scan count from an existing file header.</summary>
        private bool ReadHeaderSize(FileStream stream)
        {
            if (stream.Length < FixedHeaderSize)
            {
                return false;
            }
            byte[] head = new byte[FixedHeaderSize];
            stream.Position = 0;
            if (stream.Read(head, 0, head.Length) != head.Length || BitConverter.ToInt32(head, 0) != Magic)
            {
                return false;
            }
            headerSize = BitConverter.ToInt32(head, 28);
            fileDataNum = BitConverter.ToInt64(head, PosDataNum);
            return true;
        }

        /// <summary>The marks merged into the file, from its current header.</summary>
        private static List<DataMark> ReadMergedMarks(FileStream stream)
        {
            List<DataMark> list = new List<DataMark>();
            byte[] head = new byte[FixedHeaderSize];
            stream.Position = 0;
            if (stream.Read(head, 0, head.Length) != head.Length)
            {
                return list;
            }
            long offset = BitConverter.ToInt64(head, PosMarkOffset);
            int num = BitConverter.ToInt32(head, 24);
            if (offset > 0)
            {
                stream.Position = offset;
                BinaryReader r = new BinaryReader(stream, Encoding.UTF8);
                for (int i = 0; i < num; i++)
                {
                    list.Add(DataMarkIO.Read(r));
                }
            }
            return list;
        }

        /// <summary>Writes the marks after the file's scans, records them in the header and cuts the rest.</summary>
        private void WriteMarksAtEnd(FileStream stream, List<DataMark> list)
        {
            byte[] head = new byte[FixedHeaderSize];
            stream.Position = 0;
            stream.Read(head, 0, head.Length);
            int size = BitConverter.ToInt32(head, 28);
            long dataNum = BitConverter.ToInt64(head, PosDataNum);
            long end = size + dataNum * GetScanSizeFromFile(stream, size, dataNum);
            long offset = 0;
            if (list.Count > 0)
            {
                offset = end;
                stream.Position = end;
                BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8);
                list.ForEach(m => DataMarkIO.Write(w, m));
                w.Flush();
                end = stream.Position;
            }
            stream.SetLength(end);
            WriteLong(stream, PosMarkOffset, offset);
            stream.Position = 24;
            stream.Write(BitConverter.GetBytes(list.Count), 0, 4);
        }

        /// <summary>Scan size written in the file header (the provider's own when it has tags).</summary>
        private int GetScanSizeFromFile(FileStream stream, int size, long dataNum)
        {
            if (TagNum > 0)
            {
                return GetScanSize();
            }
            // Position of the scan size: fixed header, two guids, origin no, origin time, interval, two flags.
            stream.Position = FixedHeaderSize + 16 + 16 + 8 + 8 + 8 + 1 + 1;
            byte[] b = new byte[4];
            stream.Read(b, 0, 4);
            return BitConverter.ToInt32(b, 0);
        }

        private static void WriteLong(FileStream stream, long position, long value)
        {
            stream.Position = position;
            stream.Write(BitConverter.GetBytes(value), 0, 8);
        }

        private static List<DataMark> ReadMarkFile(string path)
        {
            List<DataMark> list = new List<DataMark>();
            if (!File.Exists(path))
            {
                return list;
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                BinaryReader r = new BinaryReader(stream, Encoding.UTF8);
                while (stream.Position < stream.Length)
                {
                    try
                    {
                        list.Add(DataMarkIO.Read(r));
                    }
                    catch (EndOfStreamException)
                    {
                        // A mark still being written.
                        break;
                    }
                }
            }
            return list;
        }
    }
}
