/*
 * Drives a measuring instrument for voltage, current and motor values over an IComm link using
 * SCPI text commands. WTHandler opens the link and checks the *IDN? reply, then OnConnected
 * configures which numeric items the device returns. After that, ReadData polls a binary block and
 * ParseData turns each 4-byte float into a dictionary entry keyed by item position. WriteData maps
 * an integer command code to a set line and a readback query through MakeCommand, and
 * ParseCommandResult compares the readback with the request; the outcome is kept in cmdResult and
 * reported by the next ReadData. WTSetting holds the item list built from comma-separated lines by
 * WTFuncItem, and WTCmdItem rows form the code tables shared by the command builders and the
 * parsers.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Globalization;
using MelviRix.Log;

namespace MelviRix.Driver
{
    /// <summary>
    /// Connect must succeed before the other public methods are useful: they all talk through the
    /// same comm object, and OnConnected sets the binary float format that ParseData relies on.
    /// </summary>
    public class WTHandler
    {
        #region constructor

        /// <summary>
        /// Only stores the link and the settings; no I/O happens until Connect.
        /// </summary>
        public WTHandler(IComm comm, WTSetting setting)
        {
            this.comm = comm;
            this.setting = setting;
        }

        #endregion

        #region public method

        /// <summary>
        /// Returns true only when the link opens, the identity reply names an accepted maker and
        /// OnConnected's checked setup sends succeed. Any later failure closes the link again, so a
        /// false result after a successful Open leaves it closed.
        /// </summary>
        public bool Connect()
        {
            bool result = comm.Open();
            if (result == true)
            {
                String strIDorMsg = "";
                result = SendAndRecvOneLine(comm, "*IDN?", out strIDorMsg);
                if (result == true)
                {
                    // The *IDN? reply is comma-separated with the maker in the first field, and at
                    // least three fields are required.
                    String[] substring = strIDorMsg.Split(',');
                    if (substring.Length > 2 && (substring[0] == "YOKOGAWA" || substring[0] == "ZHIYUAN Electronics"))
                    {
                        result = OnConnected();
                        if (result == false)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device in WTCommImpl.Connect(), due to setup failed!");
                        }
                    }
                    else
                    {
                        result = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Failed to connect device in WTCommImpl.Connect(), due to unsupported device:{0}!", strIDorMsg));
                    }
                }
                // Reached when *IDN? failed, the maker was rejected or setup failed; all three
                // cases close the link here.
                if (result == false)
                {
                    comm.Close();
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device in WTCommImpl.Connect(), due to *IDN? command failed!");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device in WTCommImpl.Connect() due to open failed!");
            }
            return result;
        }

        /// <summary>
        /// Returns true whatever Close does.
        /// </summary>
        public bool Disconnect()
        {
            comm.Close();
            return true;
        }

        /// <summary>
        /// Sends its own *IDN? query. serialNo is the third reply field, taken only when the reply
        /// has more than three fields. interval and fifoMode are fixed defaults of 1 s and false
        /// and are not read from the device. The bool reflects only the exchange, so a short reply
        /// still returns true with an empty serialNo.
        /// </summary>
        public bool ReadBasicInfo(out String serialNo, out TimeSpan interval, out Boolean fifoMode)
        {
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;

            string response = "";
            bool result = SendAndRecvOneLine(comm, "*IDN?", out response);
            if (result == true)
            {
                String[] substring = response.Split(',');
                if (substring.Length > 3)
                {
                    serialNo = substring[2];
                }
            }
            return result;
        }

        /// <summary>
        /// Runs one poll: it queries the numeric values, receives them as an SCPI block into the
        /// shared dataBuffer and decodes them. dataTime is taken before the query, and
        /// configChanged stays false here. A transfer failure returns false with an empty
        /// dictionary. A successful but empty block returns true, also with an empty dictionary.
        /// </summary>
        public virtual bool ReadData(out DateTime dataTime, out Dictionary<Int32, List<Double>> dataDict, out Boolean configChanged)
        {
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;

            bool result = SendOneLine(comm, sendQueryDataMessage);
            if (result == true)
            {
                Int32 blockSize = 0;
                result = RecvBlockData(comm, dataBuffer, ref blockSize);
                if (result == true && blockSize > 0)
                {
                    ParseData(dataBuffer, blockSize, dataDict);
                }

            }
            return result;
        }

        /// <summary>
        /// Returns 1 when both the set line and the readback query were transferred, and 0
        /// otherwise. Whether the device actually took the value is not in this return; it is in
        /// cmdResult, which the next ReadData reports under key ItemList.Count + 2.
        /// </summary>
        public Int32 WriteData(Double value)
        {
            // The cast truncates toward zero, so 2010.9 selects code 2010.
            WTCmdParam cmdRecord = MakeCommand((Int32)value);
            bool result = SendOneLine(comm, cmdRecord.commandString);
            if (result == true)
            {
                // The reply is written straight into the command record, so ParseCommandResult can
                // compare it with the request.
                result = SendAndRecvOneLine(comm, cmdRecord.queriesResultCommand, out cmdRecord.strSettedVal);
            }
            if (result == true)
            {
                // ParseCommandResult can throw when a numeric readback does not parse; the
                // exception then leaves WriteData without updating cmdResult.
                cmdResult = ParseCommandResult(cmdRecord);
            }
            else
            {
                cmdResult = WTCmdResults.SET_ERR;
            }
            if (result == false)
                return 0;
            return 1;
        }

        #endregion

        #region private method

        /// <summary>
        /// Runs once per successful identity check, in a fixed order: reply format, number of
        /// items, one item line per ItemList entry, then remote mode and an integration stop, reset
        /// and start. It stops at the first failed send among the first three steps. The four
        /// closing sends are not checked, so they do not affect the result.
        /// </summary>
        protected virtual bool OnConnected()
        {
            // ParseData reads each value as a 4-byte float, which matches the FLOAT format set
            // here; the same line also switches reply headers and verbose replies off.
            bool result = SendOneLine(comm, sendSetMessageFormat);
            Thread.Sleep(100);
            if (result == true)
            {
                // The count sent here is also the bound ParseData uses, so the device and the
                // parser agree on how many values a block holds.
                String numberMsg = String.Format(sendSetNumberMessage, setting.ItemList.Count);
                result = SendOneLine(comm, numberMsg); 
            }
            Thread.Sleep(100);
            for (int index = 0; index < setting.ItemList.Count && result == true; ++index)
            {
                WTFuncItem item = setting.ItemList[index];
                // Builds the item line by direct concatenation, so Index 1 with Command "U,1"
                // gives ":NUMeric:ITEM1 U,1".
                String itemMsg = sendSetItemsMessage;
                itemMsg += item.Index + " ";
                itemMsg += item.Command;
                result = SendOneLine(comm, itemMsg);
                Thread.Sleep(10);
            }
            // After a successful setup, integration is stopped, reset and restarted, with 100 ms
            // pauses before the reset and before the start.
            if (result == true)
            {
                SendOneLine(comm, Remote_On);
                SendOneLine(comm, INTEG_STOP);

                Thread.Sleep(100);
                SendOneLine(comm, INTEG_RESet);

                Thread.Sleep(100);
                SendOneLine(comm, INTEG_STAR);
            }
            return result;
        }

        //解析数据
        protected virtual void ParseData(Byte[] buffer, Int32 bufferSize, Dictionary<Int32, List<Double>> datas)
        {
            // tmp is reused for every value, and all four of its bytes are overwritten on each
            // pass.
            Byte[] tmp = new Byte[4];
            // Decodes min(bufferSize / 4, ItemList.Count) values. With 3 items and a 20-byte
            // block, only 3 are read; with 3 items and an 8-byte block, only keys 1 and 2 get
            // values. A trailing group of fewer than 4 bytes is ignored.
            for (Int32 i = 0; i < bufferSize / 4 && i < setting.ItemList.Count; ++i)
            {
                // BitConverter reads in the host's byte order. For MSB_First the four bytes are
                // reversed, so a big-endian value comes out right on a little-endian host;
                // otherwise they are copied as received.
                if (cmdByteOrder == WTCmdByteOrders.MSB_First)
                {
                    for (int l = 0; l < 4; ++l)
                    {
                        tmp[3 - l] = buffer[i * 4 + l];
                    }
                }
                else
                {
                    for (int l = 0; l < 4; ++l)
                    {
                        tmp[l] = buffer[i * 4 + l];
                    }
                }
                // The same four bytes are read both as a float and as an integer bit pattern, so
                // the special patterns below are matched bit for bit rather than by float
                // comparison.
                Single v = BitConverter.ToSingle(tmp, 0);
                Int32 id = BitConverter.ToInt32(tmp, 0);

                Double dataValue = 0;
                // Two fixed bit patterns map to NaN and Double.MaxValue; every other pattern keeps
                // its float value, widened to double.
                if (id == 2123701230)
                    dataValue = Double.NaN;
                else if (id == 2123691370)
                    dataValue = Double.MaxValue;
                else
                    dataValue = v;
                // Keys follow list position starting at 1, not WTFuncItem.Index. Add would throw
                // on a repeated key, and ReadData passes a fresh dictionary for each poll.
                datas.Add(i + 1, new List<Double>() { dataValue });
            }
            // Two extra entries follow the values even when fewer values were decoded: key Count +
            // 1 holds 0 and key Count + 2 holds the last write result as an integer. With 3 items
            // these are keys 4 and 5.
            datas.Add(setting.ItemList.Count + 1, new List<Double>() { 0 });
            datas.Add(setting.ItemList.Count + 2, new List<Double>() { (Int32)cmdResult });

        }


        #region command

        /// <summary>
        /// Dispatches by code range: 1000–7999 go to MakePowerCommand, 8100–8499 to
        /// MakeMotorCommand, and the rest to the fixed cases below or to MakeOtherFloatCommand.
        /// Each path fills commandString (the set line), queriesResultCommand (the readback) and
        /// commandGroup, which ParseCommandResult and GetCodeIndexByValue use to turn a readback
        /// into a code. Codes outside every known case end in MakeOtherFloatCommand with empty
        /// strings.
        /// </summary>
        public virtual WTCmdParam MakeCommand(Int32 commandValue)
        {
            WTCmdParam cmd = new WTCmdParam();
            cmd.commandValue = commandValue;

            if (commandValue < 8000 && commandValue >= 1000)
            {
                MakePowerCommand(cmd);
            }
            else if (commandValue < 8500 && commandValue >= 8100)
            {
                MakeMotorCommand(cmd);
            }
            else
            {
                switch (cmd.commandValue)
                {
                    case 9000:				//积分重设
                        cmd.commandString = INTEG_RESet;
                        cmd.queriesResultCommand = INTEG_STATe;
                        // Each family shares one commandGroup, the code of its first member (9000,
                        // 9100, 9200, 9300 or 9400), so the parser can name a sibling code by
                        // adding an offset.
                        cmd.commandGroup = commandValue;
                        break;
                    case 9001:				//积分开始
                        cmd.commandString = INTEG_STAR;
                        cmd.queriesResultCommand = INTEG_STATe;
                        cmd.commandGroup = commandValue - 1;
                        break;
                    case 9002:				//积分停止
                        cmd.commandString = INTEG_STOP;
                        cmd.queriesResultCommand = INTEG_STATe;
                        cmd.commandGroup = commandValue - 2;
                        break;
                    case 9100:				//NULL 关
                        // The set line appends " 0" or " 1" and the query appends "?"; for
                        // example, 9101 sends ":NULL 1" and reads back ":NULL?".
                        cmd.commandString = WT_NULL;
                        cmd.commandString += " 0";
                        cmd.queriesResultCommand = WT_NULL;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue;
                        break;
                    case 9101:				//NULL 开
                        cmd.commandString = WT_NULL;
                        cmd.commandString += " 1";
                        cmd.queriesResultCommand = WT_NULL;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue - 1;
                        break;
                    case 9200:				//显示保持 关
                        cmd.commandString = LOCK_HOLD;
                        cmd.commandString += " 0";
                        cmd.queriesResultCommand = LOCK_HOLD;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue;
                        break;
                    case 9201:				//显示保持 开
                        cmd.commandString = LOCK_HOLD;
                        cmd.commandString += " 1";
                        cmd.queriesResultCommand = LOCK_HOLD;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue - 1;
                        break;
                    case 9300:				//面板锁定 关
                        cmd.commandString = LOCK_TLOCk;
                        cmd.commandString += " 0";
                        cmd.queriesResultCommand = LOCK_TLOCk;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue;
                        break;
                    case 9301:				//面板锁定 开
                        cmd.commandString = LOCK_TLOCk;
                        cmd.commandString += " 1";
                        cmd.queriesResultCommand = LOCK_TLOCk;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue - 1;
                        break;
                    case 9400:				//谐波测量 关
                        cmd.commandString = HARMONIC_STATE;
                        cmd.commandString += " 0";
                        cmd.queriesResultCommand = HARMONIC_STATE;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue;
                        break;
                    case 9401:				//谐波测量 开
                        cmd.commandString = HARMONIC_STATE;
                        cmd.commandString += " 1";
                        cmd.queriesResultCommand = HARMONIC_STATE;
                        cmd.queriesResultCommand += "?";
                        cmd.commandGroup = commandValue - 1;
                        break;
                    default:
                        MakeOtherFloatCommand(cmd);
                        break;
                }
            }
            return cmd;
        }


        /// <summary>
        /// Returns SET_OK when the readback matches the request. Otherwise it returns the command
        /// code that matches the state the device reports, or SET_ERR, SET_AUTO_NG or 0 when the
        /// reply is not recognised, depending on the branch. The split here is &lt;8000 and
        /// &lt;9000 on the code the record was built from.
        /// </summary>
        public virtual WTCmdResults ParseCommandResult(WTCmdParam cmd)
        {
            WTCmdResults eReturn = WTCmdResults.SET_ERR;

            if (cmd.commandValue < 8000)
            {
                eReturn = ParsePowerCommandResult(cmd);
            }
            else if (cmd.commandValue < 9000)
            {
                eReturn = ParseMoterCommandResult(cmd);
            }
            else
            {
                switch (cmd.commandValue)
                {
                    case 9000:                  // 积分重设
                        // Integration replies are compared as short state names. A reply of "STAR"
                        // to a reset request yields 9001, the code of the start command, and an
                        // unknown reply keeps SET_ERR.
                        if (cmd.strSettedVal == "RES")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else if (cmd.strSettedVal == "STAR")
                        {
                            eReturn = (WTCmdResults)(9001);
                        }
                        else if (cmd.strSettedVal == "STOP")
                        {
                            eReturn = (WTCmdResults)(9002);
                        }
                        break;
                    case 9001:                  // 积分开始
                        if (cmd.strSettedVal == "STAR")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else if (cmd.strSettedVal == "RES")
                        {
                            eReturn = (WTCmdResults)(9000);
                        }
                        else if (cmd.strSettedVal == "STOP")
                        {
                            eReturn = (WTCmdResults)(9002);
                        }
                        break;
                    case 9002:                  // 积分停止
                        if (cmd.strSettedVal == "STOP")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else if (cmd.strSettedVal == "RES")
                        {
                            eReturn = (WTCmdResults)(9000);
                        }
                        else if (cmd.strSettedVal == "STAR")
                        {
                            eReturn = (WTCmdResults)(9001);
                        }
                        break;
                    case 9100:                  // NULL 关
                        if (cmd.strSettedVal == "0")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            // A mismatch on an off code reports the on code, group + 1; for 9100,
                            // any reply other than "0" gives 9101.
                            eReturn = (WTCmdResults)(cmd.commandGroup + 1);
                        }
                        break;
                    case 9101:                  // NULL 开
                        if (cmd.strSettedVal == "1")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            // A mismatch on an on code reports the group itself, which is the off
                            // code, and this includes unexpected replies.
                            eReturn = (WTCmdResults)(cmd.commandGroup);
                        }
                        break;
                    case 9200:                  //显示保持 关
                        if (cmd.strSettedVal == "0")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            eReturn = (WTCmdResults)(cmd.commandGroup + 1);
                        }
                        break;
                    case 9201:                  //显示保持 开
                        if (cmd.strSettedVal == "1")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            eReturn = (WTCmdResults)(cmd.commandGroup);
                        }
                        break;
                    case 9300:                  // 面板锁定 关
                        if (cmd.strSettedVal == "0")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            eReturn = (WTCmdResults)(cmd.commandGroup + 1);
                        }
                        break;
                    case 9301:
                        if (cmd.strSettedVal == "1")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            eReturn = (WTCmdResults)(cmd.commandGroup);
                        }
                        break;
                    case 9400:                  // 谐波测量 关
                        if (cmd.strSettedVal == "0")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            eReturn = (WTCmdResults)(cmd.commandGroup + 1);
                        }
                        break;
                    case 9401:                  // 谐波测量 开
                        if (cmd.strSettedVal == "1")
                        {
                            eReturn = WTCmdResults.SET_OK;
                        }
                        else
                        {
                            eReturn = (WTCmdResults)(cmd.commandGroup);
                        }
                        break;
                    // float.Parse throws on a reply that is not numeric and uses the invariant
                    // culture. A mismatching value is looked up in uCodeTable, giving 9900 +
                    // lSetCode. For example, a readback of 0.5 gives 9904, the same code that
                    // requests 500ms. The result is 0 when the value is not found.
                    default:
                        if (cmd.commandValue >= 9901 && cmd.commandValue <= 9909)
                        {
                            float fCurVal = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                            // Exact float equality: the reply is parsed to float and compared with
                            // the table value, which is stored as float too; codeIndex comes from
                            // MakeOtherFloatCommand.
                            if (fCurVal == uCodeTable[cmd.codeIndex].fSetValue)
                            {
                                eReturn = WTCmdResults.SET_OK;
                            }
                            else
                            {
                                eReturn = GetCodeIndexByValue(uCodeTable, cmd.commandGroup, fCurVal, 0, uCodeTableLength);
                            }
                        }
                        break;
                }
            }
            return eReturn;
        }

        /// <summary>
        /// commandType and codeIndex are both the remainder after the thousands, and that remainder
        /// indexes eCodeTable directly. Remainders 0, 20 and 40 are the auto requests. Remainders
        /// in the gaps (13–19, 35–39 and 49 upward) set no command string.
        /// </summary>
        protected virtual void MakePowerCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";
            Int32 index = cmd.commandValue / 1000;
            cmd.commandGroup = index * 1000;

            // For example, 2010 gives element 2, group 2000 and index 10, so eCodeTable[10]
            // produces ":VOLTage:RANGE:ELEMent2 300V" with readback ":VOLTage:RANGE:ELEMent2?".
            Int32 remain = cmd.commandValue % 1000;
            cmd.commandType = remain;
            cmd.codeIndex = remain;

            if (cmd.commandType == uRangeStart)     // 电压自动
            {
                // Auto voltage is switched on by appending " 1", and its readback appends "?".
                cmd.commandString = String.Format(U_Auto, index);
                cmd.commandString += " 1";
                cmd.queriesResultCommand = String.Format(U_Auto, index);
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType == iRangeStart) // 内部电流自动
            {
                // Auto current on the direct input and on the external sensor input share one
                // combined readback query. ParsePowerCommandResult expects its reply as the
                // terminal name, then ';', then the auto flag.
                cmd.commandString = String.Format(I_DIRect, index, index, 1);
                cmd.queriesResultCommand = String.Format(I_QAuto, index, index);
            }
            else if (cmd.commandType == eiRangeStart) //外部电流自动
            {
                cmd.commandString = String.Format(I_EXTSensor, index, index, 1);
                cmd.queriesResultCommand = String.Format(I_QAuto, index, index);
            }
            else if (cmd.commandType > uRangeStart && cmd.commandType < uRangeEnd)		//电压
            {
                cmd.commandString = String.Format(U_Range, index);
                cmd.commandString += eCodeTable[remain].strSetValue;
                cmd.queriesResultCommand = String.Format(U_Range, index);
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType > iRangeStart && cmd.commandType < iRangeEnd)		//电流
            {
                cmd.commandString = String.Format(I_Range, index);
                cmd.commandString += eCodeTable[remain].strSetValue;
                cmd.queriesResultCommand = String.Format(I_Range, index);
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType > eiRangeStart && cmd.commandType < eiRangeEnd)		//外部电流
            {
                // External sensor ranges use the same range command as internal current; only the
                // table rows differ, so remainder 44 appends " 0.5V".
                cmd.commandString = String.Format(I_Range, index);
                cmd.commandString += eCodeTable[remain].strSetValue;
                cmd.queriesResultCommand = String.Format(I_Range, index);
                cmd.queriesResultCommand += "?";
            }
        }

        /// <summary>
        /// Codes are taken relative to 8100: type 0 is speed auto, 1–5 are speed ranges, 10 is
        /// torque auto and 11–15 are torque ranges. Both range families index the same six-row
        /// mCodeTable, and other types leave both strings empty.
        /// </summary>
        protected virtual void MakeMotorCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";
            cmd.commandGroup = 8100;
            cmd.commandType = cmd.commandValue - cmd.commandGroup;

            if (cmd.commandType == mSpeedStart)         // 转速自动
            {
                cmd.commandString = SPEed_AUTO;
                cmd.commandString += " 1";
                cmd.queriesResultCommand = SPEed_AUTO;
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType == mTorqueStart)	//转矩自动
            {
                cmd.commandString = TORQue_AUTO;
                cmd.commandString += " 1";
                cmd.queriesResultCommand = TORQue_AUTO;
                cmd.queriesResultCommand += "?";
            }
            else if (cmd.commandType > mSpeedStart && cmd.commandType < mSpeedEnd)	//转速
            {
                cmd.codeIndex = cmd.commandType;
                // The range line turns auto off and sets the range in one message; 8103 sends
                // ":MOTor:SPEed:AUTO 0;:MOTor:SPEed:RANge 5V".
                cmd.commandString = SPEed_RANGE;
                cmd.commandString += mCodeTable[cmd.codeIndex].strSetValue;
                cmd.queriesResultCommand = SPEed_QRANGE;
            }
            else if (cmd.commandType > mTorqueStart && cmd.commandType < mTorqueEnd)	//转矩
            {
                // Torque gets group 8110 and index type % 10. So 8113 selects mCodeTable[3], and a
                // mismatched readback is reported as 8110 plus that row's code.
                cmd.commandGroup += 10;
                cmd.codeIndex = cmd.commandType % 10;
                cmd.commandString = TORQue_RANGE;
                cmd.commandString += mCodeTable[cmd.codeIndex].strSetValue;
                cmd.queriesResultCommand = TORQue_QRANGE;
            }
        }

        /// <summary>
        /// Only codes 9901–9909 produce a command; any other code that reaches here leaves both
        /// strings empty, with group 9900.
        /// </summary>
        protected virtual void MakeOtherFloatCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";
            cmd.commandGroup = 9900;
            cmd.commandType = 0;

            if (cmd.commandValue >= 9901 && cmd.commandValue <= 9909)		//测试刷新周期
            {
                // The index is the code minus 9901, so 9904 selects uCodeTable[3] and sends ":RATE
                // 500ms".
                cmd.codeIndex = cmd.commandValue - 9901;
                cmd.commandString = UPDate_RATE;
                cmd.commandString += uCodeTable[cmd.codeIndex].strSetValue;
                cmd.queriesResultCommand = UPDate_RATE;
                cmd.queriesResultCommand += "?";
            }
        }

        /// <summary>
        /// Branches on the index set by MakePowerCommand: 0, 20 and 40 are the auto requests, and
        /// the three bands are range requests. Numeric replies are parsed with the invariant
        /// culture, and float.Parse throws on text that is not a number.
        /// </summary>
        protected virtual WTCmdResults ParsePowerCommandResult(WTCmdParam cmd)
        {
            WTCmdResults eReturn = WTCmdResults.SET_ERR;
            if (cmd.codeIndex == 0)//量程自动
            {
                if (cmd.strSettedVal == "1")
                {
                    eReturn = WTCmdResults.SET_OK;
                }
                else
                {
                    eReturn = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.codeIndex == 20)//内部电流自动
            {
                // "DIR;1" is OK; a reply naming another terminal, or an auto flag other than 1,
                // gives SET_AUTO_NG. Without a ';', IndexOf gives -1 and the whole reply is
                // compared, which fails.
                if (cmd.strSettedVal.StartsWith("DIR"))
                {
                    Int32 pos = cmd.strSettedVal.IndexOf(';');
                    if (cmd.strSettedVal.Substring(pos + 1) == "1")
                    {
                        eReturn = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        eReturn = WTCmdResults.SET_AUTO_NG;
                    }
                }
                else
                {
                    eReturn = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.codeIndex == 40)//外部电流自动
            {
                if (cmd.strSettedVal.StartsWith("SENS"))
                {
                    Int32 pos = cmd.strSettedVal.IndexOf(';');
                    if (cmd.strSettedVal.Substring(pos + 1) == "1")
                    {
                        eReturn = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        eReturn = WTCmdResults.SET_AUTO_NG;
                    }
                }
                else
                {
                    eReturn = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.commandType > uRangeStart && cmd.commandType < uRangeEnd)//电压
            {
                // A readback of 300 against a 150 request fails the equality check and is looked
                // up in rows 0–12, giving group + 10, for example 2010 for element 2.
                float fCurVal = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                if (fCurVal == eCodeTable[cmd.codeIndex].fSetValue)
                {
                    eReturn = WTCmdResults.SET_OK;
                }
                else
                {
                    eReturn = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, fCurVal, uRangeStart, uRangeEnd);
                }
            }
            else if (cmd.commandType > iRangeStart && cmd.commandType < iRangeEnd)//电流
            {
                if (!cmd.strSettedVal.StartsWith("EXT"))
                {
                    float fCurVal = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                    if (fCurVal == eCodeTable[cmd.codeIndex].fSetValue)
                    {
                        eReturn = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        eReturn = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, fCurVal, iRangeStart, iRangeEnd);
                    }
                }
                else
                {
                    // The element is on the external sensor input, so the value after the comma is
                    // looked up only in the external band. A reply such as "EXT,0.5" yields group
                    // + 44, not group + 27, although both rows hold 0.5.
                    Int32 pos = cmd.strSettedVal.IndexOf(',');
                    float fCurVal = float.Parse(cmd.strSettedVal.Substring(pos + 1), CultureInfo.InvariantCulture);
                    eReturn = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, fCurVal, eiRangeStart, eiRangeEnd);
                }
            }
            else if (cmd.commandType > eiRangeStart && cmd.commandType < eiRangeEnd)//外部电流
            {
                // This is the mirror case: an external range request whose reply lacks the "EXT"
                // prefix is looked up in the internal band.
                if (cmd.strSettedVal.StartsWith("EXT"))
                {
                    Int32 pos = cmd.strSettedVal.IndexOf(',');
                    float fCurVal = float.Parse(cmd.strSettedVal.Substring(pos + 1), CultureInfo.InvariantCulture);
                    if (fCurVal == eCodeTable[cmd.codeIndex].fSetValue)
                    {
                        eReturn = WTCmdResults.SET_OK;
                    }
                    else
                    {
                        eReturn = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, fCurVal, eiRangeStart, eiRangeEnd);
                    }
                }
                else
                {
                    float fCurVal = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                    eReturn = GetCodeIndexByValue(eCodeTable, cmd.commandGroup, fCurVal, iRangeStart, iRangeEnd);
                }
            }
            return eReturn;
        }

        /// <summary>
        /// Mirrors ParsePowerCommandResult for motor codes: commandType picks the branch and
        /// codeIndex picks the row.
        /// </summary>
        protected virtual WTCmdResults ParseMoterCommandResult(WTCmdParam cmd)
        {
            WTCmdResults eReturn = WTCmdResults.SET_ERR;
            if (cmd.commandType == mSpeedStart || cmd.commandType == mTorqueStart)//转速、力矩自动
            {
                if (cmd.strSettedVal == "1")
                {
                    eReturn = WTCmdResults.SET_OK;
                }
                else
                {
                    eReturn = WTCmdResults.SET_AUTO_NG;
                }
            }
            else if (cmd.commandType > mSpeedStart && cmd.commandType < mSpeedEnd)//转速
            {
                float fCurVal = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                if (fCurVal == mCodeTable[cmd.codeIndex].fSetValue)
                {
                    eReturn = WTCmdResults.SET_OK;
                }
                else
                {
                    eReturn = GetCodeIndexByValue(mCodeTable, cmd.commandGroup, fCurVal, mSpeedStart, mSpeedEnd);
                }
            }
            else if (cmd.commandType > mTorqueStart && cmd.commandType < mTorqueEnd)//转矩
            {
                float fCurVal = float.Parse(cmd.strSettedVal, CultureInfo.InvariantCulture);
                if (fCurVal == mCodeTable[cmd.codeIndex].fSetValue)
                {
                    eReturn = WTCmdResults.SET_OK;
                }
                else
                {
                    // Torque rows are searched as 0–6 because the table is shared with speed.
                    // Group 8110 keeps the returned codes in the torque range, so a reading of 10
                    // gives 8114.
                    eReturn = GetCodeIndexByValue(mCodeTable, cmd.commandGroup, fCurVal, mTorqueStart - 10, mTorqueEnd - 10);
                }
            }
            else
            {
                eReturn = WTCmdResults.SET_ERR;
            }
            return eReturn;
        }

        /// <summary>
        /// Searches [starti, endi) in order for the first row whose fSetValue equals val and
        /// returns commandGroup + lSetCode. It returns 0 when nothing matches or when val is 0.
        /// </summary>
        protected virtual WTCmdResults GetCodeIndexByValue(WTCmdItem[] codeTable, Int32 commandGroup, float val, Int32 starti, Int32 endi)
        {
            Int32 cmd = 0;
            // A non-positive end means search to the end, but the search stops one row short of
            // the table length.
            if (endi <= 0)
            {
                endi = codeTable.Length - 1;
            }
            // A start past the table falls back to searching from row 0.
            if (starti >= codeTable.Length)
            {
                starti = 0;
            }
            // Zero is skipped because the auto and filler rows store 0, and a reading of 0 would
            // otherwise match the first such row.
            if (val != 0)
            {
                for (Int32 i = starti; i < endi; ++i)
                {
                    if (codeTable[i].fSetValue == val)
                    {
                        // lSetCode equals the row's position in eCodeTable and mCodeTable, and
                        // position plus 1 in uCodeTable, so the sum reproduces the code that would
                        // request that range.
                        cmd = commandGroup + codeTable[i].lSetCode;
                        break;
                    }
                }
            }
            return ((WTCmdResults)cmd);
        }

        #endregion

        #region data

        /// <summary>
        /// Sends one command and reads one reply ended by CR LF. On failure it logs the command,
        /// the reply so far and the result, and the caller gets false with whatever response holds.
        /// </summary>
        protected bool SendAndRecvOneLine(IComm comm, String command, out String response)
        {
            response = "";
            // A newline terminator is added for every link type except these two, which receive
            // the text unchanged.
            if (!(comm is SyncTMComm) && !(comm is SyncTMCommProxy))
            {
                command += "\n";
            }
            bool result = comm.SendString(command);
            if (result == true)
            {
                result = comm.RecvString(out response, new Byte[] { 0x0D, 0x0A }, null);
            }
            if (result == false)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                                              String.Format("SendAndRecvOneLine failed. cmd:{0}, response:{1}, result:{2}",
                                                            command, response, result));
            }
            return result;
        }

        /// <summary>
        /// Uses the same newline rule as SendAndRecvOneLine but reads no reply.
        /// </summary>
        protected bool SendOneLine(IComm comm, String command)
        {
            if (!(comm is SyncTMComm) && !(comm is SyncTMCommProxy))
            {
                command += "\n";
            }
            bool result = comm.SendString(command);
            if (result == false)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                                              String.Format("SendOneLine failed. cmd:{0}, result:{1}",
                                                            command, result));
            }
            return result;
        }

        /// <summary>
        /// Copies the received block into the caller's fixed buffer and reports the copied length;
        /// a block longer than blockData is cut to that length. A failed or null receive sets
        /// blockSize to 0 and logs. A successful call with null data still returns true, and
        /// ReadData then skips decoding because blockSize is 0.
        /// </summary>
        protected bool RecvBlockData(IComm comm, Byte[] blockData, ref Int32 blockSize)
        {
            Byte[] data = null;
            bool result = comm.ReceiveSCPIBlock(out data, 0, 2048);
            if (result == true && data != null)
            {
                blockSize = (data.Length > blockData.Length ? blockData.Length : data.Length);
                Array.Copy(data, blockData, blockSize);
            }
            else
            {
                blockSize = 0;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                                              String.Format("RecvBlockData falied. result:{0}, blockSize:{1}",
                                                            result, blockSize));
            }
            return result;
        }

        #endregion
        #endregion

        #region member data

        /// <summary>
        /// Start indices of the voltage band and the speed band; both are 0, the auto rows of their
        /// tables.
        /// </summary>
        protected int   uRangeStart      = 0;
        protected int   mSpeedStart      = 0;

        protected IComm comm;
        protected WTSetting setting;
        /// <summary>
        /// Last write outcome, set by WriteData and read by ParseData; before any write it holds
        /// the enum's default value.
        /// </summary>
        protected WTCmdResults cmdResult;
        /// <summary>
        /// Decides whether ParseData reverses each 4-byte group. WTHandler never assigns it, so it
        /// keeps its default unless a derived class sets it.
        /// </summary>
        protected WTCmdByteOrders cmdByteOrder;

        //资源缓冲区 和 串口接收缓冲区
        protected const int dataBufferSize = 1024 * 100;
        /// <summary>
        /// Receive buffer for ReadData, 102400 bytes; each poll overwrites it from the start.
        /// </summary>
        protected Byte[] dataBuffer = new byte[dataBufferSize];
        protected Byte[] serialPortDataBuffer = new byte[dataBufferSize];

        //Command Format:
        protected string  U_Range             = ":VOLTage:RANGE:ELEMent{0}";
        /// <summary>
        /// {0} is the element number filled in by MakePowerCommand; the range and auto strings get
        /// a value or "?" appended.
        /// </summary>
        protected string  U_Auto              = ":VOLTAGE:AUTO:ELEMent{0}";
        protected string  I_Range             = ":CURRent:RANGE:ELEMent{0}";
        protected string  I_Auto              = ":CURRent:AUTO:ELEMent{0}";
        /// <summary>
        /// Selects the input terminal and sets auto range in one line; {0} is the element and {1}
        /// is the value after AUTO.
        /// </summary>
        protected string  I_EXTSensor         = ":INP:CURR:TERM:ELEM{0} SENS;:CURRent:AUTO:ELEMent{0} {1}";
        protected string  I_DIRect            = ":INP:CURR:TERM:ELEM{0} DIR;:CURRent:AUTO:ELEMent{0} {1}";
        protected string  I_QAuto             = ":INP:CURR:TERM:ELEM{0}?;:CURRent:AUTO:ELEMent{0}?";
        /// <summary>
        /// Range strings switch auto off before setting the range, so a range request also leaves
        /// auto mode; the matching query strings only read the range.
        /// </summary>
        protected string  SPEed_RANGE         = ":MOTor:SPEed:AUTO 0;:MOTor:SPEed:RANge";
        protected string  SPEed_QRANGE        = ":MOTor:SPEed:RANge?";
        protected string  SPEed_AUTO          = ":MOTor:SPEed:AUTO";
        protected string  TORQue_RANGE        = ":MOTor:TORQue:AUTO 0;:MOTor:TORQue:RANge";
        protected string  TORQue_QRANGE       = ":MOTor:TORQue:RANge?";
        protected string  TORQue_AUTO         = ":MOTor:TORQue:AUTO";
        protected string  INTEG_STAR          = ":INTEGrate:STARt";
        protected string  INTEG_STOP          = ":INTEGrate:STOP";
        protected string  INTEG_RESet         = ":INTEGrate:RESet";
        protected string  INTEG_STATe         = ":INTEGrate:STATe?";
        protected string  WT_NULL             = ":NULL";
        protected string  LOCK_HOLD           = ":HOLD";
        protected string  LOCK_TLOCk          = ":SYSTem:TLOCk";
        protected string  HARMONIC_STATE      = "HARMONICS:STATE";
        protected string  UPDate_RATE         = ":RATE";
        protected string  Remote_On           = ":COMMunicate:REMote 1";

        protected string sendSetNumberMessage = ":NUMeric:NUMber {0}";
        protected string sendSetItemsMessage  = ":NUMeric:ITEM";
        protected string sendSetMessageFormat = ":NUMERIC:FORMAT FLOAT;:COMMunicate:HEADer 0;:COMMunicate:VERBose 0";
        protected string sendQueryCFMessage   = ":CFACtor?";
        protected string sendSetCFMessage     = ":CFACtor 3";
        protected string sendQueryDataMessage = ":NUMeric:VALue?";

        protected Int32  eCodeTableLength = 51;
        //电功率测量电压
        protected Int32  uRangeEnd        = 13;

        //电功率测量电流
        protected Int32  iRangeStart      = 20;
        /// <summary>
        /// Band ends are exclusive: voltage ranges are 1–12, internal current 21–34 and external
        /// 41–48, with 0, 20 and 40 as the auto rows.
        /// </summary>
        protected Int32  iRangeEnd        = 35;

        //电功率测量电流(外接传感器)
        protected Int32  eiRangeStart     = 40;
        protected Int32  eiRangeEnd       = 49;

        /// <summary>
        /// Indexed directly by the code remainder, so rows 13–19, 35–39, 49 and 50 are fillers with
        /// value 0 and no text; removing or reordering rows would shift every power code.
        /// strSetValue carries a leading space so it can be appended to a command.
        /// </summary>
        protected WTCmdItem[] eCodeTable = new WTCmdItem[] 
        {
            new WTCmdItem(0,	 0,		"AUTO"	),
            new WTCmdItem(1,	 1.5f,	" 1.5V"	),
            new WTCmdItem(2,	 3,		" 3V"	),
            new WTCmdItem(3,	 6,		" 6V"	),
            new WTCmdItem(4,	 10,	" 10V"	),
            new WTCmdItem(5,	 15,	" 15V"	),
            new WTCmdItem(6,	 30,	" 30V"	),
            new WTCmdItem(7,	 60,	" 60V"	),
            new WTCmdItem(8,	 100,	" 100V"	),
            new WTCmdItem(9,	 150,	" 150V"	),
            new WTCmdItem(10,	 300,	" 300V"	),
            new WTCmdItem(11,	 600,	" 600V"	),
            new WTCmdItem(12,	 1000,	" 1000V"),
            new WTCmdItem(13,	 0,		""		),
            new WTCmdItem(14,	 0,		""		),
            new WTCmdItem(15,	 0,		""		),
            new WTCmdItem(16,	 0,		""		),
            new WTCmdItem(17,	 0,		""		),
            new WTCmdItem(18,	 0,		""		),
            new WTCmdItem(19,	 0,		""		),
            new WTCmdItem(20,	 0,		"AUTO"	),
            new WTCmdItem(21,	 0.005f," 5mA"	),
            new WTCmdItem(22,	 0.01f,	" 10mA"	),
            new WTCmdItem(23,	 0.02f,	" 20mA"	),
            new WTCmdItem(24,	 0.05f,	" 50mA"	),
            new WTCmdItem(25,	 0.1f,	" 0.1A"	),
            new WTCmdItem(26,	 0.2f,	" 0.2A"	),
            new WTCmdItem(27,	 0.5f,	" 0.5A"	),
            new WTCmdItem(28,	 1,		" 1A"	),
            new WTCmdItem(29,	 2,		" 2A"	),
            new WTCmdItem(30,	 5,		" 5A"	),
            new WTCmdItem(31,	 10,	" 10A"	),
            new WTCmdItem(32,	 20,	" 20A"	),
            new WTCmdItem(33,	 30,	" 30A"	),
            new WTCmdItem(34,	 50,	" 50A"	),
            new WTCmdItem(35,	 0,		""		),
            new WTCmdItem(36,	 0,		""		),
            new WTCmdItem(37,	 0,		""		),
            new WTCmdItem(38,	 0,		""		),
            new WTCmdItem(39,	 0,		""		),
            new WTCmdItem(40,	 0,		"AUTO"	),
            new WTCmdItem(41,	 0.05f,	" 50mV"	),
            new WTCmdItem(42,	 0.1f,	" 0.1V"	),
            new WTCmdItem(43,	 0.2f,	" 0.2V"	),
            new WTCmdItem(44,	 0.5f,	" 0.5V"	),
            new WTCmdItem(45,	 1,		" 1V"	),
            new WTCmdItem(46,	 2,		" 2V"	),
            new WTCmdItem(47,	 5,		" 5V"	),
            new WTCmdItem(48,	 10,	" 10V"	),
            new WTCmdItem(49,	 0,		""		),
            new WTCmdItem(50,	 0,		""		),
        };
        protected Int32		mCodeTableLength	= 6;
        //电机测量转速
        protected Int32		mSpeedEnd			= 6;
        //电机测量转矩
        protected Int32		mTorqueStart		= 10;
        protected Int32		mTorqueEnd			= 16;
        /// <summary>
        /// Shared by speed (types 1–5) and torque (types 11–15, through % 10), so one row list
        /// serves both families.
        /// </summary>
        protected WTCmdItem[] mCodeTable = new WTCmdItem[]
        {
            new WTCmdItem(0,    0,	"AUTO"	),
            new WTCmdItem(1,    1,	" 1V"	),
            new WTCmdItem(2,    2,	" 2V"	),
            new WTCmdItem(3,    5,	" 5V"	),
            new WTCmdItem(4,    10,	" 10V"	),
            new WTCmdItem(5,    20,	" 20V"	),
        };

        //测试周期
        protected Int32  uCodeTableLength = 9;
        /// <summary>
        /// Unlike the other tables, row i holds lSetCode i + 1, so 9900 + lSetCode gives back the
        /// request code, for example 9901 for row 0.
        /// </summary>
        protected WTCmdItem[] uCodeTable = new WTCmdItem[]
        {
            new WTCmdItem(1,	0.05f,	" 50ms"	),
            new WTCmdItem(2,	0.1f,	" 100ms"),
            new WTCmdItem(3,	0.2f,	" 200ms"),
            new WTCmdItem(4,	0.5f,	" 500ms"),
            new WTCmdItem(5,	1,		" 1s"	),
            new WTCmdItem(6,	2,		" 2s"	),
            new WTCmdItem(7,	5,		" 5s"	),
            new WTCmdItem(8,	10,		" 10s"	),
            new WTCmdItem(9,	20,		" 20s"	),
        };
        #endregion
    }

    /// <summary>
    /// One configured measurement item. OnConnected sends its Command text for the item, and its
    /// list position decides the dictionary key in ParseData.
    /// </summary>
    public class WTFuncItem
    {
        public int Index { get; set; }
        public String Func { get; set; }
        public String Module { get; set; }
        public String Order { get; set; }
        public String Unit { get; set; }
        public String Command
        {
            get; set;
        }
        public Double Min { get; set; }
        public Double Max { get; set; }

        public WTFuncItem()
        {
            Index = 0;
            Func = "";
            Module = "";
            Order = "";
            Unit = "";
            Command = "";
            Min = 0;
            Max = 100;
        }

        /// <summary>
        /// Parses a comma-separated line: field 0 is Index, 1 Unit, 2 Min, 3 Max, 8 Func, and 9
        /// Module and 10 Order when present; fields 4–7 are not read. Numbers use the invariant
        /// culture, and Int32.Parse or Double.Parse throws on bad text. A line with fewer than
        /// eight fields sets nothing; this constructor does not chain to the default one, so
        /// strings stay null and Min and Max stay 0.
        /// </summary>
        public WTFuncItem(String itemParam)
        {
            String[] substrings = itemParam.Split(',');
            if (substrings.Length >= 8)
            {
                Index = Int32.Parse(substrings[0]);
                this.Unit = substrings[1];
                this.Min = Double.Parse(substrings[2], CultureInfo.InvariantCulture);
                this.Max = Double.Parse(substrings[3], CultureInfo.InvariantCulture);
                this.Func = substrings[8];
                if (substrings.Length > 9)
                {
                    this.Module = substrings[9];
                }
                else
                {
                    this.Module = "";
                }
                if (substrings.Length > 10)
                {
                    this.Order = substrings[10];
                }
                else
                {
                    this.Order = "";
                }

                int moduleV = -1;
                int orderV = -1;
                bool okModuleV = Int32.TryParse(this.Module, out moduleV);
                bool okOrderV = Int32.TryParse(this.Order, out orderV);
                // Command is built from the parts present. With Func "U", Module "1" and no Order,
                // Order fails to parse and Command becomes "U,1". Both Module and Order must be
                // positive integers for the three-part form.
                if (okModuleV == true && moduleV > 0 && okOrderV == true && orderV > 0)
                {
                    this.Command = String.Format("{0},{1},{2}", this.Func, this.Module, this.Order);
                }
                else if (okModuleV == true || this.Module.Length > 0)
                {
                    // Module "0" parses but is not positive, so it still yields "Func,0"; a
                    // non-numeric but non-empty Module also lands here.
                    this.Command = String.Format("{0},{1}", this.Func, this.Module);
                }
                else
                {
                    this.Command = this.Func;
                }
            }
        }
    }

    /// <summary>
    /// One row of a code table: lSetCode is added to a command group to form a result code,
    /// fSetValue is compared with parsed readbacks, and strSetValue is appended to set commands.
    /// </summary>
    public struct WTCmdItem
    {
        public Int32 lSetCode;
        public float fSetValue;
        public string strSetValue;
        public WTCmdItem(Int32 lSetCode, float fSetValue, string strSetValue)
        {
            this.lSetCode = lSetCode;
            this.fSetValue = fSetValue;
            this.strSetValue = strSetValue;
        }
    }

    /// <summary>
    /// Configuration passed to WTHandler; the order and count of ItemList define what OnConnected
    /// requests and how ParseData keys the values.
    /// </summary>
    public class WTSetting
    {
        #region constructor

        /// <summary>
        /// Defaults are a 1000 ms interval, an empty item list and a new CommParam.
        /// </summary>
        public WTSetting()
        {
            WTType = "WT300";
            WTDefineType = "WT300";
            IntervalMS = 1000;
            ItemList = new List<WTFuncItem>();
            Param = new CommParam();
        }

        #endregion

        #region property member

        public String WTType { get; set; }
        public String WTDefineType { get; set; }
        public int IntervalMS { get; set; }
        public List<WTFuncItem> ItemList { get; set; }
        public CommParam Param { get; set; }

        #endregion

        #region public method

        /// <summary>
        /// Parses one item line with WTFuncItem and appends it, so the order of calls sets the item
        /// order; parse exceptions propagate to the caller.
        /// </summary>
        public void AppendItem(String itemParam)
        {
            WTFuncItem item = new WTFuncItem(itemParam);
            ItemList.Add(item);
        }

        #endregion
    }
}
