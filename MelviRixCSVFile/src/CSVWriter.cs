using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;

namespace MelviRix.Data.CSVFile
{
    /// <summary>What the file header of a CSV export tells.</summary>
    public class CSVFileSetting
    {
        public DateTime StartTime;
        public DateTime EndTime;
        public string StartUser = "";
        public string StopUser = "";
        /// <summary>Rows the export writes; null: the number WriteHeader is given.</summary>
        public int? dataNum;
        /// <summary>Seconds between rows; null: the provider's interval.</summary>
        public double? Interval;
    }

    /// <summary>One exported column: a display group's wave showing the tag of logical channel Channel.</summary>
    public class ExportSetting
    {
        public string GroupName = "";
        /// <summary>Index of the wave in its group.</summary>
        public int Index;
        /// <summary>Logical channel number (TagInfo.channelInfo.no) of the exported tag.</summary>
        public int Channel;
    }

    /// <summary>
    /// Writes data of a provider as CSV (UTF-8): when FileHeaderOutput, the file header (software,
    /// version, start and end time, users, row count, interval) and an empty line; then the rows
    /// Group, Tag, Comment and Unit over the exported columns; then one row per exported scan:
    /// data number, time and each column's value (or its status label). With AlarmDataOutput each
    /// value is followed by a column with the labels of the alarms that scan has on.
    /// </summary>
    public class CSVWriter
    {
        private readonly CSVFileSetting setting;
        private StreamWriter writer;
        private string timeFormat = "yyyy/MM/dd HH:mm:ss.fff";

        public CSVWriter(CSVFileSetting setting)
        {
            this.setting = setting ?? new CSVFileSetting();
            SoftwareName = "";
            SoftwareVersion = "";
            FileHeaderOutput = true;
        }

        public string SoftwareName { get; set; }
        public string SoftwareVersion { get; set; }
        /// <summary>Whether the file header comes before the column rows.</summary>
        public bool FileHeaderOutput { get; set; }
        /// <summary>Whether each value has an alarm column.</summary>
        public bool AlarmDataOutput { get; set; }

        /// <summary>Creates (or replaces) the file; throws when it cannot be written.</summary>
        public void Open(string path)
        {
            Close();
            writer = new StreamWriter(path, false, new UTF8Encoding(true));
            writer.NewLine = "\r\n";
        }

        public void WriteHeader(IDataProvider provider, long dataNum, List<ExportSetting> exports)
        {
            if (provider.Interval < 0.001)
            {
                timeFormat = "yyyy/MM/dd HH:mm:ss.ffffff";
            }
            if (FileHeaderOutput)
            {
                Row("Software", SoftwareName);
                Row("Version", SoftwareVersion);
                Row("StartTime", setting.StartTime.ToString(timeFormat, CultureInfo.InvariantCulture));
                Row("EndTime", setting.EndTime.ToString(timeFormat, CultureInfo.InvariantCulture));
                Row("StartUser", setting.StartUser);
                Row("StopUser", setting.StopUser);
                Row("DataNum", (setting.dataNum ?? dataNum).ToString(CultureInfo.InvariantCulture));
                Row("Interval(s)", (setting.Interval ?? provider.Interval).ToString("R", CultureInfo.InvariantCulture));
                writer.WriteLine();
            }
            List<TagInfo> tags = exports.Select(e => FindTag(provider, e)).Select(i => i < 0 ? null : provider.Tags[i]).ToList();
            ColumnRow("Group", exports.Select(e => e.GroupName), "");
            ColumnRow("Tag", tags.Select(t => t == null ? "" : t.tagNo), "Alarm");
            ColumnRow("Comment", tags.Select(t => t == null ? "" : t.tagComment), "");
            ColumnRow("Unit", tags.Select(t => t == null || t.channelInfo == null ? "" : t.channelInfo.unit), "");
        }

        /// <summary>The row of one scan.</summary>
        public void AppendOneData(IDataProvider provider, long dataNo, List<ExportSetting> exports)
        {
            DateTime time;
            provider.GetTime(dataNo, out time);
            List<string> cells = new List<string>
            {
                dataNo.ToString(CultureInfo.InvariantCulture),
                time.ToString(timeFormat, CultureInfo.InvariantCulture),
            };
            foreach (ExportSetting export in exports)
            {
                int index = FindTag(provider, export);
                string value = "";
                string alarms = "";
                if (index >= 0)
                {
                    double v;
                    DataStatus status;
                    byte alarm;
                    provider.GetData(index, dataNo, out v, out status, out alarm);
                    TagInfo tag = provider.Tags[index];
                    value = status == DataStatus.DataValid
                        ? v.ToString("F" + Math.Max(0, Math.Min(15, (int)tag.decimalPoint)), CultureInfo.InvariantCulture)
                        : DataStatusHelper.GetStatusLabel(status);
                    alarms = AlarmLabels(tag, alarm);
                }
                cells.Add(value);
                if (AlarmDataOutput)
                {
                    cells.Add(alarms);
                }
            }
            writer.WriteLine(string.Join(",", cells.Select(Quote)));
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
        }

        /// <summary>Index of the tag of the export's logical channel; -1 when the provider has none.</summary>
        private static int FindTag(IDataProvider provider, ExportSetting export)
        {
            return provider.Tags.FindIndex(t => t.channelInfo != null && t.channelInfo.no == export.Channel);
        }

        /// <summary>Labels of the alarm slots whose bit is on, separated by "/".</summary>
        private static string AlarmLabels(TagInfo tag, byte alarm)
        {
            List<string> labels = new List<string>();
            for (int i = 0; i < ChannelInfo.NUM_Alarm; i++)
            {
                if ((alarm & (1 << i)) != 0 && tag.channelInfo != null && tag.channelInfo.alarmTypes != null && i < tag.channelInfo.alarmTypes.Length)
                {
                    labels.Add(AlarmHelper.GetAlarmTypeLable((AlarmType)tag.channelInfo.alarmTypes[i]));
                }
            }
            return string.Join("/", labels.Where(l => l.Length > 0));
        }

        private void Row(string name, string value)
        {
            writer.WriteLine(Quote(name) + "," + Quote(value));
        }

        /// <summary>A layout row: its name, an empty time column, then one cell per column (and alarm column).</summary>
        private void ColumnRow(string name, IEnumerable<string> values, string alarmCell)
        {
            List<string> cells = new List<string> { name, "" };
            foreach (string value in values)
            {
                cells.Add(value);
                if (AlarmDataOutput)
                {
                    cells.Add(alarmCell);
                }
            }
            writer.WriteLine(string.Join(",", cells.Select(Quote)));
        }

        private static string Quote(string cell)
        {
            cell = cell ?? "";
            return cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
        }
    }
}
