/*
 * Loads a CAN symbol file into message and signal settings, hands those settings to a native
 * converter library, and then converts in both directions. Received frames become signal values,
 * and stored signal values become frame bytes. Setup reads the file through LoadSymbol, which
 * splits it into three XML sections with ParseSymbolFile and builds the settings with
 * LoadCANSetting. The settings are then written to a temporary .ini file that OpenConvert reads,
 * and the file is deleted afterwards. The native context, the adapter setting and the flat signal
 * list are kept as shared state for ParseCANMsg and GetCANMsg, so Setup must succeed before either
 * is called, and Finish releases the context.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MelviRix.CAN;
using MelviRix.Device.CAN;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Globalization;

namespace MelviRix.CAN
{
    /// <summary>
    /// One instance holds at most one open native context at a time, together with the settings
    /// loaded for it.
    /// </summary>
    public class CANDataProcessor
    {

        /// <summary>
        /// Upper bound on signals LoadCANSetting accepts; once this many are accepted, reaching any
        /// further element inside a group sets reachMaxSignalNum and makes Setup fail.
        /// </summary>
        private const int _maxSignalNum = 300;
        /// <summary>
        /// Sizes the index and value buffers passed to ConvertCANMsg, and is also the bit size at
        /// which a Float signal is turned into Double.
        /// </summary>
        private const int _convertMaxSignalNum = 64;

        [DllImport("LibCANDataProcessor.dll")]
        private static extern System.IntPtr OpenConvert(string path);

        [DllImport("LibCANDataProcessor.dll")]
        private static extern void ConvertCANMsg(System.IntPtr context, uint MsgID, byte[] MsgData, byte MsgDataLen, uint[] signalIndexes, float[] signalValues, ref int convertedSignalNum, ref int unconvertedSignalNum);

        [DllImport("LibCANDataProcessor.dll")]
        private static extern void CloseConvert(System.IntPtr context);

        CANAdapterSetting _canAdapterSetting;
        List<CANSignalSetting> _canSignalList;


        /// <summary>
        /// These buffers are reused on every ParseCANMsg call; each native call overwrites what the
        /// previous one wrote.
        /// </summary>
        uint[] _signalIndexes = new uint[_convertMaxSignalNum];
        float[] _signalValues = new float[_convertMaxSignalNum];

        /// <summary>
        /// Zero means no converter is open; while it stays zero, ParseCANMsg returns false and
        /// Finish does nothing.
        /// </summary>
        System.IntPtr _convertContext = System.IntPtr.Zero;

        public CANDataProcessor()
        {
        }

        /// <summary>
        /// Returns true only when the symbol file loads without a rejected signal, stays within
        /// _maxSignalNum, the .ini file is written and the native converter opens; canSignalList is
        /// never null but is filled only on success.
        /// </summary>
        public bool Setup(string path, out CANAdapterSetting canAdapterSetting, out List<CANSignalSetting> canSignalList)
        {
            bool reachMaxSignalNum = false;
            canAdapterSetting = null; 
            canSignalList = new List<CANSignalSetting>();
            bool ret = false;
            try
            {
                ret = LoadSymbol(path, out canAdapterSetting, out reachMaxSignalNum) && !reachMaxSignalNum;
                if (ret && canAdapterSetting != null && !reachMaxSignalNum)
                {
                    // The .ini file goes beside the symbol file with the extension swapped, e.g.
                    // a.sym becomes a.ini, and FileMode.Create in the writer overwrites any
                    // existing file of that name.
                    string iniPath = Path.ChangeExtension(path, ".ini");
                    CANSettingFileWriter writer = new CANSettingFileWriter();
                    if (writer.Write(canAdapterSetting, iniPath))
                    {
                        // The library reads the .ini file during this call, so the file can be
                        // deleted right after; it is deleted only when writing succeeded.
                        _convertContext = OpenConvert(iniPath);
                        ret = (_convertContext != System.IntPtr.Zero ? true : false);
                        File.Delete(iniPath);
                    }
                    else
                    {
                        ret = false;
                    }
                    if (ret)
                    {
                        // The list follows the same message-then-signal order in which the .ini
                        // writer numbers signals, so the indexes ConvertCANMsg returns line up
                        // with list positions.
                        int signalNum = canAdapterSetting.GetSignalNum();
                        for (int i = 0; i < signalNum; i++)
                        {
                            canSignalList.Add(canAdapterSetting.GetSignal(i));
                        }
                        _canAdapterSetting = canAdapterSetting;
                        _canSignalList = canSignalList;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                ret = false;
            }
            return ret;
        }


        /// <summary>
        /// Builds the frame for the message that owns signal from the current SignalValue of every
        /// signal in that message; requires a successful Setup and a message ID present in the
        /// loaded table.
        /// </summary>
        public bool GetCANMsg(CANSignalSetting signal, out uint MsgID, out byte[] MsgData, out byte MsgDataLen)
        {
            CANMessageSetting message = _canAdapterSetting.GetMessageByID(signal.MessageID);
            MsgID = (uint)message.MessageID;
            MsgData = message.GetMessageBytes();
            MsgDataLen = (byte)message.MessageByteNum;
            return true;
        }

        /// <summary>
        /// Same as the overload above, but looks the message up directly by its ID, which must
        /// exist in the loaded table.
        /// </summary>
        public bool GetCANMsg(uint MsgID, out byte[] MsgData, out byte MsgDataLen)
        {
            CANMessageSetting message = _canAdapterSetting.GetMessageByID((int)MsgID);
            MsgData = message.GetMessageBytes();
            MsgDataLen = (byte)message.MessageByteNum;
            return true;
        }

        /// <summary>
        /// Decodes one received frame: returns true with the decoded signals when the converter
        /// reports at least one converted signal, otherwise false with an empty list.
        /// </summary>
        public bool ParseCANMsg(uint MsgID, byte[] MsgData, byte MsgDataLen, out List<CANSignalSetting>  signals)
        {
            int convertedSignalNum = 0;
            int unconvertedSignalNum = 0;
            bool ret = false;
            signals = new List<CANSignalSetting>();

            if (_convertContext != System.IntPtr.Zero)
            {
                ConvertCANMsg(_convertContext, MsgID, MsgData, MsgDataLen, _signalIndexes, _signalValues, ref convertedSignalNum, ref unconvertedSignalNum);
                if (convertedSignalNum > 0)
                {
                    for (int i = 0; i < convertedSignalNum; i++)
                    {
                        // Each index is used as a 0-based position in _canSignalList, so the
                        // returned objects are the shared setting instances, and a later call
                        // overwrites their values.
                        int interadSignalIndex = (int)_signalIndexes[i];
                        CANSignalSetting signal = _canSignalList[interadSignalIndex];
                        signal.SignalValue = _signalValues[i];

                        // Offset and factor are removed because the SignalValue setter reapplies
                        // them when encoding SignalData: with Factor 0.5, Offset 10 and a
                        // converted value 30, revertNum is (30 - 10) / 0.5 = 40, and the setter
                        // encodes 40 * 0.5 + 10 = 30. A zero Factor is skipped, so no division by
                        // zero happens.
                        float revertNum = signal.SignalValue;
                        if (signal.Offset != 0)
                        {
                            revertNum -= (float)signal.Offset;
                        }
                        if (signal.Factor != 0)
                        {
                            revertNum /= (float)signal.Factor;
                        }
                        signal.SignalValue = (float)revertNum;
                        signals.Add(signal);
                    }
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Resetting the context to zero makes a second call, or a call before Setup, do nothing.
        /// </summary>
        public void Finish()
        {
            if (_convertContext != System.IntPtr.Zero)
            {
                CloseConvert(_convertContext);
                _convertContext = System.IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns false when the file is missing or any step throws; otherwise returns what
        /// LoadCANSetting reports, with canSetting holding whatever was loaded.
        /// </summary>
        private bool LoadSymbol(string path, out CANAdapterSetting canSetting, out bool reachMaxSignalNum)
        {
            bool ret = true;
            reachMaxSignalNum = false;
            canSetting = null;
            try
            {
                if (File.Exists(path))
                {
                    string sblVersionStr, modelStr, canSymbolTableStr;
                    // All three sections must be well-formed XML, since a parse failure in any of
                    // them is caught below and fails the load.
                    ParseSymbolFile(path, out sblVersionStr, out modelStr, out canSymbolTableStr);
                    System.Xml.Linq.XElement sblVersion = System.Xml.Linq.XElement.Parse(sblVersionStr);
                    System.Xml.Linq.XElement model = System.Xml.Linq.XElement.Parse(modelStr);
                    System.Xml.Linq.XElement canSymbolTable = System.Xml.Linq.XElement.Parse(canSymbolTableStr);

                    canSetting = new CANAdapterSetting();
                    ret = LoadCANSetting(canSymbolTable, ref canSetting, out reachMaxSignalNum);
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Splits the file by line: a line whose trimmed text starts with one of the three section
        /// tags switches the current section, and every line from there on, the tag line included,
        /// is appended without a newline until another tag starts. Lines before the first tag are
        /// dropped, and a section that never appears stays empty.
        /// </summary>
        private void ParseSymbolFile(string path, out string sblVersionStr, out string modelStr, out string canSymbolTableStr)
        {
            sblVersionStr = ""; modelStr = ""; canSymbolTableStr = "";

            bool bSbl = false, bModel = false, bCan = false;
            string[] lines = File.ReadAllLines(path, Encoding.Default);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().StartsWith(@"<SBLVersion>"))
                {
                    bSbl = true;
                    bModel = false;
                    bCan = false;
                }
                else if (lines[i].Trim().StartsWith(@"<Model>"))
                {
                    bSbl = false;
                    bModel = true;
                    bCan = false;
                }
                else if (lines[i].Trim().StartsWith(@"<CanSymbolTable>"))
                {
                    bSbl = false;
                    bModel = false;
                    bCan = true;
                }
                if (bSbl)
                {
                    sblVersionStr = sblVersionStr + lines[i];
                }
                if (bModel)
                {
                    modelStr = modelStr + lines[i];
                }
                if (bCan)
                {
                    canSymbolTableStr = canSymbolTableStr + lines[i];
                }
            }
        }

        /// <summary>
        /// Builds one CANMessageSetting for each Group child that has a Message element and adds
        /// its accepted signals. A signal rejected by CheckSignal makes the result false, but
        /// loading continues. Missing child elements or unparsable numbers throw and are caught in
        /// LoadSymbol.
        /// </summary>
        private bool LoadCANSetting(XElement element, ref CANAdapterSetting canSetting, out bool reachMaxSignalNum)
        {
            bool ret = true;
            int signalIndex = 0;
            reachMaxSignalNum = false;
            IEnumerable<XElement> messages = element.Elements();
            foreach (XElement messageElement in messages)
            {
                if (!reachMaxSignalNum && messageElement.Name == "Group")
                {
                    CANMessageSetting message = null;
                    XElement messageGroupItem = messageElement.Element("Message");
                    if (messageGroupItem != null)
                    {
                        message = new CANMessageSetting();
                        message.MessageName = messageGroupItem.Element("MSGName").Value;
                        message.FrameFormat = ParseCANFrameFormat(messageGroupItem.Element("FrameFormat").Value);
                        // The ID is parsed as decimal text using the current culture.
                        message.MessageID = int.Parse(messageGroupItem.Element("MSGId").Value);
                        message.MessageBitSize = int.Parse(messageGroupItem.Element("MSGBitSize").Value);
                    }
                    if (message != null)
                    {
                        IEnumerable<XElement> signals = messageElement.Elements();
                        foreach (XElement signalElement in signals)
                        {
                            // Evaluated before every child of the group, the Message element
                            // included, so the flag turns true as soon as any element follows the
                            // last signal accepted within the limit.
                            reachMaxSignalNum = (signalIndex >= _maxSignalNum ? true : false);
                            if (!reachMaxSignalNum && signalElement.Name == "Signal")
                            {
                                CANSignalSetting signal = new CANSignalSetting();
                                signal.SignalName = signalElement.Element("SIGName").Value;
                                signal.MessageID = message.MessageID;
                                signal.CommChannelNo = -1;
                                signal.StartBit = int.Parse(signalElement.Element("StartBit").Value);
                                signal.BitSize = int.Parse(signalElement.Element("BitSize").Value);
                                signal.FrameFormat = message.FrameFormat;                        
                                signal.EndianType= ParseCANEndianType(signalElement.Element("ByteOrder").Value);
                                signal.ValueType = ParseCANValueType(signalElement.Element("ValueType").Value);
                                signal.Unit = signalElement.Element("Unit").Value;                           
                                signal.Factor = double.Parse(signalElement.Element("Factor").Value, CultureInfo.InvariantCulture);
                                signal.Offset = double.Parse(signalElement.Element("Offset").Value, CultureInfo.InvariantCulture);
                                double minimum = -1000, maximum = 1000.0;
                                // When the text does not parse, TryParse sets the value to 0,
                                // replacing the initial -1000 or 1000.
                                double.TryParse(signalElement.Element("Minimum").Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out minimum);
                                double.TryParse(signalElement.Element("Maximum").Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out maximum);
                                // The values -1E+31 and 1E+31 are replaced by -1000 and 1000; any
                                // other value is kept as read.
                                signal.Minimum = (minimum == (-1 * 1E+31) ? -1000.0 : minimum );
                                signal.Maximum = (maximum == 1E+31 ? 1000.0 : maximum);
                                signal.SigLoadNo = int.Parse(signalElement.Element("SIGLoadNo").Value);
                                // Derives the bit mask from StartBit and BitSize, so it must come
                                // after both are assigned.
                                signal.UpdateSetting();
                                // A 64-bit Float is stored as Double; CheckSignal repeats the same
                                // conversion.
                                if (signal.ValueType == CANValueType.Float && signal.BitSize == _convertMaxSignalNum)
                                {
                                    signal.ValueType = CANValueType.Double;
                                }
                                // Starts the value as NaN; the setter also derives SignalData from
                                // it.
                                signal.SignalValue = float.NaN;
                                if (CheckSignal(signal))
                                {
                                    message.AddSignal(signal);
                                    signalIndex++;
                                }
                                else
                                {
                                    ret = false;
                                }
                            }
                        }
                    }
                    // The message is added even when some of its signals were rejected or skipped
                    // by the limit.
                    if(message != null)
                    {
                        canSetting.AddMessage(message);
                    }
                }     
            }
            return ret;
        }

        /// <summary>
        /// Matches when the lowercased text is contained in "big", so "BIG" or "b" give Big, while
        /// "bigendian" or any other text gives Little.
        /// </summary>
        private CANEndianType ParseCANEndianType(string typeStr)
        {
            if (CANEndianType.Big.ToString().ToLower().Contains(typeStr.ToLower()))
            {
                return CANEndianType.Big;
            }
            else
            {
                return CANEndianType.Little;
            }
        }

        /// <summary>
        /// The checks run in order and test whether the type name contains the text, so the first
        /// containing name wins: "ed" gives Signed, "uns" gives Unsigned, "float" gives Float, and
        /// text matching none, such as "double", gives Double.
        /// </summary>
        private CANValueType ParseCANValueType(string typeStr)
        {
            if (CANValueType.Signed.ToString().ToLower().Contains(typeStr.ToLower()))
            {
                return CANValueType.Signed;
            }
            else if (CANValueType.Unsigned.ToString().ToLower().Contains(typeStr.ToLower()))
            {
                return CANValueType.Unsigned;
            }
            else if (CANValueType.Float.ToString().ToLower().Contains(typeStr.ToLower()))
            {
                return CANValueType.Float;
            }
            else
            {
                return CANValueType.Double;
            }
        }

        /// <summary>
        /// "std" or any part of it, in any case, gives STD; every other text gives XTD.
        /// </summary>
        private CANFrameFormat ParseCANFrameFormat(string formatStr)
        {
            if (CANFrameFormat.STD.ToString().ToLower().Contains(formatStr.ToLower()))
            {
                return CANFrameFormat.STD;
            }
            else
            {
                return CANFrameFormat.XTD;
            }
        }

        /// <summary>
        /// Signed and Unsigned signals must be 0 to 32 bits wide, and Float must be 32 or 64 bits,
        /// with 64 turned into Double. Double passes unchecked. The method can change ValueType as
        /// a side effect.
        /// </summary>
        private bool CheckSignal(CANSignalSetting signal)
        {
            bool ret = true;
            if (signal.ValueType == CANValueType.Signed || signal.ValueType == CANValueType.Unsigned )
            {
                if (signal.BitSize < 0 ||  signal.BitSize > 32)
                {
                    ret = false;
                }
            }
            else if (signal.ValueType == CANValueType.Float)
            {
                if (signal.BitSize == _convertMaxSignalNum)
                {
                    signal.ValueType = CANValueType.Double;
                }
                else
                {
                    ret = (signal.BitSize == 32 ? true : false);
                }
            }
            return ret;
        }

    }


}
