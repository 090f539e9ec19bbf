using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// How a test's data is shown: the display groups with their waves, label and time modes,
    /// and the marks made on the data. It travels as bytes between server and clients
    /// (GetBytes/Parse) and is kept in .pts files (Save/Load) and in .ptf data file headers.
    /// </summary>
    [Serializable]
    public class DisplaySetting
    {
        private const int Magic = 0x31535450; // "PTS1"

        public GroupSetting[] groups;
        public LabelMode labelMode = LabelMode.Number;
        /// <summary>Time axis mode (<see cref="TimeMode"/>, <see cref="TgTimeMode"/>).</summary>
        public int timeMode;
        public bool showAlarm;
        public bool autoX;
        public bool autoY;
        public bool dimensionAutoConvert;
        /// <summary>Marks by mark number.</summary>
        public SortedDictionary<int, DataMark> dataMarks = new SortedDictionary<int, DataMark>();

        public DisplaySetting() : this(50, DataHelper.NUM_WavePerGroup)
        {
        }

        public DisplaySetting(int groupNum, int waveNum)
        {
            groups = new GroupSetting[groupNum];
            for (int i = 0; i < groupNum; i++)
            {
                groups[i] = new GroupSetting(waveNum);
            }
        }

        /// <summary>
        /// Resets every group and wave to unused defaults, clears cursors and marks, and sets the
        /// view of every group to start at startDataNo.
        /// </summary>
        public void Initialize(long startDataNo = 0)
        {
            for (int i = 0; i < groups.Length; i++)
            {
                GroupSetting group = new GroupSetting(groups[i].waves.Length);
                group.groupName = string.Format("Group{0:D2}", i + 1);
                group.viewStartDataNo = startDataNo;
                groups[i] = group;
            }
            labelMode = LabelMode.Number;
            timeMode = TimeMode.RealTime;
            showAlarm = false;
            autoX = false;
            autoY = false;
            dimensionAutoConvert = false;
            ResetMarks();
        }

        public void ResetMarks()
        {
            dataMarks = new SortedDictionary<int, DataMark>();
        }

        /// <summary>
        /// Adds a mark and returns its number. A mark whose MarkNo is negative gets the next free
        /// number; one with a number replaces the mark of that number.
        /// </summary>
        public int AddMark(DataMark mark)
        {
            if (mark.MarkNo < 0)
            {
                mark.MarkNo = dataMarks.Count == 0 ? 0 : dataMarks.Keys.Last() + 1;
            }
            dataMarks[mark.MarkNo] = mark;
            return mark.MarkNo;
        }

        /// <summary>
        /// Deletes the marks from startDataNo to endDataNo whose group mask shares a bit with
        /// groupMask; a negative mask on either side stands for all groups.
        /// </summary>
        public void DeleteMark(long groupMask, long startDataNo, long endDataNo)
        {
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, DataMark> pair in dataMarks)
            {
                DataMark mark = pair.Value;
                bool inGroup = groupMask < 0 || mark.groupMask < 0 || (mark.groupMask & groupMask) != 0;
                if (inGroup && mark.dataNo >= startDataNo && mark.dataNo <= endDataNo)
                {
                    keys.Add(pair.Key);
                }
            }
            keys.ForEach(k => dataMarks.Remove(k));
        }

        public int GetMarkNum()
        {
            return dataMarks.Count;
        }

        /// <summary>The index-th mark in mark-number order.</summary>
        public DataMark GetMark(int index)
        {
            return dataMarks.Values.ElementAt(index);
        }

        public static int GetVisibleGroupNum(DisplaySetting setting)
        {
            return setting.groups.Count(g => g.use);
        }

        /// <summary>True when no group is in use.</summary>
        public static bool IsDisplaySettingEmpty(DisplaySetting setting)
        {
            return GetVisibleGroupNum(setting) == 0;
        }

        /// <summary>A deep copy; with isClearMark the copy has no marks.</summary>
        public static DisplaySetting Clone(DisplaySetting setting, bool isClearMark)
        {
            DisplaySetting copy = (DisplaySetting)setting.MemberwiseClone();
            copy.groups = setting.groups.Select(g => g.Copy()).ToArray();
            copy.dataMarks = isClearMark ? new SortedDictionary<int, DataMark>() : new SortedDictionary<int, DataMark>(setting.dataMarks);
            return copy;
        }

        /// <summary>The setting as bytes for Parse; a profile (isProfile) leaves the marks out.</summary>
        public byte[] GetBytes(bool isProfile = false)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8))
                {
                    Write(w, !isProfile);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Takes over a setting made by GetBytes. Groups and waves beyond this setting's size are
        /// dropped. A profile (isProfile) brings the layout only: the marks here are kept.
        /// Returns false, leaving this setting unchanged, when the bytes are not a display setting.
        /// </summary>
        public bool Parse(byte[] data, bool isProfile = false)
        {
            if (data == null)
            {
                return false;
            }
            try
            {
                DisplaySetting read = Clone(this, true);
                using (BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    read.Read(r);
                }
                groups = read.groups;
                labelMode = read.labelMode;
                timeMode = read.timeMode;
                showAlarm = read.showAlarm;
                autoX = read.autoX;
                autoY = read.autoY;
                dimensionAutoConvert = read.dimensionAutoConvert;
                if (!isProfile)
                {
                    dataMarks = read.dataMarks;
                }
                return true;
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is InvalidDataException || ex is IOException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Reads a .pts file written by Save.</summary>
        public bool Load(string path)
        {
            try
            {
                return File.Exists(path) && Parse(File.ReadAllBytes(path));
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

        /// <summary>Writes this setting, marks included, to a .pts file.</summary>
        public bool Save(string path)
        {
            try
            {
                File.WriteAllBytes(path, GetBytes());
                return true;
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

        internal void Write(BinaryWriter w, bool withMarks)
        {
            w.Write(Magic);
            w.Write((int)labelMode);
            w.Write(timeMode);
            w.Write(showAlarm);
            w.Write(autoX);
            w.Write(autoY);
            w.Write(dimensionAutoConvert);
            w.Write(groups.Length);
            foreach (GroupSetting group in groups)
            {
                group.Write(w);
            }
            w.Write(withMarks ? dataMarks.Count : 0);
            foreach (DataMark mark in withMarks ? dataMarks.Values : Enumerable.Empty<DataMark>())
            {
                DataMarkIO.Write(w, mark);
            }
        }

        internal void Read(BinaryReader r)
        {
            if (r.ReadInt32() != Magic)
            {
                throw new InvalidDataException("not a display setting");
            }
            labelMode = (LabelMode)r.ReadInt32();
            timeMode = r.ReadInt32();
            showAlarm = r.ReadBoolean();
            autoX = r.ReadBoolean();
            autoY = r.ReadBoolean();
            dimensionAutoConvert = r.ReadBoolean();
            int groupNum = r.ReadInt32();
            int waveNum = groups.Length > 0 ? groups[0].waves.Length : DataHelper.NUM_WavePerGroup;
            for (int i = 0; i < groupNum; i++)
            {
                GroupSetting group = i < groups.Length ? groups[i] : new GroupSetting(waveNum);
                group.Read(r);
            }
            for (int i = groupNum; i < groups.Length; i++)
            {
                groups[i] = new GroupSetting(waveNum);
            }
            int markNum = r.ReadInt32();
            dataMarks = new SortedDictionary<int, DataMark>();
            for (int i = 0; i < markNum; i++)
            {
                DataMark mark = DataMarkIO.Read(r);
                dataMarks[mark.MarkNo] = mark;
            }
        }
    }

    /// <summary>Binary form of a mark, shared by display settings and data files.</summary>
    internal static class DataMarkIO
    {
        internal static void Write(BinaryWriter w, DataMark mark)
        {
            w.Write(mark.MarkNo);
            w.Write(mark.dataNo);
            w.Write(mark.time.Ticks);
            w.Write(mark.dataTime.Ticks);
            w.Write(mark.groupMask);
            w.Write(mark.label ?? "");
        }

        internal static DataMark Read(BinaryReader r)
        {
            return new DataMark
            {
                MarkNo = r.ReadInt32(),
                dataNo = r.ReadInt64(),
                time = new DateTime(r.ReadInt64()),
                dataTime = new DateTime(r.ReadInt64()),
                groupMask = r.ReadInt64(),
                label = r.ReadString(),
            };
        }
    }
}
