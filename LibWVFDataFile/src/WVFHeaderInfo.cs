using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelviRix.Data.WVFFile
{
    /// <summary>One trace as the header lists it.</summary>
    public class WVFTraceInfo
    {
        public string traceName = "";
        public int blockSize;
        public double vResolution = 1;
        public double vOffset;
        public string vUnit = "";
        public double hResolution = 1;
        public double hOffset;
        public string hUnit = "s";
        public DateTime triggerTime = DateTime.MinValue;
        public short vDecimalPoint;
        /// <summary>Sample type: IS2, IU2, B16 (2 bytes), IS4, IU4, FS4, B32 (4 bytes).</summary>
        public string vDataType = "IS2";
        public int vMaxData;
        public int vMinData;
    }

    /// <summary>A group of traces that share one block layout.</summary>
    public class WVFGroupInfo
    {
        public int traceNum;
        public int blockNum = 1;
        public List<WVFTraceInfo> traces = new List<WVFTraceInfo>();
    }

    public class WVFPublicInfo
    {
        public int groupNum;
        public int traceTotalNum;
    }

    public class WVFPrivateInfo
    {
        /// <summary>Samples of the longest trace.</summary>
        public int stdBlockSize;
        /// <summary>Seconds between samples shared by the file.</summary>
        public double stdHResolution = 1;
        /// <summary>Sample offset of each trace's start.</summary>
        public List<long> startOffsets = new List<long>();
    }

    /// <summary>
    /// The text header (.hdr) of a wave file (.wvf). The data file holds the traces one after
    /// another in header order (group by group), each its blockSize samples of its vDataType, little
    /// endian, from DataOffset on.
    /// </summary>
    /// <remarks>
    /// Layout: a "//YOKOGAWA ASCII FILE FORMAT" line, then sections "$PublicInfo", "$Group1" ...
    /// and "$PrivateInfo"; each line is a key and its values separated by tabs, one value per
    /// trace of the group in group sections.
    /// </remarks>
    public class WVFHeaderInfo
    {
        private const string FirstLine = "//YOKOGAWA ASCII FILE FORMAT";
        private const string DateFormat = "yyyy/MM/dd";
        private const string TimeFormat = "HH:mm:ss.fffffff";

        public WVFPublicInfo publicInfo = new WVFPublicInfo();
        public WVFPrivateInfo privateInfo = new WVFPrivateInfo();
        public List<WVFGroupInfo> groups = new List<WVFGroupInfo>();

        /// <summary>Byte offset of the first trace in the data file.</summary>
        internal long dataOffset;

        /// <summary>Writes the header file (UTF-8 text without a byte order mark); false when it cannot be written.</summary>
        public bool Save(string path)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(FirstLine);
            text.AppendLine("$PublicInfo");
            Line(text, "FormatVersion", "1.11");
            Line(text, "Endian", "Ltl");
            Line(text, "DataFormat", "Trace");
            Line(text, "GroupNumber", publicInfo.groupNum);
            Line(text, "TraceTotalNumber", publicInfo.traceTotalNum);
            Line(text, "DataOffset", dataOffset);
            for (int g = 0; g < groups.Count; g++)
            {
                List<WVFTraceInfo> traces = groups[g].traces;
                text.AppendLine("$Group" + (g + 1));
                Line(text, "TraceNumber", groups[g].traceNum);
                Line(text, "BlockNumber", groups[g].blockNum);
                Line(text, "TraceName", traces.Select(t => t.traceName).ToArray());
                Line(text, "BlockSize", traces.Select(t => (object)t.blockSize).ToArray());
                Line(text, "VResolution", traces.Select(t => (object)t.vResolution).ToArray());
                Line(text, "VOffset", traces.Select(t => (object)t.vOffset).ToArray());
                Line(text, "VDataType", traces.Select(t => t.vDataType).ToArray());
                Line(text, "VUnit", traces.Select(t => t.vUnit).ToArray());
                Line(text, "VMaxData", traces.Select(t => (object)t.vMaxData).ToArray());
                Line(text, "VMinData", traces.Select(t => (object)t.vMinData).ToArray());
                Line(text, "VDecimalPoint", traces.Select(t => (object)t.vDecimalPoint).ToArray());
                Line(text, "HResolution", traces.Select(t => (object)t.hResolution).ToArray());
                Line(text, "HOffset", traces.Select(t => (object)t.hOffset).ToArray());
                Line(text, "HUnit", traces.Select(t => t.hUnit).ToArray());
                Line(text, "Date", traces.Select(t => t.triggerTime.ToString(DateFormat, CultureInfo.InvariantCulture)).ToArray());
                Line(text, "Time", traces.Select(t => t.triggerTime.ToString(TimeFormat, CultureInfo.InvariantCulture)).ToArray());
            }
            text.AppendLine("$PrivateInfo");
            Line(text, "StdBlockSize", privateInfo.stdBlockSize);
            Line(text, "StdHResolution", privateInfo.stdHResolution);
            Line(text, "StartOffset", privateInfo.startOffsets.Select(o => (object)o).ToArray());
            try
            {
                File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Reads a header file; null when it is missing or not a wave header.</summary>
        internal static WVFHeaderInfo Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            WVFHeaderInfo info = new WVFHeaderInfo();
            string section = null;
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length == 0 || !lines[0].StartsWith(FirstLine, StringComparison.Ordinal))
                {
                    return null;
                }
                foreach (string line in lines.Skip(1))
                {
                    if (line.StartsWith("$", StringComparison.Ordinal))
                    {
                        section = line.Trim();
                        if (section.StartsWith("$Group", StringComparison.Ordinal))
                        {
                            info.groups.Add(new WVFGroupInfo());
                        }
                        continue;
                    }
                    string[] items = line.IndexOf('\t') >= 0 ? line.Split('\t') : line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (items.Length < 2 || section == null)
                    {
                        continue;
                    }
                    string[] values = items.Skip(1).ToArray();
                    if (section == "$PublicInfo")
                    {
                        ReadPublic(info, items[0], values[0]);
                    }
                    else if (section == "$PrivateInfo")
                    {
                        ReadPrivate(info, items[0], values);
                    }
                    else if (info.groups.Count > 0)
                    {
                        ReadGroup(info.groups[info.groups.Count - 1], items[0], values);
                    }
                }
            }
            catch (FormatException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            return info.groups.Count > 0 ? info : null;
        }

        private static void ReadPublic(WVFHeaderInfo info, string key, string value)
        {
            switch (key)
            {
                case "GroupNumber": info.publicInfo.groupNum = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "TraceTotalNumber": info.publicInfo.traceTotalNum = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "DataOffset": info.dataOffset = long.Parse(value, CultureInfo.InvariantCulture); break;
            }
        }

        private static void ReadPrivate(WVFHeaderInfo info, string key, string[] values)
        {
            switch (key)
            {
                case "StdBlockSize": info.privateInfo.stdBlockSize = int.Parse(values[0], CultureInfo.InvariantCulture); break;
                case "StdHResolution": info.privateInfo.stdHResolution = Number(values[0]); break;
                case "StartOffset": info.privateInfo.startOffsets = values.Select(v => long.Parse(v, CultureInfo.InvariantCulture)).ToList(); break;
            }
        }

        private static void ReadGroup(WVFGroupInfo group, string key, string[] values)
        {
            if (key == "TraceNumber")
            {
                group.traceNum = int.Parse(values[0], CultureInfo.InvariantCulture);
                for (int i = group.traces.Count; i < group.traceNum; i++)
                {
                    group.traces.Add(new WVFTraceInfo());
                }
                return;
            }
            if (key == "BlockNumber")
            {
                group.blockNum = int.Parse(values[0], CultureInfo.InvariantCulture);
                return;
            }
            for (int i = 0; i < group.traces.Count && i < values.Length; i++)
            {
                WVFTraceInfo t = group.traces[i];
                string v = values[i].Trim();
                switch (key)
                {
                    case "TraceName": t.traceName = v; break;
                    case "BlockSize": t.blockSize = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "VResolution": t.vResolution = Number(v); break;
                    case "VOffset": t.vOffset = Number(v); break;
                    case "VDataType": t.vDataType = v; break;
                    case "VUnit": t.vUnit = v; break;
                    case "VMaxData": t.vMaxData = (int)Number(v); break;
                    case "VMinData": t.vMinData = (int)Number(v); break;
                    case "VDecimalPoint": t.vDecimalPoint = short.Parse(v, CultureInfo.InvariantCulture); break;
                    case "HResolution": t.hResolution = Number(v); break;
                    case "HOffset": t.hOffset = Number(v); break;
                    case "HUnit": t.hUnit = v; break;
                    case "Date": t.triggerTime = DateTime.ParseExact(v, DateFormat, CultureInfo.InvariantCulture) + t.triggerTime.TimeOfDay; break;
                    case "Time": t.triggerTime = t.triggerTime.Date + TimeOfDay(v); break;
                }
            }
        }

        /// <summary>Bytes of one sample of a trace type; unknown types count as 2.</summary>
        internal static int SampleSize(string vDataType)
        {
            switch (vDataType)
            {
                case "IS4": case "IU4": case "FS4": case "B32": return 4;
                default: return 2;
            }
        }

        /// <summary>"HH:mm:ss" with any number of second decimals.</summary>
        private static TimeSpan TimeOfDay(string value)
        {
            string[] parts = value.Split('.');
            TimeSpan time = TimeSpan.ParseExact(parts[0], @"hh\:mm\:ss", CultureInfo.InvariantCulture);
            return parts.Length > 1 ? time.Add(TimeSpan.FromTicks((long)Math.Round(Number("0." + parts[1]) * TimeSpan.TicksPerSecond))) : time;
        }

        private static double Number(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static void Line(StringBuilder text, string key, params object[] values)
        {
            text.Append(key);
            foreach (object value in values)
            {
                text.Append('\t').Append(value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            text.AppendLine();
        }
    }
}
