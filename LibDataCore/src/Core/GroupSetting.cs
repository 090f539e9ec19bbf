using System;
using System.Drawing;
using System.IO;

namespace MelviRix.Data.Core
{
    /// <summary>Y axis of one wave: number, kind, title and the four trip lines.</summary>
    [Serializable]
    public class AxisSetting
    {
        /// <summary>
        /// Arrays are sized by this and Write/Read loop over it, so changing it changes the stored
        /// layout.
        /// </summary>
        public const int NUM_Trip = 4;

        public short no;
        public AxisType type = AxisType.Linear;
        public TitleMode titleMode = TitleMode.Auto;
        public string title = "";
        public bool[] tripUse = new bool[NUM_Trip];
        public double[] tripValue = new double[NUM_Trip];
        public Color[] tripColor = new Color[NUM_Trip];
        /// <summary>Channel whose axis is drawn in front; -1 none.</summary>
        public int frontChNo = -1;
        public bool gridUse;
        public double gridValue = 1;

        internal AxisSetting Copy()
        {
            // MemberwiseClone shares the arrays; cloning them keeps edits to a copy from reaching
            // the original.
            AxisSetting a = (AxisSetting)MemberwiseClone();
            a.tripUse = (bool[])tripUse.Clone();
            a.tripValue = (double[])tripValue.Clone();
            a.tripColor = (Color[])tripColor.Clone();
            return a;
        }

        /// <summary>
        /// Field order here is the stored format. Read must follow it exactly, or every later field
        /// is misread.
        /// </summary>
        internal void Write(BinaryWriter w)
        {
            w.Write(no);
            w.Write((int)type);
            w.Write((int)titleMode);
            // BinaryWriter throws on a null string, so null is stored as an empty title.
            w.Write(title ?? "");
            for (int i = 0; i < NUM_Trip; i++)
            {
                w.Write(tripUse[i]);
                w.Write(tripValue[i]);
                // Only the ARGB value is stored. A named colour such as Color.Red reads back
                // unnamed and no longer compares equal to Color.Red.
                w.Write(tripColor[i].ToArgb());
            }
            w.Write(frontChNo);
            w.Write(gridUse);
            w.Write(gridValue);
        }

        internal void Read(BinaryReader r)
        {
            no = r.ReadInt16();
            // Enum values are cast without range checks.
            type = (AxisType)r.ReadInt32();
            titleMode = (TitleMode)r.ReadInt32();
            title = r.ReadString();
            for (int i = 0; i < NUM_Trip; i++)
            {
                // Read fills the existing arrays in place, so they must hold NUM_Trip entries.
                tripUse[i] = r.ReadBoolean();
                tripValue[i] = r.ReadDouble();
                tripColor[i] = Color.FromArgb(r.ReadInt32());
            }
            frontChNo = r.ReadInt32();
            gridUse = r.ReadBoolean();
            gridValue = r.ReadDouble();
        }
    }

    /// <summary>
    /// One wave of a display group: which channel it shows (logicalChNo = the tag's
    /// channelInfo.no, -1 none), its scale, zone, number format, meter and Y axis.
    /// </summary>
    [Serializable]
    public class WaveSetting
    {
        public bool use;
        public short index;
        /// <summary>
        /// -1 means no channel; GetValidUsedWaveNum counts only waves with a channel of 0 or more.
        /// </summary>
        public long logicalChNo = -1;
        public double scaleMin;
        public double scaleMax = 100;
        /// <summary>Zone of the wave in percent of the group's height.</summary>
        public double zoneMin;
        public double zoneMax = 100;
        public DigitFormat format = DigitFormat.EngineeringNotation;
        public MeterType meterType = MeterType.Normal;
        public Color color;
        public AxisSetting yAxis = new AxisSetting();

        internal WaveSetting Copy()
        {
            WaveSetting w = (WaveSetting)MemberwiseClone();
            // Color is a struct and copies with the clone, but yAxis is a reference and needs its
            // own copy.
            w.yAxis = yAxis.Copy();
            return w;
        }

        internal void Write(BinaryWriter w)
        {
            w.Write(use);
            w.Write(index);
            w.Write(logicalChNo);
            w.Write(scaleMin);
            w.Write(scaleMax);
            w.Write(zoneMin);
            w.Write(zoneMax);
            w.Write((int)format);
            w.Write((int)meterType);
            w.Write(color.ToArgb());
            yAxis.Write(w);
        }

        internal void Read(BinaryReader r)
        {
            use = r.ReadBoolean();
            index = r.ReadInt16();
            logicalChNo = r.ReadInt64();
            scaleMin = r.ReadDouble();
            scaleMax = r.ReadDouble();
            zoneMin = r.ReadDouble();
            zoneMax = r.ReadDouble();
            format = (DigitFormat)r.ReadInt32();
            meterType = (MeterType)r.ReadInt32();
            color = Color.FromArgb(r.ReadInt32());
            yAxis.Read(r);
        }
    }

    /// <summary>
    /// One display group (a trend page): its waves, name, zone mode, time-axis density
    /// (dataPerLine; negative values ask for automatic scaling), cursors and view start.
    /// </summary>
    [Serializable]
    public class GroupSetting
    {
        /// <summary>
        /// Wave colours repeat every 16 waves.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.Red, Color.Blue, Color.Green, Color.Magenta, Color.DarkCyan, Color.DarkOrange, Color.Purple, Color.Olive,
            Color.Navy, Color.Maroon, Color.Lime, Color.DodgerBlue, Color.DeepPink, Color.SaddleBrown, Color.CadetBlue, Color.Gray,
        };

        public bool use;
        public string groupName = "";
        public byte zoneMode = AreaMode.Single;
        public int dataPerLine = 1;
        public long cursorA = -1;
        public long cursorB = -1;
        public long viewStartDataNo;
        public WaveSetting[] waves;

        public GroupSetting() : this(DataHelper.NUM_WavePerGroup)
        {
        }

        public GroupSetting(int waveNum)
        {
            waves = new WaveSetting[waveNum];
            for (int i = 0; i < waveNum; i++)
            {
                waves[i] = new WaveSetting() { index = (short)i, color = GetColor(i) };
            }
        }

        /// <summary>Colour of the index-th wave (or trip line) from a fixed 16-colour palette.</summary>
        public static Color GetColor(int index)
        {
            // The double modulo keeps negative indices in range: -1 gives ((-1 % 16) + 16) % 16 =
            // 15, which is Gray.
            return Palette[((index % Palette.Length) + Palette.Length) % Palette.Length];
        }

        /// <summary>Number of waves in use that show a channel.</summary>
        public int GetValidUsedWaveNum()
        {
            int num = 0;
            foreach (WaveSetting wave in waves)
            {
                if (wave.use && wave.logicalChNo >= 0)
                {
                    num++;
                }
            }
            return num;
        }

        internal GroupSetting Copy()
        {
            // The waves array is rebuilt so the copy does not share WaveSetting objects with the
            // original.
            GroupSetting g = (GroupSetting)MemberwiseClone();
            g.waves = new WaveSetting[waves.Length];
            for (int i = 0; i < waves.Length; i++)
            {
                g.waves[i] = waves[i].Copy();
            }
            return g;
        }

        internal void Write(BinaryWriter w)
        {
            w.Write(use);
            w.Write(groupName ?? "");
            w.Write(zoneMode);
            w.Write(dataPerLine);
            w.Write(cursorA);
            w.Write(cursorB);
            w.Write(viewStartDataNo);
            // The count goes before the waves so Read can load a group stored with a different
            // size.
            w.Write(waves.Length);
            foreach (WaveSetting wave in waves)
            {
                wave.Write(w);
            }
        }

        /// <summary>Reads a group; waves beyond this group's size are read and dropped.</summary>
        internal void Read(BinaryReader r)
        {
            use = r.ReadBoolean();
            groupName = r.ReadString();
            zoneMode = r.ReadByte();
            dataPerLine = r.ReadInt32();
            cursorA = r.ReadInt64();
            cursorB = r.ReadInt64();
            viewStartDataNo = r.ReadInt64();
            int waveNum = r.ReadInt32();
            for (int i = 0; i < waveNum; i++)
            {
                // Surplus stored waves are read into a discarded object so the stream stays
                // aligned for whatever follows.
                WaveSetting wave = i < waves.Length ? waves[i] : new WaveSetting();
                wave.Read(r);
            }
            // If fewer waves were stored, the rest are reset to defaults so earlier settings do
            // not survive a load.
            for (int i = waveNum; i < waves.Length; i++)
            {
                waves[i] = new WaveSetting() { index = (short)i, color = GetColor(i) };
            }
        }
    }
}
