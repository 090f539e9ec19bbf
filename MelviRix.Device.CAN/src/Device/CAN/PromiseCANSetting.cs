/*
 * Holds the adapter, message and signal settings that the symbol loader builds, marked for
 * DataContract serialization, and writes them out as the comma-separated .ini text the native
 * converter reads. CANAdapterSetting owns an ordered list of CANMessageSetting, and each message
 * owns an ordered list of signals. The flat signal index used by GetSignal, GetSignalNum and
 * CANSettingFileWriter follows that message-then-signal order. CANMessageSetting.GetMessageBytes
 * packs the encoded data of a message's signals into one frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Globalization;

namespace MelviRix.Device.CAN
{
    /// <summary>
    /// Network and bus-rate settings; Alias has no DataMember attribute, so DataContract
    /// serialization leaves it out.
    /// </summary>
    [DataContract]
    public class CANAdapterCommSetting
    {
        [DataMember]
        public string IP { get; set; }
        public string Alias { get; set; }
        [DataMember]
        public string SubnetMask { get; set; }
        [DataMember]
        public string GateWay { get; set; }
        [DataMember]
        public string MacAddress { get; set; }
        [DataMember]
        public double BaudeRate { get; set; }

        public CANAdapterCommSetting()
        {
            IP = "";
            SubnetMask = "";
            GateWay = "";
            // The bus rate defaults to 1000000; GetBaudeRate truncates it to an int.
            BaudeRate = 1000000;
        }

        /// <summary>
        /// Only IP, SubnetMask and GateWay count as a change; a different MacAddress, Alias or
        /// BaudeRate alone returns false.
        /// </summary>
        public bool NeedSendToAdapter(CANAdapterCommSetting newSetting)
        {
            bool ret = false;
            if ((IP != newSetting.IP) || (SubnetMask != newSetting.SubnetMask) || (GateWay != newSetting.GateWay))
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Copies every property into a new instance; strings are immutable, so later assignments
        /// on the clone never affect the source.
        /// </summary>
        public static CANAdapterCommSetting Clone(CANAdapterCommSetting source)
        {
            CANAdapterCommSetting clone = new CANAdapterCommSetting();
            clone.IP = source.IP;
            clone.Alias = source.Alias;
            clone.SubnetMask = source.SubnetMask;
            clone.GateWay = source.GateWay;
            clone.MacAddress = source.MacAddress;
            clone.BaudeRate = source.BaudeRate;
            return clone;
        }
    }

    [DataContract]
    public class CANAdapterSetting
    {
        [DataMember]
        public CANAdapterCommSetting CommSetting { get; set; }
        [DataMember]
        private List<CANMessageSetting> messages;
        [DataMember]
        public int StartCommChannelNo { get; set; }
        [DataMember]
        public int EndCommChannelNo { get; set; }
        [DataMember]
        public int ModbusServerRegisterNo { get; set; }


        /// <summary>
        /// Both channel numbers start at -1, while ModbusServerRegisterNo keeps the int default of
        /// 0.
        /// </summary>
        public CANAdapterSetting()
        {
            messages = new List<CANMessageSetting>();
            CommSetting = new CANAdapterCommSetting();
            StartCommChannelNo = -1;
            EndCommChannelNo = -1;
        }

        public void AddMessage(CANMessageSetting message)
        {
            messages.Add(message);
        }

        /// <summary>
        /// A linear search that returns the first message with the ID, or null when none matches;
        /// with duplicate IDs, the later messages are never found.
        /// </summary>
        public CANMessageSetting GetMessageByID(int messageID)
        {
            CANMessageSetting ret = null;
            if (messages != null)
            {
                for (int i = 0; i < messages.Count && ret == null; i++)
                {
                    if (messages[i].MessageID == messageID)
                    {
                        ret = messages[i];
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns null for an index at or beyond the count; a negative index reaches the list
        /// indexer, which throws.
        /// </summary>
        public CANMessageSetting GetMessage(int index)
        {
            CANMessageSetting ret = null;
            if (index < messages.Count)
            {
                ret = messages[index];
            }
            return ret;
        }

        public int GetMessageNum()
        {
            if (messages != null)
            {
                return messages.Count;
            }
            else
            {
                return 0;
            }
        }

        public int GetSignalNum()
        {
            int signalNum = 0;
            if (messages != null)
            {                
                foreach(CANMessageSetting message in messages)
                {
                    signalNum += message.GetSignalNum();
                }
            }
            return signalNum;
        }

        /// <summary>
        /// Maps a flat signal index to a message and a position inside it by walking the messages
        /// with a running total. Example: with messages of 3 and 2 signals, index 4 falls in [3,
        /// 5), so it is signal 1 of message 1. An index outside every range returns null.
        /// </summary>
        public CANSignalSetting GetSignal(int index)
        {
            CANSignalSetting ret = null;
            int signalNum = GetSignalNum();
            int messageNum = GetMessageNum();
            int messageIndex = -1;
            int signalLocalIndex = -1;
            int lastTotalSignalNum = 0, currentTotalSignalNum = 0;
            for (int i = 0; i < messageNum && messageIndex < 0; i++)
            {
                CANMessageSetting message = GetMessage(i);
                lastTotalSignalNum = currentTotalSignalNum;
                currentTotalSignalNum += message.GetSignalNum();
                if (index >= lastTotalSignalNum && index < currentTotalSignalNum)
                {
                    messageIndex = i;
                    signalLocalIndex = index - lastTotalSignalNum;
                }
            }
            if (messageIndex >= 0 && signalLocalIndex >= 0)
            {
                ret = GetMessage(messageIndex).GetSignal(signalLocalIndex);
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 when CommSetting is null; a fractional rate is truncated toward zero.
        /// </summary>
        public int GetBaudeRate()
        {
            double ret = 0;
            if (CommSetting != null)
            {
                ret = CommSetting.BaudeRate;
            }
            return (int)ret;
        }

        /// <summary>
        /// Clears only the messages; CommSetting and the channel numbers keep their values.
        /// </summary>
        public void Reset()
        {
            if (messages == null)
            {
                messages = new List<CANMessageSetting>();
            }
            else
            {
                messages.Clear();
            }
        }
    }

    [DataContract]
    public class CANMessageSetting
    {
        [DataMember]
        public string MessageName { get; set; }
        [DataMember]
        public CANFrameFormat FrameFormat { get; set; }
        [DataMember]
        public int StartByte { get; set; }
        [DataMember]
        private List<CANSignalSetting> signals;
        [DataMember]
        public int MessageID { get; set; }
        [DataMember]
        public int MessageBitSize { get; set; }
        /// <summary>
        /// Uses integer division, so 64 bits gives 8 bytes and 12 bits gives 1. The setter discards
        /// any value, so the byte count always follows MessageBitSize, also after deserialization.
        /// </summary>
        [DataMember]
        public int MessageByteNum
        { 
            get
            {
                return (MessageBitSize / 8);
            }
            private set
            {
            }
        }


        public CANMessageSetting()
        {
            signals = new List<CANSignalSetting>();
        }

        public void AddSignal(CANSignalSetting signal)
        {
            signals.Add(signal);
        }

        public CANSignalSetting GetSignal(string name)
        {
            return new CANSignalSetting();
        }

        /// <summary>
        /// Returns null for an index at or past the count.
        /// </summary>
        public CANSignalSetting GetSignal(int index)
        {
            CANSignalSetting ret = null;
            if (index < signals.Count)
            {
                ret = signals[index];
            }
            return ret;
        }

        public int GetSignalNum()
        {
            if (signals != null)
            {
                return signals.Count;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Starts from zero and, for each signal in list order, clears the bits under its mask and
        /// ORs in its SignalData, so a later signal overwrites overlapping bits of an earlier one.
        /// For big-endian signals, mask and data are first byte-reversed across the first
        /// MessageByteNum bytes. The result is always 8 bytes in host byte order, and callers pair
        /// it with MessageByteNum for the used length.
        /// </summary>
        public byte[] GetMessageBytes()
        {
            ulong retData = 0;
            foreach (CANSignalSetting signal in signals)
            {
                ulong clearDataMask = signal.BitMask;
                ulong setData = signal.SignalData;
                if (signal.EndianType == CANEndianType.Big)
                {
                    clearDataMask = EndianConvert(clearDataMask, MessageByteNum);
                    setData = EndianConvert(setData, MessageByteNum);
                }
                retData = (retData & ~clearDataMask) | setData;
            }
            return BitConverter.GetBytes(retData);
        }
        /// <summary>
        /// Reverses the lowest byteNum bytes and leaves the rest unchanged; on a little-endian
        /// host, 0x1234 with byteNum 2 becomes 0x3412. A byteNum above 8 makes the loop index past
        /// the 8-byte arrays and throw.
        /// </summary>
        private static ulong EndianConvert(ulong value, int byteNum)
        {
            byte[] dataBytes = BitConverter.GetBytes(value);
            byte[] retBytes = BitConverter.GetBytes(value);
            for (int i = 0; i < byteNum; i++)
            {
                retBytes[i] = dataBytes[byteNum - i - 1];
            }
            return BitConverter.ToUInt64(retBytes, 0);
        }

    }

    /// <summary>
    /// The text format is four header lines (file mark, version, baud rate, total signal count),
    /// followed by one comma-separated line per signal.
    /// </summary>
    public class CANSettingFileWriter
    {

        private string fileMark = "canbus setting file";
        private int fileVersion = 1;

        /// <summary>
        /// Open only while Write runs; the header and message helpers write through it.
        /// </summary>
        private System.IO.StreamWriter sw;
        public CANSettingFileWriter()
        {
        }

        /// <summary>
        /// Returns false without creating a file when setting is null. An existing file is
        /// overwritten, and IO exceptions propagate to the caller. The ASCII encoding writes any
        /// non-ASCII character in names as '?'.
        /// </summary>
        public bool Write(CANAdapterSetting setting, string path)
        {
            bool ret = false;
            if (setting != null)
            {
                System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                sw = new System.IO.StreamWriter(fs, Encoding.ASCII);
                sw.AutoFlush = true;
                WriteFileHeader(setting);
                WriteMessages(setting);
                sw.Close();
                fs.Close();
                sw.Dispose();
                sw = null;
                ret = true;
            }
            return ret;
        }

        private void WriteFileHeader(CANAdapterSetting setting)
        {
            if (sw != null)
            {
                sw.WriteLine(fileMark);
                sw.WriteLine(fileVersion.ToString());
                int baude = setting.GetBaudeRate();
                sw.WriteLine(baude.ToString());
                int signalNum = setting.GetSignalNum();
                sw.WriteLine(signalNum);
            }
        }

        /// <summary>
        /// Signals are numbered from 1 in message-then-signal order, the same order as
        /// CANAdapterSetting.GetSignal and the list Setup builds.
        /// </summary>
        private void WriteMessages(CANAdapterSetting setting)
        {
            int signalIndex = 0;
            for (int i = 0; i < setting.GetMessageNum(); i++)
            {
                CANMessageSetting message = setting.GetMessage(i);
                for (int j = 0; j < message.GetSignalNum(); j++)
                {
                    CANSignalSetting signal = message.GetSignal(j);
                    sw.WriteLine(GenerateSignalLine(++signalIndex, message, signal));
                }
            }
        }

        /// <summary>
        /// Fields are positional: number, message ID, frame format, byte count, start bit, bit
        /// size, value type, byte order, factor, offset, message name, signal name, unit, maximum,
        /// minimum. Enums are written as their int values.
        /// </summary>
        private string GenerateSignalLine(int no, CANMessageSetting message, CANSignalSetting signal)
        {
            string seperator = ",";
            List<string> strs = new List<string>();
            strs.Add(no.ToString()); // Canbus number
            strs.Add(message.MessageID.ToString()); // Message ID(decimal)
            strs.Add(((int)message.FrameFormat).ToString());
            strs.Add((message.MessageBitSize / 8).ToString());
            strs.Add(signal.StartBit.ToString()); // Start bit
            strs.Add(signal.BitSize.ToString()); // data length
            strs.Add(((int)signal.ValueType).ToString());  // value type
            strs.Add(((int)signal.EndianType).ToString());    // byte order(0 is Intel /1 is Motorola(Big endian)
            // Numbers use the invariant culture, so the decimal separator never clashes with the
            // comma separator.
            strs.Add(signal.Factor.ToString(CultureInfo.InvariantCulture));     // Factor
            strs.Add(signal.Offset.ToString(CultureInfo.InvariantCulture)); // Offset
            strs.Add(message.MessageName); // message name    
            strs.Add(signal.SignalName); // signal name
            strs.Add(ConvertUnit(signal.Unit)); // Unit
            strs.Add(signal.Maximum.ToString(CultureInfo.InvariantCulture)); // max
            strs.Add(signal.Minimum.ToString(CultureInfo.InvariantCulture)); // min
            return string.Join(seperator, strs);
        }

        /// <summary>
        /// Only the degree sign is mapped, to '^'; every other unit, including plain ASCII text, is
        /// written as an empty field.
        /// </summary>
        private string ConvertUnit(string unit)
        {
            string newUnit = "";
            if (unit == "°")
            {
                newUnit = "^";
            }
            return newUnit;
        }

    }

}
