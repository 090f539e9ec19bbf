/*
 * Defines the CAN enums whose int values are written to the .ini file, and the per-signal setting
 * that keeps both a value and its encoded bit pattern. Setting SignalValue scales the value by
 * Factor and Offset, encodes it according to ValueType and shifts it to StartBit. UpdateSetting
 * builds the matching mask, and CANMessageSetting.GetMessageBytes combines the two.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace MelviRix.Device.CAN
{
    public enum CANErrorCode : int
    {
        None = 0,
        CommError = 1,
        NotEnoughSpace = 2,
        UploadFileError = 3,
        PortNotOpen = 4,
        UploadTimeOut = 5,
        UploadCancelled = 6,
        IllegalModule = 7,
    }

    public enum CANFrameFormat : int
    {
        STD = 0, // Standard
        XTD = 1, // Extended
    }

    public enum CANValueType : int
    {
        Unsigned = 0,
        Signed = 1,
        Float = 2,
        Double = 3
    }

    public enum CANEndianType : int
    {
        Little = 0,
        Big = 1
    }


    [DataContract]
    public class CANSignalSetting
    {

        /// <summary>
        /// All ones until UpdateSetting runs, so packing a signal before that clears the whole
        /// frame.
        /// </summary>
        private ulong _bitMask = 0xFFFFFFFFFFFFFFFF;
        private ulong _signalData = 0;
        private float _signalValue = 0;
        private int _signalByteNum = 0;

        [DataMember]
        public string SignalName { get; set; }
        [DataMember]
        public int MessageID { get; set; }
        [DataMember]
        public int CommChannelNo { get; set; }
        [DataMember]
        public int StartBit { get; set; }
        [DataMember]
        public int BitSize { get; set; }
        [DataMember]
        public CANFrameFormat FrameFormat { get; set; }
        [DataMember]
        public CANEndianType EndianType { get; set; }
        [DataMember]
        public CANValueType ValueType { get; set; }
        [DataMember]
        public string Unit { get; set; }
        [DataMember]
        public double Factor { get; set; }
        [DataMember]
        public double Offset { get; set; }
        [DataMember]
        public double Minimum { get; set; }
        [DataMember]
        public double Maximum { get; set; }
        [DataMember]
        public int SigLoadNo { get; set; }
        /// <summary>
        /// The getter returns the unscaled value as set. The setter computes value * Factor +
        /// Offset and encodes it: Double and Float store IEEE bit patterns (Float in the low 32
        /// bits), while Unsigned and Signed store the rounded integer, Signed as 64-bit two's
        /// complement. Example: Factor 0.5, Offset 10 and value 8 give 14; for an Unsigned signal
        /// with StartBit 4, SignalData is 14 &lt;&lt; 4 = 0xE0.
        /// </summary>
        [DataMember]
        public float SignalValue
        {
            get
            {
		        return _signalValue;
            }
            set
            {
                float realValue = (float)((value * (float)Factor) + Offset);

                ulong dataTemp = 0;
                if(ValueType == CANValueType.Double)
                {
                    dataTemp = BitConverter.ToUInt64(BitConverter.GetBytes((Double)realValue), 0);
 		            _signalValue = value;
                }
                else if(ValueType == CANValueType.Float)
                {
                    byte[] tempDataBytes = BitConverter.GetBytes(realValue);
                    byte[] dataBytes = BitConverter.GetBytes((UInt64)0);
                    Array.Copy(tempDataBytes, dataBytes, 4);
                    dataTemp = BitConverter.ToUInt64(dataBytes, 0);
 		            _signalValue = value;
                }
                else if(ValueType == CANValueType.Unsigned)
                {
                    dataTemp = (ulong)(Math.Round((Double)realValue)); 
 		            _signalValue = value;
                }
                else
                {
                    dataTemp = BitConverter.ToUInt64(BitConverter.GetBytes((Int64)(Math.Round((Double)realValue))), 0);
 		            _signalValue = value;
                }
                _signalData = dataTemp << StartBit;
            }
        }
        [DataMember]
        public ulong SignalData
        {
            get
            {
                return _signalData;
            }
        }
        [DataMember]
        public ulong BitMask
        {
            get
            {
                return _bitMask;
            }
        }

        public CANSignalSetting()
        {

        }

        /// <summary>
        /// Must run again whenever StartBit or BitSize change. The mask covers bits StartBit to
        /// StartBit + BitSize - 1. For StartBit 4 and BitSize 8, all ones &gt;&gt; 4, then &lt;&lt;
        /// 56, gives 0xFF00000000000000, and &gt;&gt; 52 then gives 0xFF0. _signalByteNum rounds
        /// up, so 12 bits gives 2 bytes.
        /// </summary>
        public void UpdateSetting()
        {
            _signalByteNum = (BitSize + 7) / 8;
            _bitMask = 0xFFFFFFFFFFFFFFFF >> StartBit;
            _bitMask = _bitMask << (64 - BitSize);
            _bitMask = _bitMask >> (64 - StartBit - BitSize);
          }

    }


}
