using System.IO;

namespace MelviRix.Data.Core
{
    /// <summary>Binary form of tags and channel infos in data file headers.</summary>
    internal static class TagInfoIO
    {
        /// <summary>
        /// Field order and types here must match Read exactly, because the header carries no field
        /// tags. Any change needs the same change in Read.
        /// </summary>
        internal static void Write(BinaryWriter w, TagInfo tag)
        {
            w.Write(tag.index);
            w.Write(tag.devIndex);
            w.Write(tag.devChNo);
            // Null strings are written empty, so they read back empty rather than null.
            w.Write(tag.tagNo ?? "");
            w.Write(tag.tagComment ?? "");
            w.Write(tag.dataType);
            w.Write(tag.decimalPoint);
            // A missing channel info is written as a default one.
            ChannelInfo ch = tag.channelInfo ?? new ChannelInfo();
            w.Write(ch.no);
            w.Write(ch.tagNo ?? "");
            w.Write(ch.tagComment ?? "");
            w.Write(ch.unit ?? "");
            w.Write(ch.type);
            w.Write(ch.decimalPoint);
            w.Write(ch.min);
            w.Write(ch.max);
            w.Write(ch.origMin);
            w.Write(ch.origMax);
            w.Write(ch.rangeMin);
            w.Write(ch.rangeMax);
            int alarmNum = ch.alarmTypes == null ? 0 : ch.alarmTypes.Length;
            w.Write(alarmNum);
            for (int i = 0; i < alarmNum; i++)
            {
                w.Write(ch.alarmTypes[i]);
                // Missing alarm values are written as 0.0, so each alarm type keeps a value.
                w.Write(ch.alarmValues != null && i < ch.alarmValues.Length ? ch.alarmValues[i] : 0.0);
            }
        }

        internal static TagInfo Read(BinaryReader r)
        {
            TagInfo tag = new TagInfo();
            tag.index = r.ReadInt16();
            tag.devIndex = r.ReadInt16();
            tag.devChNo = r.ReadInt32();
            tag.tagNo = r.ReadString();
            tag.tagComment = r.ReadString();
            tag.dataType = r.ReadInt16();
            tag.decimalPoint = r.ReadInt16();
            ChannelInfo ch = tag.channelInfo;
            ch.no = r.ReadInt32();
            ch.tagNo = r.ReadString();
            ch.tagComment = r.ReadString();
            ch.unit = r.ReadString();
            ch.type = r.ReadInt32();
            ch.decimalPoint = r.ReadInt32();
            ch.min = r.ReadDouble();
            ch.max = r.ReadDouble();
            ch.origMin = r.ReadDouble();
            ch.origMax = r.ReadDouble();
            ch.rangeMin = r.ReadDouble();
            ch.rangeMax = r.ReadDouble();
            int alarmNum = r.ReadInt32();
            // The arrays are at least NUM_Alarm long, so a round trip can lengthen them; entries
            // past the stored count stay zero.
            ch.alarmTypes = new short[System.Math.Max(alarmNum, ChannelInfo.NUM_Alarm)];
            ch.alarmValues = new double[ch.alarmTypes.Length];
            for (int i = 0; i < alarmNum; i++)
            {
                ch.alarmTypes[i] = r.ReadInt16();
                ch.alarmValues[i] = r.ReadDouble();
            }
            return tag;
        }
    }
}
