/*
 * Reads an XML Modbus device definition into an SMRDevice: options, registers, channels with their
 * alarms and values, and translation tables. LoadDefineFile gives the caller the arrays the
 * constructor pre-allocated, loads the document and calls ParseXmlFile. ParseXmlFile runs
 * ReadOptions, ReadRegisters, ReadChannels and ReadTransTables in that order, and each runs only
 * if the one before it returned 0. The Read methods return 0 for success and 2 for failure, while
 * the GetNodeAttrib overloads report whether an attribute exists and convert its text to the
 * target field's type. Reference numbers become zero-based addresses, data type names become
 * integer codes, and many out-of-range numbers are clamped rather than rejected.
 */
using System;
using System.Linq;
using System.Xml;

using MelviRix;
using MelviRix.Log;
using MelviRix.Modbus;

namespace MelviRix.Modbus
{
    /// <summary>
    /// One instance owns the backing arrays, so every SMRDevice filled through the same reader
    /// refers to the same option, register, channel and table arrays.
    /// </summary>
    public class DefineFileReader
    {
        /// <summary>
        /// Holds the pre-allocated arrays: 5 options, 10000 registers, 10000 channels and 100
        /// translation tables. Their lengths are the capacities the readers write into, and
        /// ReadOptions checks the option count against options.Length.
        /// </summary>
        SMRDevice consDeviceInfo;
        public DefineFileReader()
        {
            // Allocated once per reader and never reallocated by LoadDefineFile, so loading a
            // second file with the same reader writes into the arrays already handed to the first
            // caller.
            consDeviceInfo.options = new string[5];
            consDeviceInfo.registers = new SMRRegister[10000];
            consDeviceInfo.channels = new SMRChannel[10000];
            consDeviceInfo.transTables = new SMRTransTable[100];
        }

        /// <summary>
        /// Returns true only when ParseXmlFile succeeds, and logs each stage. deviceInfo is passed
        /// by ref so the parsers fill the caller's own variable.
        /// </summary>
        public bool LoadDefineFile(String path, ref SMRDevice deviceInfo)
        {
            bool result = false;
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start to load define file.");

            // Points deviceInfo at the reader's arrays before parsing. The readers index straight
            // into these arrays, so this must happen before ParseXmlFile.
            deviceInfo.options = consDeviceInfo.options;
            deviceInfo.registers = consDeviceInfo.registers;
            deviceInfo.channels = consDeviceInfo.channels;
            deviceInfo.transTables = consDeviceInfo.transTables;

            XmlDocument xmlDoc = new XmlDocument();
            // With XmlResolver set to null, XmlDocument.Load does not fetch external resources
            // such as DTDs referenced by the file.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(path);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Successfully load define file");
            }
            catch (Exception e)
            {
                // A load failure is only logged and parsing still runs on the empty document.
                // ParseXmlFile then finds no ModbusDevice node and returns false, so the method
                // still returns false.
                System.Console.WriteLine(e.Message);
                LogWriter.Instance.WriteToLog(e);
                result = false;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start to parse define file.");
            if (this.ParseXmlFile(xmlDoc, path, ref deviceInfo))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Successfully parse define file");
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Fills deviceInfo with a fixed sample. It has one register PV read with function code 3
        /// (Modbus read holding registers) at address 0, as data type 0, which is the code
        /// ConvertDataType gives INT16. It has one channel PV bound to that register by name,
        /// ranging from -100 to 100 V with 2 decimals. Unlike LoadDefineFile, it replaces the
        /// registers and channels arrays with arrays of exactly the needed size.
        /// </summary>
        private void CreateDemoDeviceInfo(ref SMRDevice deviceInfo)
        {
            deviceInfo.devName = "TestDev";
            deviceInfo.portNo = 502;
            deviceInfo.commandDelay = 2;
            deviceInfo.optionNum = 0;
            deviceInfo.registerNum = 1;
            deviceInfo.registers = new SMRRegister[deviceInfo.registerNum];
            deviceInfo.registers[0].address = 0x00;
            deviceInfo.registers[0].functionCode = 3;
            deviceInfo.registers[0].name = "PV";
            deviceInfo.registers[0].dataType = 0;
            deviceInfo.channelNum = 1;
            deviceInfo.channels = new SMRChannel[deviceInfo.channelNum];
            deviceInfo.channels[0].name = "PV";
            deviceInfo.channels[0].min = -100.0;
            deviceInfo.channels[0].max = 100.0;
            deviceInfo.channels[0].ratio = 1.0;
            deviceInfo.channels[0].offset = 0.0;
            deviceInfo.channels[0].unit = "V";
            deviceInfo.channels[0].deciPos = 2;
            deviceInfo.channels[0].alarmNum = 0;
            deviceInfo.channels[0].value = new SMRChannelValue();
            deviceInfo.channels[0].value.value = new SMRMODBUSValue();
            deviceInfo.channels[0].value.value.used = true;
            deviceInfo.channels[0].value.value.maskUsed = false;
            // All bits set with maskUsed false, the same state ReadModbusValue leaves for a value
            // that has no Mask attribute.
            deviceInfo.channels[0].value.value.mask = 0xFFFFFFFF;
            deviceInfo.channels[0].value.value.registerName = "PV";
            deviceInfo.channels[0].value.value.transTableName = "";
            deviceInfo.transTableNum = 0;
        }
        #region "xml file parse"

        /// <summary>
        /// Requires exactly one root ModbusDevice element with a non-empty Type attribute, which
        /// becomes devName. Every failure is logged and turned into false here; the numeric result
        /// codes of the section readers go no further than this method.
        /// </summary>
        private bool ParseXmlFile(XmlDocument xmlDoc, String path, ref SMRDevice deviceInfo)
        {
            int result = 2;
            String ndModbusDeviceStr = "ModbusDevice";
            // Selected from the document node, so only a root element named ModbusDevice matches.
            // A root with any other name gives a count of 0 and the parse fails.
            XmlNodeList devList = xmlDoc.SelectNodes(ndModbusDeviceStr);
            if (devList.Count == 1)
            {
                XmlNode devNode = devList.Item(0);
                // Read device Node
                if (GetNodeAttrib(devNode, "Type", ref deviceInfo.devName)
                    && deviceInfo.devName.Length > 0
                    && CheckDeviceName(path, deviceInfo.devName))
                {
                    // Protocol is optional. A missing attribute stores an empty string rather than
                    // keeping any earlier value.
                    if (!GetNodeAttrib(devNode, "Protocol", ref deviceInfo.protocol))
                    {
                        deviceInfo.protocol = "";
                    }
                    // The port is read only when Company is missing, empty or rejected by
                    // CheckDeviceName. Otherwise portNo keeps whatever value deviceInfo already
                    // held.
                    if (!GetNodeAttrib(devNode, "Company", ref deviceInfo.company)
                        || deviceInfo.company.Length <= 0
                        || !CheckDeviceName(path, deviceInfo.company))
                    {
                        this.ReadPortNo(devNode, ref deviceInfo.portNo);
                    }
                    this.ReadCommandDelay(devNode, ref deviceInfo.commandDelay);
                    // Each section runs only while result is 0, so the first failing section stops
                    // the rest and decides the return value.
                    result = this.ReadOptions(xmlDoc, devNode, ref deviceInfo.optionNum, deviceInfo.options);
                    if (result == 0)
                    {
                        result = this.ReadRegisters(xmlDoc, devNode, ref deviceInfo.registerNum, ref deviceInfo.registers);
                    }
                    if (result == 0)
                    {
                        result = this.ReadChannels(xmlDoc, devNode, ref deviceInfo.channelNum, ref deviceInfo.channels);
                    }
                    if (result == 0)
                    {
                        result = this.ReadTransTables(xmlDoc, devNode, ref deviceInfo.transTableNum, ref deviceInfo.transTables);
                    }
                    if (result != 0)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Error occured when parsing define file");
                        return false;
                    }
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Successfully parsed xml file.");
                    return true;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Error occured when parsing define file");
                    return false;
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Device node is wrong in define file");
                return false;
            }
        }
        /// <summary>
        /// PortNo is parsed as decimal and clamped to 1..65535, so 70000 becomes 65535 and 0
        /// becomes 1. Without the attribute the standard Modbus TCP port 502 is used. Non-numeric
        /// text makes Convert.ToInt32 throw, and no method here catches that exception.
        /// </summary>
        private void ReadPortNo(XmlNode devNode, ref int portNo)
        {
            if (GetNodeAttrib(devNode, "PortNo", ref portNo, 10))
            {
                if (portNo < 1)
                {
                    portNo = 1;
                }
                else if (portNo > 65535)
                {
                    portNo = 65535;
                }
            }
            else
            {
                portNo = 502;
            }
        }
        /// <summary>
        /// CommandDelay is parsed as hexadecimal, so "64" gives 100 and "10" gives 16. The value is
        /// then clamped to 0..10000, and it defaults to 0 when the attribute is absent.
        /// </summary>
        private void ReadCommandDelay(XmlNode devNode, ref int commandDelay)
        {
            if (GetNodeAttrib(devNode, "CommandDelay", ref commandDelay, 16))
            {
                if (commandDelay < 0)
                {
                    commandDelay = 0;
                }
                else if (commandDelay > 10000)
                {
                    commandDelay = 10000;
                }
            }
            else
            {
                commandDelay = 0;
            }
        }


        /// <summary>
        /// Base lookup used by every typed overload. It returns the attribute's text and sets exist
        /// to true, or returns an empty string with exist false when the attribute is missing.
        /// </summary>
        private string GetNodeAttrib(XmlNode node, String attri, ref bool exist)
        {
            string strVal = "";
            exist = false;
            XmlNode nodeAttri = node.Attributes.GetNamedItem(attri);
            if (nodeAttri != null)
            {
                strVal = nodeAttri.InnerText;
                exist = true;
            }
            return strVal;
        }
        /// <summary>
        /// Overwrites value only when the attribute exists, so a missing attribute leaves the
        /// caller's previous string, which may be null. ReadRegisters and ReadChannels start from
        /// an empty string so their Length test works in that case.
        /// </summary>
        private bool GetNodeAttrib(XmlNode node, String attri, ref string value)
        {
            bool result = false;
            bool exist = false;
            string strVal = GetNodeAttrib(node, attri, ref exist);
            if(exist) 
            {
                value = strVal; 
                result = true; 
            }
            return result; 
        }
        /// <summary>
        /// Converts with the given base, which defaults to hexadecimal. PortNo and the register
        /// Address pass 10 explicitly. Conversion errors throw out of this method instead of
        /// returning false.
        /// </summary>
        private bool GetNodeAttrib(XmlNode node, String attri, ref int value, Int32 fromBase=16)
        {
            bool result = false;
            bool exist = false;
            string strVal = GetNodeAttrib(node, attri, ref exist);
            if (exist)
            {
                value = Convert.ToInt32(strVal, fromBase);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Decimal conversion, used for FunctionCode. Text outside 0..255 or non-numeric text makes
        /// Convert.ToByte throw.
        /// </summary>
        private bool GetNodeAttrib(XmlNode node, String attri, ref byte value)
        {
            bool result = false;
            bool exist = false;
            string strVal = GetNodeAttrib(node, attri, ref exist);
            if (exist)
            {
                value = Convert.ToByte(strVal);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Decimal conversion to ushort. Values outside 0..65535 or non-numeric text make
        /// Convert.ToUInt16 throw.
        /// </summary>
        private bool GetNodeAttrib(XmlNode node, String attri, ref ushort value)
        {
            bool result = false;
            bool exist = false;
            string strVal = GetNodeAttrib(node, attri, ref exist);
            if (exist)
            {
                value = Convert.ToUInt16(strVal);
                result = true;
            }
            return result;
        }
        private bool GetNodeAttrib(XmlNode node, String attri, ref double value)
        {
            bool result = false;
            bool exist = false;
            string strVal = GetNodeAttrib(node, attri, ref exist);
            if (exist)
            {
                value = Convert.ToDouble(strVal);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Parses hexadecimal text, so "FF00" gives 65280. Convert with base 16 also accepts a
        /// leading 0x.
        /// </summary>
        private bool GetNodeAttrib(XmlNode node, String attri, ref uint value)
        {
            bool result = false;
            bool exist = false;
            string strVal = GetNodeAttrib(node, attri, ref exist);
            if (exist)
            {
                value = Convert.ToUInt32(strVal, 16);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Accepts only ASCII letters, digits and underscore. An empty string passes, which is why
        /// callers pair this check with a Length &gt; 0 test. A null argument throws on str.Length.
        /// </summary>
        private bool IsLetterFigureStr(string str)
        {
            bool result = true;
            long str_len = str.Length;
            for (int i = 0; i < str_len; ++i)
            {
                if (!IsLetterFigureChar(str[i]))
                {
                    result = false;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns false only when c lies outside a-z, A-Z and 0-9 and is not '_'. Non-ASCII
        /// letters, such as accented ones, are rejected.
        /// </summary>
        private bool IsLetterFigureChar(char c)
        {
            if ('a' > c || c > 'z')
            {
                if ('A' > c || c > 'Z')
                {
                    if ('0' > c || c > '9')
                    {
                        if (c != '_')
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        private bool CheckDeviceName(string fullPath, string deviceName)
        {
            return true;
        }
        /// <summary>
        /// Each Option needs a non-empty Name made of letters, digits or underscore, and the loop
        /// stops at the first bad name. More Option elements than options.Length (5 from the
        /// constructor) fails with 2 before any name is read. With no Options node the result is 0
        /// and optionNum is 0.
        /// </summary>
        private Int32 ReadOptions(XmlDocument xmlDoc, XmlNode devNode, ref Int32 optionNum, string[] options)
        {
            Int32 result = 0;
            String optionsStr = "ModbusDevice/Options";
            XmlNodeList nodeOptionsList = xmlDoc.SelectNodes(optionsStr);
            // Two or more Options nodes skip this block: the result stays 0 and optionNum keeps
            // the value it had before.
            if (nodeOptionsList != null && nodeOptionsList.Count <= 1)
            {
                // 存在するので、個々のオプションの読み込む。
                optionNum = 0;
                XmlNodeList optionNodeList = null;
                // Searched relative to devNode, so Option elements come from the device's own
                // Options child.
                if (this.GetSubNodeList(devNode, "Options/Option", ref optionNodeList) && optionNodeList != null)
                {
                    optionNum   = optionNodeList.Count;
                    if (optionNum > options.Length)
                    {
                        result = 2;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading option name failed.");
                    }
                    for (int i = 0; result == 0 && i < optionNum; ++i)
                    {
                        XmlNode optionNode = optionNodeList.Item(i);
                        bool exist = GetNodeAttrib(optionNode, "Name", ref options[i]);
                        // Reset to 2 before each check, so a bad name ends the loop through both
                        // the break and the loop condition.
                        result = 2;
                        if (exist && IsLetterFigureStr(options[i]) && options[i].Length > 0)
                        {
                            result = 0;
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading option name failed.");
                            break;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns false only for a null node. A path with no matches still returns true with an
        /// empty list, which callers treat as zero items.
        /// </summary>
        private bool GetSubNodeList(XmlNode node, String subNodeName, ref XmlNodeList subNodeList)
        {
            string ndOptionsStr = subNodeName;
            bool result = false;
            if (node != null)
            {
                subNodeList = node.SelectNodes(ndOptionsStr);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Same character check as the by-value overload. The string is only read, not changed.
        /// </summary>
        private bool IsLetterFigureStr(ref string str)
        {
            bool result = true;
            long str_len = str.Length;
            for (int i = 0; i < str_len; ++i)
            {
                if (!IsLetterFigureChar(str[i]))
                {
                    result = false;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Requires exactly one Registers node; otherwise it returns 2 without logging. Register
        /// elements with a missing or empty Name are skipped without being counted. Accepted
        /// registers are packed from index 0, so registerNum is both the count and the next free
        /// slot. The loop stops at the first register ReadOneRegister rejects.
        /// </summary>
        private Int32 ReadRegisters(XmlDocument xmlDoc, XmlNode devNode, ref Int32 registerNum, ref SMRRegister[] registers)
        {
            Int32 result = 2;
            String ndRegistersStr = "ModbusDevice/Registers";
            XmlNodeList nodeRegistersList = xmlDoc.SelectNodes(ndRegistersStr);
            if (nodeRegistersList != null && nodeRegistersList.Count == 1)
            {
                XmlNodeList registerNodeList = null;
                if (this.GetSubNodeList(devNode, "Registers/Register", ref registerNodeList) && registerNodeList != null)
                {
                    result = 0;
                    registerNum = 0;
                    for (int i = 0; result == 0 && i < registerNodeList.Count; ++i)
                    {
                        XmlNode registerNode = registerNodeList.Item(i);
                        string registerName = "";
                        GetNodeAttrib(registerNode, "Name", ref registerName);
                        if (registerName.Length > 0)
                        {
                            result = this.ReadOneRegister(registerNode, ref registers[registerNum]);
                            if (result == 0)
                            {
                                ++registerNum;
                            }
                        }
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading registers failed");
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a Modbus reference number into a zero-based protocol address. The holding-register
        /// function codes (read, write single, write multiple) subtract the 4-prefixed base that
        /// fits the number's width, and every other code uses the 3-prefixed input-register bases.
        /// For a holding register, 400010, 40010 and 4010 each give 9; for another code, 30005
        /// gives 4. A number below the smallest base gives 0.
        /// </summary>
        private static ushort ConvertModbusAddress(byte funcCode, Int64 refAddr)
        {
            ushort result = 0x00;
            if(funcCode == ModbusDefine.MRVALUE_FCWriteSingleReg 
                || funcCode == ModbusDefine.MRVALUE_FCReadHoldReg 
                || funcCode == ModbusDefine.MRVALUE_FCWriteMultiReg)
            {
                // Bases are tried from largest to smallest so that a six-digit number is not
                // matched by a shorter form. Without this order, 400001 would also satisfy >=
                // 40001 and produce a value outside the ushort range.
                if (refAddr >= 400001)
                {
                    result = (ushort)(refAddr - 400001);
                }
                else if (refAddr >= 40001)
                {
                    result = (ushort)(refAddr - 40001);
                }
                else if (refAddr >= 4001)
                {
                    result = (ushort)(refAddr - 4001);
                }
            }
            else
            {
                if(refAddr >= 300001)
                {
                    result = (ushort)(refAddr - 300001);
                }
                else if (refAddr >= 30001)
                {
                    result = (ushort)(refAddr - 30001);
                }
                else if (refAddr >= 3001)
                {
                    result = (ushort)(refAddr - 3001);
                }
            }
            return result;
        }
        /// <summary>
        /// Name (non-empty letters, digits, underscore), FunctionCode (decimal byte), Address
        /// (decimal) and DataType must all be present, or the register fails with a log entry. A
        /// function code outside MRVALUE_FCReadHoldReg..MRVALUE_FCWriteMultiReg, or an unknown data
        /// type, also returns 2, but without logging.
        /// </summary>
        private Int32 ReadOneRegister(XmlNode registerNode, ref SMRRegister reg)
        {
            Int32 result = 2;
            Int32 address = 0x00;
            string tmpDataType = "";

            if (
                GetNodeAttrib(registerNode, "Name", ref reg.name) 
                && this.IsLetterFigureStr(reg.name) 
                && reg.name.Length > 0
                && GetNodeAttrib(registerNode, "FunctionCode", ref reg.functionCode) 
                &&  GetNodeAttrib(registerNode, "Address", ref address, 10)
                && GetNodeAttrib(registerNode, "DataType", ref tmpDataType) 
                )
            {
                if (reg.functionCode >= ModbusDefine.MRVALUE_FCReadHoldReg && reg.functionCode <= ModbusDefine.MRVALUE_FCWriteMultiReg)
                {
                    // Address is clamped to 1..465535 before conversion. 465535 is 400001 + 65534,
                    // the highest six-digit holding reference, so it maps to address 65534.
                    if (address < 1)
                    {
                        address = 1;
                    }
                    else if (address > 465535)
                    {
                        address = 465535;
                    }
                    reg.address = ConvertModbusAddress(reg.functionCode, address);
                    reg.dataType = ConvertDataType(tmpDataType);
                    if (reg.dataType != -1)
                    {
                        result = 0;
                    }
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading one register failed");
            }
            return result;
        }
        /// <summary>
        /// Maps an exact, case-sensitive data type name to a code from 0 (INT16) to 9 (DOUBLE_L).
        /// Any other text, including a different letter case such as "int16", gives -1, which
        /// ReadOneRegister treats as failure.
        /// </summary>
        private Int32 ConvertDataType(string dataTypeStr)
        {
            Int32 result = -1;
            if(String.Compare(dataTypeStr,"INT16")==0)
            {
                result = 0;
            }
            if(String.Compare(dataTypeStr,"UINT16")==0)
            {
                result = 1;
            }
            if(String.Compare(dataTypeStr,"INT32_B")==0)
            {
                result = 2;
            }
            if(String.Compare(dataTypeStr,"INT32_L")==0)
            {
                result = 3;
            }
            if(String.Compare(dataTypeStr,"UINT32_B")==0)
            {
                result = 4;
            }
            if(String.Compare(dataTypeStr,"UINT32_L")==0)
            {
                result = 5;
            }
            if(String.Compare(dataTypeStr,"FLOAT_B")==0)
            {
                result = 6;
            }
            if(String.Compare(dataTypeStr,"FLOAT_L")==0)
            {
                result = 7;
            }
            if (String.Compare(dataTypeStr, "DOUBLE_B") == 0)
            {
                result = 8;
            }
            if (String.Compare(dataTypeStr, "DOUBLE_L") == 0)
            {
                result = 9;
            }
            return result;
        }
        
        /// <summary>
        /// Requires exactly one Channels node, otherwise it returns 2. Channel elements without a
        /// Name are skipped. Every other channel is read into the slot matching its node position,
        /// and chNum counts the channels read successfully. The first failing channel stops the
        /// loop and fails the whole parse.
        /// </summary>
        private Int32 ReadChannels(XmlDocument xmlDoc, XmlNode devNode, ref Int32 chNum, ref SMRChannel[] channels)
        {
            Int32 result = 2;
            String ndChannelsStr = "ModbusDevice/Channels";
            XmlNodeList nodeChannelsList = xmlDoc.SelectNodes(ndChannelsStr);
            if (nodeChannelsList != null && nodeChannelsList.Count == 1)
            {
                XmlNodeList channelNodeList = null;
                if (this.GetSubNodeList(devNode, "Channels/Channel", ref channelNodeList) && channelNodeList != null)
                {
                    result = 0;
                    chNum = 0;
                    
                    for (int i = 0; result == 0 && i < channelNodeList.Count; ++i)
                    {
                        XmlNode chNode = channelNodeList.Item(i);
                        string chName="";
                        GetNodeAttrib(chNode, "Name", ref chName);
                        if (chName.Length > 0)
                        {
                            result = this.ReadOneChannel(chNode, ref channels[i]);
                            if (result == 0)
                            {
                                ++chNum;
                            }
                        }
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading channel node failed.");
                }
            }
            return result;
        }
        /// <summary>
        /// Reads the channel's attributes, then its alarms, its Value node and its Init node, each
        /// stage only if the earlier ones returned 0. A missing DecimalPos, Min, Max or Unit
        /// attribute gets a default and sets the matching init flag's used to true. That flag is
        /// what lets ReadChInitSetting later read an Init sub-node for that field.
        /// </summary>
        private Int32 ReadOneChannel(XmlNode chNode, ref SMRChannel channel)
        {
            Int32 result = 2;

            // Any Name attribute, even an empty one, sets result to 0 here; ReadChannels has
            // already skipped nameless nodes.
            bool exist = GetNodeAttrib(chNode, "Name", ref channel.name);
            if (exist)
            {
                exist = channel.name.Length > 0;
                result = 0;
            }

            if (result == 0)
            {
                exist = GetNodeAttrib(chNode, "Option", ref channel.option);
                // Option is optional; when present it must consist of letters, digits or
                // underscore.
                if ((exist && IsLetterFigureStr(channel.option)) || !exist )
                {
                    // DecimalPos is parsed as hexadecimal and clamped to 0..5, so "8" becomes 5
                    // and "A" (10) also becomes 5.
                    if (GetNodeAttrib(chNode, "DecimalPos", ref channel.deciPos, 16))
                    {
                        if (channel.deciPos < 0)
                        {
                            channel.deciPos = 0;
                        }
                        else if (channel.deciPos > 5)
                        {
                            channel.deciPos = 5;
                        }
                        channel.init.deciPos.used = false;
                    }
                    else
                    {
                        channel.deciPos = 0;
                        channel.init.deciPos.used = true;
                    }

                    // Min and Max are clamped to plus or minus 1e16 (written 10E+15). Their
                    // defaults are 0.0 and 100.0.
                    if (GetNodeAttrib(chNode, "Min", ref channel.min))
                    {
                        if (channel.min < -10E+15)
                        {
                            channel.min = -10E+15;
                        }
                        else if (channel.min > +10E+15)
                        {
                            channel.min = +10E+15;
                        }
                        channel.init.min.used = false;
                    }
                    else
                    {
                        channel.min = 0.0;
                        channel.init.min.used = true;
                    }

                    if (GetNodeAttrib(chNode, "Max", ref channel.max))
                    {
                        if (channel.max < -10E+15)
                        {
                            channel.max = -10E+15;
                        }
                        else if (channel.max > +10E+15)
                        {
                            channel.max = +10E+15;
                        }
                        channel.init.max.used = false;
                    }
                    else
                    {
                        channel.max = 100.0;
                        channel.init.max.used = true;
                    }

                    // Reset first because the string overload leaves the field unchanged when Unit
                    // is missing.
                    channel.unit = "";
                    if (GetNodeAttrib(chNode, "Unit", ref channel.unit))
                    {
                        channel.init.unit.used = false;
                    }
                    else
                    {
                        channel.init.unit.used = true;
                    }
                    // ScaleRatio and ScaleOffset default to 1.0 and 0.0 and use the same plus or
                    // minus 1e16 clamp. They have no Init counterpart, so no used flag is set for
                    // them.
                    if (GetNodeAttrib(chNode, "ScaleRatio", ref channel.ratio))
                    {
                        if (channel.ratio < -10E+15)
                        {
                            channel.ratio = -10E+15;
                        }
                        else if (channel.ratio > +10E+15)
                        {
                            channel.ratio = +10E+15;
                        }
                    }
                    else
                    {
                        channel.ratio = 1.0;
                    }
                    if (GetNodeAttrib(chNode, "ScaleOffset", ref channel.offset))
                    {
                        if (channel.offset < -10E+15)
                        {
                            channel.offset = -10E+15;
                        }
                        else if (channel.offset > +10E+15)
                        {
                            channel.offset = +10E+15;
                        }
                    }
                    else
                    {
                        channel.offset = 0.0;
                    }
                }
            }
            if (result == 0)
            {
                // Four alarm slots are allocated for each channel, and ReadSpecifiedAlarms writes
                // to exactly these four indices.
                channel.alarms = new SMRChannelAlarm[4];
                result = this.ReadAlarms(chNode, ref channel.alarmNum, ref channel.alarms);
                // The numbered Alarm01..Alarm04 form is tried only when no plain Alarm element was
                // counted.
                if (channel.alarmNum == 0)
                {
                    result = this.ReadSpecifiedAlarms(chNode, ref channel.alarmNum, ref channel.alarms);
                }
            }
            if (result == 0)
            {
                result = this.ReadChannelValue(chNode, ref channel.value);
            }

            if (result == 0)
            {
                result = this.ReadChInitSetting(chNode, ref channel.init);
            }
            return result;
        }
        /// <summary>
        /// The result is 0 even when alarms fail to parse or are missing. alarmNum is the node
        /// count, capped at the array size, not the number of alarms read successfully.
        /// </summary>
        private Int32 ReadAlarms(XmlNode chNode, ref Int32 alarmNum, ref SMRChannelAlarm[] alarms)
        {
            Int32 result = 2;
            alarmNum = 0;
            XmlNodeList alarmNodeList = null;
            if (GetSubNodeList(chNode, "Alarms/Alarm", ref alarmNodeList))
            {
                alarmNum = alarmNodeList.Count;
                if (alarmNum > alarms.Length)
                {
                    alarmNum = alarms.Length;
                }
                for (int i = 0; i < alarmNum; i++)
                {
                    XmlNode alarmNode = alarmNodeList.Item(i);
                    if (alarmNode != null)
                    {
                        result = this.ReadOneAlarm(alarmNode, ref alarms[i]);
                    }
                }
                result = 0;
            }
            else
            {
                result = 0;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Alarm node does not exist");
            }
            return result;
        }
        /// <summary>
        /// Reads each numbered alarm node into its fixed slot, Alarm01 into index 0 through Alarm04
        /// into index 3, whichever others exist. alarmNum counts the alarms read. The first alarm
        /// that fails stops the remaining ones, and its code is returned.
        /// </summary>
        private Int32 ReadSpecifiedAlarms(XmlNode chNode, ref Int32 alarmNum, ref SMRChannelAlarm[] alarms)
        {
            Int32 result = 0;
            alarmNum = 0;
            XmlNodeList alarmNodeList = null;
            if (result == 0 && GetSubNodeList(chNode, "Alarms/Alarm01", ref alarmNodeList) && alarmNodeList.Count > 0)
            {
                XmlNode alarmNode = alarmNodeList.Item(0);
                if (alarmNode != null)
                {
                    result = this.ReadOneAlarm(alarmNode, ref alarms[0]);
                }
                if (result == 0)
                {
                    ++alarmNum;
                }
            }
            if (result == 0 && GetSubNodeList(chNode, "Alarms/Alarm02", ref alarmNodeList) && alarmNodeList.Count > 0)
            {
                XmlNode alarmNode = alarmNodeList.Item(0);
                if (alarmNode != null)
                {
                    result = this.ReadOneAlarm(alarmNode, ref alarms[1]);
                }
                if (result == 0)
                {
                    ++alarmNum;
                }
            }
            if (result == 0 && GetSubNodeList(chNode, "Alarms/Alarm03", ref alarmNodeList) && alarmNodeList.Count > 0)
            {
                XmlNode alarmNode = alarmNodeList.Item(0);
                if (alarmNode != null)
                {
                    result = this.ReadOneAlarm(alarmNode, ref alarms[2]);
                }
                if (result == 0)
                {
                    ++alarmNum;
                }
            }
            if (result == 0 && GetSubNodeList(chNode, "Alarms/Alarm04", ref alarmNodeList) && alarmNodeList.Count > 0)
            {
                XmlNode alarmNode = alarmNodeList.Item(0);
                if (alarmNode != null)
                {
                    result = this.ReadOneAlarm(alarmNode, ref alarms[3]);
                }
                if (result == 0)
                {
                    ++alarmNum;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the Type node first. When the resulting alarm type is the first entry of
        /// AlarmTypeTable, SetValue and Value are not read and the alarm succeeds on its type
        /// alone. Otherwise SetValue and then Value must also succeed.
        /// </summary>
        private Int32 ReadOneAlarm(XmlNode alarmNode, ref SMRChannelAlarm alarm)
        {
            Int32 result = 2;
            string defaultType = "";

            result = this.ReadAlarmTypeNode(alarmNode, ref defaultType, ref alarm.type);
            if(result == 0)
            {
                alarm.defaultType = defaultType;
                if (alarm.defaultType != ModbusDefine.AlarmTypeTable[0])
                {
                    result = this.ReadAlarmSetValueNode(alarmNode, ref alarm.defaultSetValue, ref alarm.setValue);
                    if (result == 0)
                    {
                        result = this.ReadAlarmValueNode(alarmNode, ref alarm.value);
                    }
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading one alarm failed");
            }
            return result;
        }

        /// <summary>
        /// The Type sub-node is required. A non-empty Register must consist of letters, digits or
        /// underscore and marks the type as register-driven; an absent or empty Register marks it
        /// unused. Trans is optional but checked when present. Kind, when it names an
        /// AlarmTypeTable entry, becomes defaultType; with neither a Register nor a valid Kind,
        /// defaultType falls back to the table's first entry.
        /// </summary>
        private Int32 ReadAlarmTypeNode(XmlNode alarmNode, ref String defaultType, ref SMRMODBUSValue type)
        {
            Int32 result = 2;
            XmlNode typeNode = null;
            if(GetSubNode( alarmNode, "Type", ref typeNode) && typeNode!=null)
            {
                // An empty Register attribute counts as absent here, so it takes the unused branch
                // instead of failing.
                bool typeRegisterExist = GetNodeAttrib( typeNode, "Register", ref type.registerName) && type.registerName.Length>0;
                if((typeRegisterExist && IsLetterFigureStr( type.registerName)))
                {
                    type.used = true;
                    result = 0;
                }
                else if(!typeRegisterExist)
                {
                    type.used = false;
                    result = 0;
                }

                if(result==0)
                {
                    // Reset to 2 so an invalid Trans name fails the type node.
                    result = 2;
                    bool exist = GetNodeAttrib( typeNode, "Trans", ref type.transTableName);
                    if((exist && IsLetterFigureStr( type.transTableName)) || !exist)
                    {
                        // All bits are set first so the mask stays full when Mask is absent.
                        type.mask = 0xFFFFFFFF;
                        // With a bool field this call resolves to the string-returning overload
                        // that takes ref bool exist, so maskUsed becomes true exactly when a Mask
                        // attribute exists.
                        GetNodeAttrib( typeNode,"Mask", ref type.maskUsed);
                        if(type.maskUsed)
                        {
                            GetNodeAttrib( typeNode,"Mask", ref type.mask);
                            if(type.mask<0)
                            {
                                type.mask = 0x00000000;
                            }
                            else if(type.mask > 0xFFFFFFFF)
                            {
                                type.mask = 0xFFFFFFFF;
                            }
                        }
                        result = 0;
                    }
                }
                if(result==0)
                {
                    string alarmTypeStr = "";
                    // Kind text that is not in AlarmTypeTable is ignored rather than failing the
                    // alarm.
                    bool kindExist = GetNodeAttrib(typeNode, "Kind", ref alarmTypeStr) && CheckAlarmTypeStr(alarmTypeStr);
                    if (kindExist)
                    {
                        defaultType = alarmTypeStr;
                    }
                    if (!typeRegisterExist && !kindExist)
                    {
                        defaultType = ModbusDefine.AlarmTypeTable[0];
                    }
                }
            }
            else
            {
                result = 2;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Error occured in XML file:Channel/Alarms/Alarm does not  have Type node");
            }
            if (result != 0)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading alarm type node failed");
            }
            return result;                
        }
        /// <summary>
        /// SetValue is optional: without it the set value is 0.0 and not register-driven. With a
        /// valid non-empty Register, the value comes from that register with no mask. With no
        /// Register, a numeric Value attribute is required. A Register that is present but has
        /// invalid characters fails the node.
        /// </summary>
        private Int32 ReadAlarmSetValueNode(XmlNode alarmNode, ref double defaultSetValue, ref SMRMODBUSValue setValue)
        {
            Int32 result = 2;
            XmlNode typeNode = null;
            if (GetSubNode(alarmNode, "SetValue", ref typeNode) && typeNode!=null)
            {
                bool setReg = GetNodeAttrib(typeNode, "Register", ref setValue.registerName) && setValue.registerName.Length > 0;
                if ( setReg && IsLetterFigureStr(setValue.registerName) )
                {
                    setValue.used = true;
                    setValue.maskUsed = false;
                    setValue.mask = 0xFFFFFFFF;
                    result = 0;
                }
                else if(!setReg)
                {
                    if(GetNodeAttrib(typeNode, "Value", ref defaultSetValue))
                    {
                        setValue.used = false;
                        result = 0;
                    }
                }
            }
            else
            {
                defaultSetValue = 0.0;
                setValue.used = false;
                result = 0;
            }
            if (result != 0)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading alarm set value node failed");
            }
            return result;
        }
        /// <summary>
        /// The Value sub-node with a valid Register is required. Its optional children DataError,
        /// ADError, PlusOver, MinusOver, Burnout/Type, Burnout/Value and Write are each read when
        /// present and marked unused when absent, stopping at the first that fails. Burnout/Type
        /// and Burnout/Value must be both present or both absent.
        /// </summary>
        private Int32 ReadChannelValue(XmlNode chNode, ref SMRChannelValue chValue)
        {
            XmlNode valueNode = null;
            Int32 result = 2;
            if (GetSubNode(chNode, "Value", ref valueNode) && valueNode != null)
            {
                result = this.ReadModbusValue(valueNode, ref chValue.value);
                if (result == 0)
                {
                    chValue.value.used = true;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading value node of one channel failed.");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading value node of one channel failed.");
            }
            // The names here and the values array must stay in the same order, and the write-back
            // below uses the same indices. Reordering one without the others attaches data to the
            // wrong field.
            string[] valueType = new string[] { "DataError", "ADError", "PlusOver", "MinusOver", "Burnout/Type", "Burnout/Value"  ,"Write"};
            SMRMODBUSValue[] values = new SMRMODBUSValue[] { chValue.dataError,chValue.adError, chValue.plusOver, chValue.minusOver,chValue.burnoutType,chValue.burnoutValue, chValue.writeValue};
            for (int i = 0; result == 0 && i < values.Length; ++i)
            {
                XmlNode errNode = null;
                if (GetSubNode(valueNode, valueType[i], ref errNode) && errNode != null)
                {
                    result = this.ReadModbusValue(errNode, ref values[i]);
                    if (result == 0)
                    {
                        values[i].used = true;
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading value node of one channel failed.");
                    }
                }
                else
                {
                    values[i].used = false;
                }
            }
            chValue.dataError   = values[0];
            chValue.adError     = values[1];
            chValue.plusOver    = values[2];
            chValue.minusOver   = values[3];
            chValue.burnoutType = values[4];
            chValue.burnoutValue= values[5];
            chValue.writeValue = values[6];

            // Either burnout entry alone fails the channel; for example, Burnout/Type without
            // Burnout/Value returns 2.
            if ((chValue.burnoutType.used && !chValue.burnoutValue.used)
                    || (!chValue.burnoutType.used && chValue.burnoutValue.used))
            {
                result = 2;
            }

            return result;
        }

        /// <summary>
        /// The Init node is optional; without it all four init entries are unused. With it, an
        /// entry is read only when its used flag is already true, meaning ReadOneChannel found that
        /// attribute missing, and only if the sub-node exists; otherwise the entry is marked
        /// unused. For example, a channel with no Min attribute but with Init/Min Register="R1"
        /// ends with init.min.used true and registerName R1.
        /// </summary>
        private Int32 ReadChInitSetting(XmlNode chNode, ref SMRChannelInitSetting initSetting)
        {
            Int32 result = 2;
            XmlNode initNode = null;
            if (GetSubNode(chNode, "Init", ref initNode) && initNode != null)
            {
                string[] initType = new string[] { "DecimalPos", "Min", "Max", "Unit" };
                SMRMODBUSValue[] inits = new SMRMODBUSValue[] { initSetting.deciPos, initSetting.min, initSetting.max, initSetting.unit };
                result = 0;
                for (int i = 0; result == 0 && i < inits.Length; ++i)
                {
                    XmlNode iniNode = null;
                    // Requires the flag set by ReadOneChannel, so an Init child for a field
                    // already given as an attribute is ignored.
                    if (inits[i].used && GetSubNode(initNode, initType[i], ref iniNode))
                    {
                        result = this.ReadModbusValue(iniNode, ref inits[i]);
                    }
                    else
                    {
                        inits[i].used = false;
                        result = 0;
                    }
                    if (result != 0)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading value node of one channel failed.");
                    }
                }
                initSetting.deciPos = inits[0];
                initSetting.min     = inits[1];
                initSetting.max     = inits[2];
                initSetting.unit    = inits[3];
            }
            else
            {
                initSetting.deciPos.used = false;
                initSetting.max.used = false;
                initSetting.min.used = false;
                initSetting.unit.used = false;
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// The Value sub-node with a valid, non-empty Register is required. Trans may be absent or
        /// present; because IsLetterFigureStr accepts an empty string, an empty Trans passes here,
        /// whereas ReadModbusValue rejects it.
        /// </summary>
        private Int32 ReadAlarmValueNode(XmlNode alarmNode, ref SMRMODBUSValue value)
        {
            Int32 result = 2;
            XmlNode typeNode = null;
            if (GetSubNode(alarmNode, "Value", ref typeNode) && typeNode != null)
            {
                if (GetNodeAttrib(typeNode, "Register", ref value.registerName) && IsLetterFigureStr(value.registerName) && value.registerName.Length > 0)
                {
                    bool exist = GetNodeAttrib(typeNode, "Trans", ref value.transTableName);
                    if ((exist && IsLetterFigureStr(value.transTableName)) || !exist)
                    {
                        value.used = true;

                        value.mask = 0xFFFFFFFF;
                        GetNodeAttrib(typeNode, "Mask", ref value.maskUsed);
                        if (value.maskUsed)
                        {
                            GetNodeAttrib(typeNode, "Mask", ref value.mask);
                            if (value.mask < 0)
                            {
                                value.mask = 0x00000000;
                            }
                            else if (value.mask > 0xFFFFFFFF)
                            {
                                value.mask = 0xFFFFFFFF;
                            }
                        }
                        result = 0;
                    }
                }
            }
            if (result != 0)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading alarm value node failed");
            }
            return result;
        }
        /// <summary>
        /// Accepts zero or one TransTables node; with none the result is 0 and transTableNum is 0,
        /// and with two or more it returns 2. More than 100 Table elements fails with 2, matching
        /// the 100-entry array from the constructor. Tables are read in order, and the first
        /// failure stops the loop.
        /// </summary>
        private Int32 ReadTransTables(XmlDocument xmlDoc, XmlNode devNode, ref Int32 transTableNum, ref SMRTransTable[] transTables)
        {
            Int32 result = 2;
            String ndTransTablesStr = "ModbusDevice/TransTables";
            XmlNodeList nodeTransTablesList = xmlDoc.SelectNodes(ndTransTablesStr);
            if (nodeTransTablesList !=null && nodeTransTablesList.Count <= 1)
            {
                result = 0;
                transTableNum = 0;
                XmlNodeList transTableList = null;
                if (this.GetSubNodeList(devNode, "TransTables/Table", ref transTableList) && transTableList != null)
                {
                    transTableNum = transTableList.Count;
                    if(transTableNum > 100)
                    {
                        result = 2;
                    }
                    for (int i = 0; result == 0 && i < transTableNum; ++i)
                    {
                        XmlNode transTableNode = transTableList.Item(i);
                        result = this.ReadOneTransTable(transTableNode, ref transTables[i]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// ToDataType "String" gives 1; "Int", any other text or no attribute gives 0. A non-empty
        /// Name of letters, digits or underscore is required.
        /// </summary>
        private Int32 ReadOneTransTable(XmlNode transTableNode, ref SMRTransTable transTable)
        {
            Int32 result = 2;
            transTable.toDataType = 0;
            string strVal = "";
            if (this.GetNodeAttrib(transTableNode, "ToDataType", ref strVal))
            {
                if (strVal == "String")
                {
                    transTable.toDataType = 1;
                }
                else if (strVal == "Int")
                {
                    transTable.toDataType = 0;
                }
            }

            if (GetNodeAttrib(transTableNode, "Name", ref transTable.transTable) && IsLetterFigureStr(transTable.transTable) && transTable.transTable.Length > 0)
            {
                // Each table gets new 100-entry From and To arrays before its values are read.
                transTable.from= new Int32[100];
                transTable.to = new string[100];
                result = this.ReadTransTableValue(transTableNode, ref transTable.transNum, ref transTable.from, ref transTable.to);
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading one transTable name failed");
            }
            return result;
        }
        /// <summary>
        /// Reads up to 100 Value children; extra ones are ignored rather than rejected, unlike the
        /// table-count limit. Each needs From, parsed as hexadecimal (so "1A" is 26), and To, kept
        /// as text. The first value missing either attribute fails the table, and no Value children
        /// gives 0 with a count of 0.
        /// </summary>
        private Int32 ReadTransTableValue(XmlNode transTableNode, ref Int32 transValueNum, ref Int32[] from, ref string[] to)
        {
            Int32 result = 2;
            XmlNodeList sortedValueList = null;
            if (this.GetSubNodeList(transTableNode, "Value", ref sortedValueList) && sortedValueList != null)
            {
                result = 0;
                transValueNum = sortedValueList.Count;
                if (transValueNum > 100)
                {
                    transValueNum = 100;
                }
                for (int i = 0; result == 0 && i < transValueNum; ++i)
                {
                    XmlNode transValueNode =sortedValueList.Item(i);
                    result = 2;
                    if (GetNodeAttrib(transValueNode, "From", ref from[i], 16) && GetNodeAttrib(transValueNode, "To", ref to[i]))
                    {
                        result = 0;
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading value node of one transTable failed");
                    }
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Reading value node of one transTable failed");
            }
            return result;
        }


        /// <summary>
        /// Takes the first node matching the XPath relative to node. With no match, subNode is left
        /// unchanged and false is returned, which is why callers also test for null.
        /// </summary>
        private bool GetSubNode(XmlNode node, String subNodeName, ref XmlNode subNode)
        {
            bool result = false;

            XmlNodeList nodeList = null;
            string maskStr = subNodeName;
            nodeList = node.SelectNodes(maskStr);
            if (nodeList.Count > 0)
            {
                subNode = nodeList.Item(0);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Requires a non-empty Register of letters, digits or underscore. Trans, when present,
        /// must be non-empty and valid. A Mask attribute turns maskUsed on, and its value replaces
        /// the default 0xFFFFFFFF. The used flag is not set here; callers set it on success.
        /// </summary>
        private Int32 ReadModbusValue(XmlNode node, ref SMRMODBUSValue modbusValue)
        {
            Int32 result = 2;
            if (GetNodeAttrib(node, "Register", ref modbusValue.registerName) 
                && IsLetterFigureStr(modbusValue.registerName) 
                && modbusValue.registerName.Length > 0)
            {
                bool exist = GetNodeAttrib(node, "Trans", ref modbusValue.transTableName);
                if ((exist && IsLetterFigureStr(modbusValue.transTableName)&&modbusValue.transTableName.Length>0  ) || !exist)
                {
                    modbusValue.mask = 0xFFFFFFFF;
                    GetNodeAttrib(node, "Mask", ref modbusValue.maskUsed);
                    if (modbusValue.maskUsed)
                    {
                        GetNodeAttrib(node, "Mask", ref modbusValue.mask);
                        if (modbusValue.mask < 0)
                        {
                            modbusValue.mask = 0x00000000;
                        }
                        else if (modbusValue.mask > 0xFFFFFFFF)
                        {
                            modbusValue.mask = 0xFFFFFFFF;
                        }
                    }
                    result = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// True only when the string equals one of the AlarmTypeTable entries exactly, including
        /// letter case.
        /// </summary>
        private bool CheckAlarmTypeStr(string alarmTypeStr)
        {
            bool result = false;
            if (ModbusDefine.AlarmTypeTable.Count(strInTable => strInTable == alarmTypeStr) > 0)
            {
                result = true;
            }else
            {
                result = false;
            }
            return result;
        }
        #endregion
    }
}
