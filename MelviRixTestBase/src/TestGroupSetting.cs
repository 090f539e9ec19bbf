/*
 * Groups a test's channels under a name and converts a whole collection of groups to and from one
 * binary block. GetBytes always writes layout version 1: an Int32 version, an Int32 group count,
 * then for each group its name, channel count and each channel's IDs, terminal text, name, scaling
 * values, expression, extension text and ChannelInfo fields. ToObject reads versions 0 and 1,
 * where version 0 lacks the scaling-through-extension fields, and builds new device-channel and
 * terminal objects for every channel. Record IDs, GroupID and the group's ID and TestID are not
 * stored, so read-back objects keep -1.
 */
using System;
using System.Collections.ObjectModel;
using MelviRix.Data.Core;
using System.IO;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 测试通道组
    /// </summary>
    public class TestGroupSetting
    {
        /// <summary>
        /// 记录ID
        /// </summary>
        public long ID
        {
            get;
            set;
        }

        /// <summary>
        /// 测试节点ID
        /// </summary>
        public long TestID
        {
            get;
            set;
        }

        /// <summary>
        /// 组名称
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// 组所有通道
        /// </summary>
        public ObservableCollection<TestChannelSetting> Channels
        {
            get;
            set;
        }

        public TestGroupSetting()
        {
            ID = -1;
            TestID = -1;
            Name = "";
            Channels = new ObservableCollection<TestChannelSetting>();
        }

        /// <summary>
        /// groups and every group's Channels must be non-null; an empty collection still yields the
        /// version and a zero count, 8 bytes in all.
        /// </summary>
        public static Byte[] GetBytes(ObservableCollection<TestGroupSetting> groups)
        {
            MemoryStream memStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memStream);

            // The literal 1 is an int, so this writes four bytes, which ToObject reads with
            // ReadInt32. A layout change needs a new number here and a matching branch in
            // ToObject.
            writer.Write(1); // 版本号 = 1,

            int groupNum = groups.Count;
            writer.Write(groupNum);
            for (int groupIdx = 0; groupIdx < groupNum; groupIdx++)
            {
                TestGroupSetting group = groups[groupIdx];
                // BinaryWriter prefixes each string with its length, so strings are read back
                // without a delimiter; a null string would throw, and the constructors set names
                // to empty.
                writer.Write(group.Name);
                writer.Write(group.Channels.Count);
                for (int chIdx = 0; chIdx < group.Channels.Count; chIdx++)
                {
                    TestChannelSetting chSetting = group.Channels[chIdx];
                    // All four IDs are long, eight bytes each, matching the ReadInt64 calls on the
                    // reading side.
                    writer.Write(chSetting.DevID);
                    writer.Write(chSetting.DevChID);
                    writer.Write(chSetting.BenchID);
                    writer.Write(chSetting.TerminalID);
                    // Without a terminal, two empty strings are written so the record keeps the
                    // same fields; the reader always consumes two strings at this point.
                    if (chSetting.Terminal != null)
                    {
                        // ToObject reads both terminal values back with ReadString.
                        writer.Write(chSetting.Terminal.TerminalNo);
                        writer.Write(chSetting.Terminal.TerminalName);
                    }
                    else
                    {
                        writer.Write("");
                        writer.Write("");
                    }
                    writer.Write(chSetting.Name);
                    // Scaling, A, B, MathExpression and Ext exist only in version 1: a one-byte
                    // bool, then two doubles, then two strings.
                    writer.Write(chSetting.Scaling);
                    writer.Write(chSetting.A);
                    writer.Write(chSetting.B);
                    writer.Write(chSetting.MathExpression);
                    writer.Write(chSetting.Ext);
                    // Channel is preferred as the source of channel info; if it is null the
                    // terminal's channel is used, and a record with neither throws here.
                    ChannelInfo chInfo = null;
                    if (chSetting.Channel != null)
                    {
                        chInfo = chSetting.Channel.Channel;
                    }
                    else
                    {
                        chInfo = chSetting.Terminal.Channel.Channel;
                    }

                    // Each write overload follows the field's type. The reader expects, in order,
                    // two Int32 values, three strings, one Int32 and six doubles. Changing a
                    // ChannelInfo field's type changes what is written and breaks reading of
                    // existing blocks.
                    writer.Write(chInfo.type);
                    writer.Write(chInfo.no);
                    writer.Write(chInfo.unit);
                    writer.Write(chInfo.tagNo);
                    writer.Write(chInfo.tagComment);
                    writer.Write(chInfo.decimalPoint);
                    writer.Write(chInfo.origMin);
                    writer.Write(chInfo.origMax);
                    writer.Write(chInfo.min);
                    writer.Write(chInfo.max);
                    writer.Write(chInfo.rangeMin);
                    writer.Write(chInfo.rangeMax);
                    // Exactly four alarm pairs are written, each a type then a value, so both
                    // arrays need at least four entries; ToObject reads each type with ReadInt16.
                    for (int k = 0; k < 4; k++)
                    {
                        writer.Write(chInfo.alarmTypes[k]);
                        writer.Write(chInfo.alarmValues[k]);
                    }
                }

            }

            // Closing the writer flushes it; MemoryStream.ToArray still returns the contents after
            // the stream is closed.
            writer.Close();
            memStream.Close();
            return memStream.ToArray();
        }

        /// <summary>
        /// Returns a new collection of groups. A null array throws in the MemoryStream constructor,
        /// truncated data throws EndOfStreamException, and a version other than 0 or 1 gives an
        /// empty collection without error.
        /// </summary>
        public static ObservableCollection<TestGroupSetting> ToObject(Byte[] data)
        {
            ObservableCollection<TestGroupSetting> groupList = new ObservableCollection<TestGroupSetting>();
            MemoryStream memStream = new MemoryStream(data);
            BinaryReader reader = new BinaryReader(memStream);

            int version = reader.ReadInt32();
            // Version-0 blocks carry no scaling, expression or extension fields, so those get
            // fixed defaults instead of being read.
            if (version == 0)
            {
                int groupNum = reader.ReadInt32();
                for (int groupIdx = 0; groupIdx < groupNum; groupIdx++)
                {
                    TestGroupSetting group = new TestGroupSetting();
                    group.Name = reader.ReadString();
                    int chNum = reader.ReadInt32();
                    for (int chIdx = 0; chIdx < chNum; chIdx++)
                    {
                        TestChannelSetting chSetting = new TestChannelSetting();
                        chSetting.DevID = reader.ReadInt64();
                        chSetting.DevChID = reader.ReadInt64();
                        chSetting.BenchID = reader.ReadInt64();
                        chSetting.TerminalID = reader.ReadInt64();
                        // The terminal strings are read even when no terminal is built, because
                        // skipping them would shift every later field.
                        string terminalNo = reader.ReadString();
                        string terminalName = reader.ReadString();
                        chSetting.Name = reader.ReadString();
                        chSetting.Scaling = false;
                        chSetting.A = 1.0;
                        chSetting.B = 0.0;
                        chSetting.MathExpression = "";
                        chSetting.Ext = "";
                        // Writing into alarmTypes[k] and alarmValues[k] below needs a new
                        // ChannelInfo to already hold arrays of at least four entries.
                        ChannelInfo chInfo = new ChannelInfo();
                        chInfo.type = reader.ReadInt32();
                        chInfo.no = reader.ReadInt32();
                        chInfo.unit = reader.ReadString();
                        chInfo.tagNo = reader.ReadString();
                        chInfo.tagComment = reader.ReadString();
                        chInfo.decimalPoint = reader.ReadInt32();
                        chInfo.origMin = reader.ReadDouble();
                        chInfo.origMax = reader.ReadDouble();
                        chInfo.min = reader.ReadDouble();
                        chInfo.max = reader.ReadDouble();
                        chInfo.rangeMin = reader.ReadDouble();
                        chInfo.rangeMax = reader.ReadDouble();
                        for (int k = 0; k < 4; k++)
                        {
                            chInfo.alarmTypes[k] = reader.ReadInt16();
                            chInfo.alarmValues[k] = reader.ReadDouble();
                        }
                        // A new device-channel object is made for every channel read, with RefNum
                        // 0; channels sharing a DevChID get separate objects, not one shared
                        // instance.
                        DeviceChannelSetting devChSetting = new DeviceChannelSetting()
                        {
                            ID = chSetting.DevChID,
                            DevID = chSetting.DevID,
                            RefNum = 0,
                            Channel = chInfo
                        };

                        // A terminal is built only when both the bench and terminal IDs are
                        // non-negative: BenchID 3 with TerminalID -1 gives a null Terminal and
                        // discards the two terminal strings. Channel is set in both cases, so a
                        // later GetBytes always takes its info from Channel.
                        if (chSetting.BenchID >= 0 && chSetting.TerminalID >= 0)
                        {
                            BenchTerminalSetting terminalSetting = new BenchTerminalSetting()
                            {
                                ID = chSetting.TerminalID,
                                BenchID = chSetting.BenchID,
                                ChID = chSetting.DevChID,
                                TerminalNo = terminalNo,
                                TerminalName = terminalName,
                                Channel = devChSetting
                            };

                            chSetting.Terminal = terminalSetting;
                            chSetting.Channel = devChSetting;
                        }
                        else
                        {
                            chSetting.Terminal = null;
                            chSetting.Channel = devChSetting;
                        }

                        group.Channels.Add(chSetting);
                    }
                    groupList.Add(group);
                }

            }
            else if (version == 1)
            {
                // This branch matches what GetBytes writes; its channel parse is the version-0
                // one, except that scaling, A, B, expression and extension are read between the
                // name and the channel info.
                int groupNum = reader.ReadInt32();
                for (int groupIdx = 0; groupIdx < groupNum; groupIdx++)
                {
                    TestGroupSetting group = new TestGroupSetting();
                    group.Name = reader.ReadString();
                    int chNum = reader.ReadInt32();
                    for (int chIdx = 0; chIdx < chNum; chIdx++)
                    {
                        TestChannelSetting chSetting = new TestChannelSetting();
                        chSetting.DevID = reader.ReadInt64();
                        chSetting.DevChID = reader.ReadInt64();
                        chSetting.BenchID = reader.ReadInt64();
                        chSetting.TerminalID = reader.ReadInt64();
                        string terminalNo = reader.ReadString();
                        string terminalName = reader.ReadString();
                        chSetting.Name = reader.ReadString();
                        chSetting.Scaling = reader.ReadBoolean();
                        chSetting.A = reader.ReadDouble();
                        chSetting.B = reader.ReadDouble();
                        chSetting.MathExpression = reader.ReadString();
                        chSetting.Ext = reader.ReadString();
                        ChannelInfo chInfo = new ChannelInfo();
                        chInfo.type = reader.ReadInt32();
                        chInfo.no = reader.ReadInt32();
                        chInfo.unit = reader.ReadString();
                        chInfo.tagNo = reader.ReadString();
                        chInfo.tagComment = reader.ReadString();
                        chInfo.decimalPoint = reader.ReadInt32();
                        chInfo.origMin = reader.ReadDouble();
                        chInfo.origMax = reader.ReadDouble();
                        chInfo.min = reader.ReadDouble();
                        chInfo.max = reader.ReadDouble();
                        chInfo.rangeMin = reader.ReadDouble();
                        chInfo.rangeMax = reader.ReadDouble();
                        for (int k = 0; k < 4; k++)
                        {
                            chInfo.alarmTypes[k] = reader.ReadInt16();
                            chInfo.alarmValues[k] = reader.ReadDouble();
                        }
                        DeviceChannelSetting devChSetting = new DeviceChannelSetting()
                        {
                            ID = chSetting.DevChID,
                            DevID = chSetting.DevID,
                            RefNum = 0,
                            Channel = chInfo
                        };

                        if (chSetting.BenchID >= 0 && chSetting.TerminalID >= 0)
                        {
                            BenchTerminalSetting terminalSetting = new BenchTerminalSetting()
                            {
                                ID = chSetting.TerminalID,
                                BenchID = chSetting.BenchID,
                                ChID = chSetting.DevChID,
                                TerminalNo = terminalNo,
                                TerminalName = terminalName,
                                Channel = devChSetting
                            };

                            chSetting.Terminal = terminalSetting;
                            chSetting.Channel = devChSetting;
                        }
                        else
                        {
                            chSetting.Terminal = null;
                            chSetting.Channel = devChSetting;
                        }

                        group.Channels.Add(chSetting);
                    }
                    groupList.Add(group);
                }

            }
            reader.Close();
            memStream.Close();
            return groupList;
        }
    }
}
