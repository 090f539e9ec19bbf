/*
 * Wraps the Kvaser canlib library behind ICANComm. The static constructor initializes the library
 * before the first instance is created. Open parses "channel-bitrate" and opens a channel, and the
 * resulting handle is the state that Read, Write and Close share. Read takes at most one frame per
 * call and treats an empty queue as success. Write passes the frame's fields straight to canWrite,
 * so CANFrame.flags must hold canlib message flags.
 */
using System;
using System.Collections.Generic;

using canlibCLSNET;
using MelviRix.Log;

namespace MelviRix.CAN
{
    /// <summary>
    /// This class is used to comm with the CAN card give by Kvaser.
    /// </summary>
    public class KvaserCANComm : ICANComm
    {
        /// <summary>
        /// -1 means no open channel; IsOpened, and so Close, depend on this value.
        /// </summary>
        private int handle = -1;

        #region API

        static KvaserCANComm()
        {
            Canlib.canInitializeLibrary();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Canlib initialized");
        }

        public KvaserCANComm()
        {
        }

        /// <summary>
        /// param looks like "0-500K" or "1-250000": the channel index, then an optional bitrate.
        /// Without a bitrate, or with one that is not recognized, canSetBusParams is not called.
        /// </summary>
        public bool Open(string param)
        {
            int channelIndex = 0;
            int baudeType = 0;

            bool result = false;
            string[] paramArray = param.Split(new char[] { '-' });
            if (paramArray.Length > 0 && int.TryParse(paramArray[0], out channelIndex))
            {
                // canOPEN_ACCEPT_VIRTUAL allows virtual channels as well as hardware ones.
                int nHandle = Canlib.canOpenChannel(channelIndex, Canlib.canOPEN_ACCEPT_VIRTUAL);
                if (nHandle >= 0)
                {
                    this.handle = nHandle;

                    Canlib.canStatus st1 = Canlib.canStatus.canOK;
                    if (paramArray.Length > 1)
                    {
                        MakeCANBaudeRate(paramArray[1], out baudeType);
                    }

                    if (baudeType != 0)
                    {
                        st1 = Canlib.canSetBusParams(handle, baudeType, 0, 0, 0, 0, 0);
                    }
                    // The statuses of canSetBusParams and canBusOn are only logged; Open succeeds
                    // whenever the channel handle is valid, even if these fail.
                    Canlib.canStatus st2 = Canlib.canBusOn(handle);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Canlib open channel handle:{0}, status01:{1}, status02:{2}", handle, st1, st2));
                }
                else
                {
                    this.handle = -1;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Canlib failed to open channel:{0}!", nHandle));
                }

                result = (handle >= 0);
                if (result)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("KvaserCANComm.Open({0}) succeed.", param));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("KvaserCANComm.Open({0}) failed.", param));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Param({0}) is wrong in KvaserCANComm.Open().", param));
            }

            return result;
        }

        public void Close()
        {
            if (IsOpened())
            {
                // The bus is taken off before the handle is closed, and the handle is then reset
                // to -1.
                Canlib.canStatus st1 = Canlib.canBusOff(this.handle);
                Canlib.canStatus st2 = Canlib.canClose(this.handle);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Canlib close channel handle:{0}, status01:{1}, status02:{2}", handle, st1, st2));
                this.handle = -1;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "KvaserCANComm.Close().");
        }

        public bool IsOpened()
        {
            // Close resets handle to -1, so this is false after Close.
            return (this.handle >= 0);
        }

        /// <summary>
        /// Makes one canRead call. canERR_NOMSG, meaning no message is waiting, returns true with
        /// an empty list; any other error returns false. A fresh 8-byte buffer is used each time,
        /// so every frame owns its data array, whatever the dlc.
        /// </summary>
        public bool Read(out List<CANFrame> dataList)
        {
            int id;
            byte[] msg = new byte[8];
            int dlc;
            int flag;
            long time;

            Canlib.canStatus st = Canlib.canRead(this.handle, out id, msg, out dlc, out flag, out time);
            dataList = new List<CANFrame>();
            if (st == Canlib.canStatus.canOK)
            {
                // The canlib flag word is stored unchanged, so IsStdFrame and IsExtFrame test its
                // 0x0002 and 0x0004 bits.
                CANFrame frame = new CANFrame((uint)id, msg, dlc, time, flag);
                dataList.Add(frame);
            }

            return (st == Canlib.canStatus.canOK || st == Canlib.canStatus.canERR_NOMSG);
        }

        public bool Write(CANFrame data)
        {
            // Returns true only when canWrite reports canOK; the id is cast to int.
            return (Canlib.canWrite(this.handle, (int)data.id, data.data, data.length, data.flags) == Canlib.canStatus.canOK);
        }
        #endregion

        #region Variables Or Methods
        /// <summary>
        /// The text is uppercased, so "500k" and "500K" both map to canBITRATE_500K. Values ending
        /// in M or K are matched as text; anything else must be a decimal number of bits per
        /// second, such as "500000". An unknown rate gives 0 and false.
        /// </summary>
        private bool MakeCANBaudeRate(string param, out int baudeRate)
        {
            baudeRate = 0;

            param = param.ToUpper();
            if (param.EndsWith("M") || param.EndsWith("K"))
            {
                baudeRate = GetCANBaudeRateType(param);
            } 
            else
            {
                int baudeRateVlaue = 0;
                if (int.TryParse(param, out baudeRateVlaue))
                {
                    baudeRate = GetCANBaudeRateType(baudeRateVlaue);
                }
            }

            return (baudeRate != 0);
        }

        /// <summary>
        /// Needs the exact bit rate; 83333 and 62500 select the two fractional rates.
        /// </summary>
        private int GetCANBaudeRateType(int baudeRate)
        {
            int result = 0;
            switch (baudeRate)
            {
                case 1000000:
                    result = Canlib.canBITRATE_1M;
                    break;
                case 500000:
                    result = Canlib.canBITRATE_500K;
                    break;
                case 250000:
                    result = Canlib.canBITRATE_250K;
                    break;
                case 125000:
                    result = Canlib.canBITRATE_125K;
                    break;
                case 100000:
                    result = Canlib.canBITRATE_100K;
                    break;
                case 83333:
                    result = Canlib.canBITRATE_83K;
                    break;
                case 62500:
                    result = Canlib.canBITRATE_62K;
                    break;
                case 50000:
                    result = Canlib.canBITRATE_50K;
                    break;
                case 10000:
                    result = Canlib.canBITRATE_10K;
                    break;
                default:
                    result = 0;
                    break;
            }

            return result;
        }

        /// <summary>
        /// The text must match exactly, decimal point included: "83.3K" works, while "83K" gives 0.
        /// </summary>
        private int GetCANBaudeRateType(string baudeRate)
        {
            int result = 0;
            switch (baudeRate)
            {
                case "1M":
                    result = Canlib.canBITRATE_1M;
                    break;
                case "500K":
                    result = Canlib.canBITRATE_500K;
                    break;
                case "250K":
                    result = Canlib.canBITRATE_250K;
                    break;
                case "125K":
                    result = Canlib.canBITRATE_125K;
                    break;
                case "100K":
                    result = Canlib.canBITRATE_100K;
                    break;
                case "83.3K":
                    result = Canlib.canBITRATE_83K;
                    break;
                case "62.5K":
                    result = Canlib.canBITRATE_62K;
                    break;
                case "50K":
                    result = Canlib.canBITRATE_50K;
                    break;
                case "10K":
                    result = Canlib.canBITRATE_10K;
                    break;
                default:
                    result = 0;
                    break;
            }

            return result;
        }
        #endregion
    }
}
