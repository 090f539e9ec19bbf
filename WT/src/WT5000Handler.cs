/*
 * Drives a WT5000 meter. OnConnected turns headers off, sets how many numeric items follow,
 * defines each item from its index and command, switches to remote and reads the numeric byte
 * order. MakeMotorCommand builds the set and query strings for motor speed and torque ranges from
 * a numeric command code.
 */
using System;
using System.Linq;

namespace MelviRix.Driver
{
    public class WT5000Handler : WTHandler
    {
        protected string queryByteOrderMsg = @":NUMERIC:BYTEORDER?";

        public WT5000Handler(IComm comm, WTSetting setting) : base(comm, setting)
        {
            // Range commands first turn automatic ranging off and then set the range; {0} is the
            // motor number.
            SPEed_RANGE = ":MOTor{0}:SPEed:AUTO 0;:MOTor{0}:SPEed:RANge"; 
            SPEed_QRANGE = ":MOTor{0}:SPEed:RANge?";
            SPEed_AUTO = ":MOTor{0}:SPEed:AUTO";
            
            TORQue_RANGE = ":MOTor{0}:TORQue:AUTO 0;:MOTor{0}:TORQue:RANge";
            TORQue_QRANGE = ":MOTor{0}:TORQue:RANge?";
            TORQue_AUTO = ":MOTor{0}:TORQue:AUTO";
            
            UPDate_RATE = ":UPDate:RATE";
        }

        protected override bool OnConnected()
        {
            bool result = SendOneLine(comm, sendSetMessageFormat);
            // Fixed pauses separate the setup commands.
            System.Threading.Thread.Sleep(100);
            if (result)
            {
                string msg = string.Format(sendSetNumberMessage, setting.ItemList.Count);
                result = SendOneLine(comm, msg);
            }
            System.Threading.Thread.Sleep(100);
            for (int i = 0; i < setting.ItemList.Count && result; i++)
            {
                WTFuncItem item = setting.ItemList[i];

                {
                    string msg = sendSetItemsMessage;
                    msg += item.Index + " ";
                    msg += item.Command;
                    result = SendOneLine(comm, msg);
                    System.Threading.Thread.Sleep(10);
                }
            }

            if (result)
            {
                // The result of the remote-on command is ignored.
                SendOneLine(comm, Remote_On);
            }

            if (result)
            {
                string strByteOrder = "";
                result = SendAndRecvOneLine(comm, queryByteOrderMsg, out strByteOrder);
                // Any reply not starting with MSBF, including an empty one after a failed query,
                // selects LSB first.
                if (strByteOrder.StartsWith("MSBF"))
                {
                    cmdByteOrder = WTCmdByteOrders.MSB_First;
                }
                else
                {
                    cmdByteOrder = WTCmdByteOrders.LSB_First;
                }
            }
            return result;
        }

        protected override void MakeMotorCommand(WTCmdParam cmd)
        {
            cmd.commandString = "";
            cmd.queriesResultCommand = "";

            // Example: commandValue 8312 gives motor 3, group 8300 and code 12. The code is then
            // compared with the base class's speed and torque bounds.
            int iMotorNum = (cmd.commandValue - 8000) / 100;
            cmd.commandGroup = 8000 + iMotorNum * 100;
            int iCurrCode = (cmd.commandValue - 8000) % 100;

            if (iCurrCode == mSpeedStart) // Auto
            {
                // Speed commands are built only for motors 1 and 3; for other motors the code
                // falls through to the torque checks and may leave both strings empty.
                if (iMotorNum == 1 || iMotorNum == 3)
                {
                    cmd.commandString = string.Format( SPEed_AUTO, iMotorNum);
                    cmd.commandString += " 1";

                    cmd.queriesResultCommand = string.Format( SPEed_AUTO, iMotorNum);
                    cmd.queriesResultCommand += "?";
                    return;
                }
            }
            if (iCurrCode == mTorqueStart) // Auto
            {
                cmd.commandString = string.Format( TORQue_AUTO, iMotorNum);
                cmd.commandString += " 1";

                cmd.queriesResultCommand = string.Format( TORQue_AUTO, iMotorNum);
                cmd.queriesResultCommand += "?";
                return;
            }
            if (iCurrCode > mSpeedStart && iCurrCode < mSpeedEnd)
            {
                if (iMotorNum == 1 || iMotorNum == 3)
                {
                    cmd.codeIndex = iCurrCode;
                    cmd.commandString = string.Format( SPEed_RANGE, iMotorNum, iMotorNum);
                    // For speed, the whole code indexes the range table.
                    cmd.commandString += mCodeTable[cmd.codeIndex].strSetValue;

                    cmd.queriesResultCommand = string.Format( SPEed_QRANGE, iMotorNum);
                    return;
                }
            }
            if ( iCurrCode > mTorqueStart && iCurrCode < mTorqueEnd )
            {
                // Torque commands get their own group ten above the motor group, and only the last
                // digit of the code indexes the range table; for example, code 23 would use entry
                // 3.
                cmd.commandGroup += 10;       
                int iCodeIndex = iCurrCode % 10;
                cmd.commandString = string.Format( TORQue_RANGE, iMotorNum, iMotorNum );
                cmd.commandString  += mCodeTable[iCodeIndex].strSetValue;//설정 범위내 값의 문자열을 설정.

                cmd.queriesResultCommand = string.Format( TORQue_QRANGE, iMotorNum );
            }
        }
    }
}
