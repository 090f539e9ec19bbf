using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

using MelviRix.Log;
using MelviRix.Driver;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// Class for Driver implementation for device "ITECHElectronicLoadDC".<br />
    /// 「ITECHElectronicLoadDC」デバイス用Driverの実装を行うClass。
    /// </summary>
    public class ITECHElectronicLoadDC : IDeviceComm
    {
        #region Const/member

        /// <summary>緩衝区サイズ</summary>
        private const int _bufSize = 20480;

        /// <summary>
        /// TRIM character array.
        /// </summary>
        private readonly char[] trimChars = new char[] { (char)0x00, (char)0x0A, (char)0x0D };

        /// <summary>
        /// 受信バッファ
        /// </summary>
        private byte[] _recvBuffer = new byte[_bufSize];

        /// <summary>通信設定</summary>        
        private CommParam _commParam;

        /// <summary>チャンネル情報　登録時間間隔[usec]</summary>        
        private int sampleRate = 2;

        /// <summary>チャンネル情報</summary>        
        private List<ChannelInfo> _channels;

        /// <summary>現在の負荷機能</summary>
        private int function = -1;

        /// <summary>
        /// TRIM byte string of header.
        /// </summary>
        private readonly byte[] headTrimBytes = new byte[] { 0x00, 0x0A, 0x0D };

        private List<string> OutputModes = new List<string> { "DC", "AC" };
        private List<string> LoadModes = new List<string> { "CURRent", "RESistance", "VOLTage", "POWer", "SHORt" };
        private List<string> LoadChannels = new List<string> { "CH1", "CH3", "CH5", "CH7" };

        private string measCommand = "MEAS";

        #endregion

        #region IDeviceComm Interface Implementation
        const byte endMark = 10;

        #region Connect/Disconnect
        /// <summary>
        /// Connect to deivce.<br />
        /// 機器と接続します。
        /// </summary>
        /// <param name="comm">Communicaiton object.<br />通信オブジェクト。</param>
        /// <param name="reconnect">Reconnect or not.<br />再接続かどうか。</param>
        public bool Connect(IComm comm, bool reconnect)
        {

            // The timeout is raised to at least 10000 only if SetConfig has already stored
            // parameters. Before that, _commParam is null and the timeout is left unchanged.
            if (_commParam != null && _commParam.Timeout<10000)
            {
                _commParam.Timeout = 10000;
            }

            bool result = false;
            if (comm.Open())
            {
                //Open completed
                result = Login(comm);
                // The port is closed on a failed login, so the next Connect starts from a closed
                // port.
                if (result == false)
                {
                    comm.Close();
                }
            }
            else
            {
                //Open failed
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device.");
            }
            return result;
        }

        /// <summary>
        /// Disconnect from deivce.<br />
        /// 機器から切断します。
        /// </summary>
        /// <param name="comm">Communicaiton object.<br />通信オブジェクト。</param>
        public bool Disconnect(IComm comm)
        {
            Logout(comm);

            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device.");

            return true;
        }

        #endregion

        #region Config Setter and Getter

        /// <summary>
        /// Configure the device.<br />
        /// 機器の設定をします。
        /// </summary>
        /// <param name="comm">Communicaiton object.<br />通信オブジェクト。</param>
        /// <param name="param">Communication parameters.<br />通信Param。</param>
        /// <param name="interval">Sample rate [usec].<br />登録時間間隔[usec]。</param>
        /// <param name="channels">Channel information.<br />チャンネル情報。</param>
        /// <returns>
        /// true: Success, false: Failed.<br />
        /// true:成功　false:失敗<br /></returns>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {


            _commParam = param;
            _channels = channels;
            return true;
        }

        /// <summary>
        /// This method returns driver information to driver management DB.<br />
        /// このメソッドは、ドライバ情報をドライバ管理DBに返却します。
        /// </summary>
        /// <remarks>
        /// This method is called once by the driver management DB 
        /// immediately after the user registers the driver DLL from the Driver management screen.
        /// </remarks>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            //Modelが増えたら、Versionの前まで書き換える。
            devTypes = new string[] { "IT8500", "IT8800" };
            // devTypes and portNos are parallel: IT8500 uses port 30000, and IT8800 has 0.
            // configUrl is a format string whose {0} takes the host.
            portNos = new ushort[] { 30000, 0 };
            configUrl = "http://{0}";
            id = 40037;

            return true;
        }
        #endregion

        /// <summary>
        /// Chech the channle config.<br />
        /// チャネル設定の確認
        /// </summary>
        /// <remarks>
        /// All channels are reported as valid.
        /// </remarks>
        /// <param name="offlineChannels"> The channel list connected to the device.</param>
        /// <param name="channelValids"> The validity of each channel. </param>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        #region Information getter

        /// <summary>
        /// Returns the device basic information.<br />
        /// 機器の基本情報取得をします。
        /// </summary>
        /// <param name="comm">Communicaiton object.<br />通信オブジェクト。</param>
        /// <param name="serialNo">Serial No</param>
        /// <param name="interval">Sample rate [usec].<br />登録時間間隔[usec]。</param>
        /// <param name="fifoMode">Valid / invalid FIFO.<br />FIFO有効/無効。</param>
        /// <param name="timeCalib">Time Mode.<br />時刻ラベル較正モード。</param>
        /// <returns>
        /// true: Success, false: Failed.<br />
        /// true:成功　false:失敗<br />
        /// </returns>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";

            // With sampleRate 2 this is 5,000,000 ticks, i.e. 0.5 s.
            int hz = 10 * 1000 * 1000 / sampleRate;

            interval = new TimeSpan(hz);

            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// Returns the device channel info.<br />
        /// 機器のチャンネル情報取得をします。
        /// </summary>
        /// <param name="comm">Communicaiton object.<br />通信オブジェクト。</param>
        /// <returns>
        /// true: Success, false: Failed.<br />
        /// true:成功　false:失敗<br />
        /// </returns>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            channels = new List<ChannelInfo>();
            // Nine channels numbered 1 to 9; channel i matches ReadData key i. channels[7] and
            // channels[8] keep their CH8/CH9 defaults.
            for (int i = 1; i <= 9; i++)
            {
                ChannelInfo info = new ChannelInfo()
                {
                    no = i,
                    tagNo = $"CH{i}", // Channel tag number
                    tagComment = $"CH{i}", // Channel Comment
                    decimalPoint = 3, // Channel decimal point
                    min = 0.0, // Minimum value of Channel
                    max = 100.0, // Maximum value of Channel
                    unit = "", // Channel Unit
                    type = AIType.AnalogInDc, // Channel AI type (AnalogInDc)
                };

                channels.Add(info);
            }

            //Load_Volt
            channels[0].tagNo = "Load_Volt";
            channels[0].tagComment = "Load_Volt";
            channels[0].max = 400.0;
            channels[0].unit = "V";

            //Load_Curr
            channels[1].tagNo = "Load_Curr";
            channels[1].tagComment = "Load_Curr";
            channels[1].max = 10.0;
            channels[1].unit = "A";


            //Load_Pow
            channels[2].tagNo = "Load_Pow";
            channels[2].tagComment = "Load_Pow";
            channels[2].max = 1000.0;
            channels[2].unit = "W";


            //Load_PF
            channels[3].tagNo = "Load_PF";
            channels[3].tagComment = "Load_PF";
            channels[3].min = -1.0;
            channels[3].max = 1.0;


            //Load_Input
            channels[4].tagNo = "Load_Input";
            channels[4].tagComment = "Load_Input";
            channels[4].decimalPoint = 0;
            channels[4].max = 1.0;

            //Load_Func
            channels[5].tagNo = "Load_Func";
            channels[5].tagComment = "Load_Func";
            channels[5].decimalPoint = 0;

            //Load_Value
            channels[6].tagNo = "Load_Value";
            channels[6].tagComment = "Load_Value";

            return true;
        }

        /// <summary>
        /// チャンネル情報の再設定処理
        /// </summary>
        /// <param name="channels"></param>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }
        #endregion
        #region Data Reader and Writer

        /// <summary>
        /// Getting data from deivce.<br />
        /// 機器からデータ取得をします。
        /// </summary>
        /// <param name="comm">Communicaiton object.<br />通信オブジェクト。</param>
        /// <param name="dataTime">Data acquired time.<br />データ取得時刻。</param>
        /// <param name="dataDict">Data.<br />データ。</param>
        /// <returns>
        /// true: Success, false: Failed.<br />
        /// true:成功　false:失敗<br />
        /// </returns>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            DateTime tempDataTime = DateTime.MinValue;
            Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            
            // All nine keys are always added unless an exception interrupts; failed reads store
            // NaN and set result to false. Keys 4, 8 and 9 are always NaN here.
            bool ret = TryExecute(() =>
            {
                bool result = true;
                string str = "";
                double tempDouble = double.NaN;

                if (SendAndRecv(comm, "MEAS:VOLT?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {
                    //volt success
                    datas.Add(1, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(1, new List<double>() { double.NaN });
                    result = false;
                }

                if (SendAndRecv(comm, "MEAS:CURR?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {
                    // curr success
                    datas.Add(2, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(2, new List<double>() { double.NaN });
                    result = false;
                }

                // measCommand is chosen in Login from the identity reply. Before any successful
                // Login it is "MEAS".
                if (SendAndRecv(comm, measCommand + ":POW?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {
                    // pow success
                    datas.Add(3, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(3, new List<double>() { double.NaN });
                    result = false;
                }

                datas.Add(4, new List<double>() { double.NaN });


                if (SendAndRecv(comm, "INPUT?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {
                    // inp success
                    datas.Add(5, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(5, new List<double>() { double.NaN });
                    result = false;
                }


                if (SendAndRecv(comm, "FUNC?", out str) && ConvertStringToData(LoadModes, str, out tempDouble))
                {
                    // loadFunc success
                    datas.Add(6, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(6, new List<double>() { double.NaN });
                    result = false;
                }

                // str is the already trimmed FUNC? reply, so this sends, for example, "CURRent?"
                // to read the active setpoint. It relies on the FUNC? step just above.
                if (SendAndRecv(comm, str + "?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {
                    // loadVal success
                    datas.Add(7, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(7, new List<double>() { double.NaN });
                    result = false;
                }

                datas.Add(8, new List<double>() { double.NaN });
                datas.Add(9, new List<double>() { double.NaN });


                return result;

            });

            if (ret == false)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed, actual_records:0");
            }

            // dataTime is always DateTime.MinValue; no time is read from the device.
            dataTime = tempDataTime;
            dataDict = datas;
            return ret;

        }

        /// <summary>
        /// Writing value to the device.<br />
        /// 機器に値を書き込みます。
        /// </summary>
        /// <param name="comm">Communicaiton object.<br />通信オブジェクト。</param>
		/// <param name="dataDict">Value to write.<br />書き込む値。</param>
        /// <returns>
        /// 1: Success, 0: Failed.<br />
        /// 1:成功　0:失敗<br />
        /// </returns>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            bool result = false;

            // Only the first key present among 5, 6 and 7 is written. Other keys, including 9, are
            // ignored, and an empty or unmatched dictionary returns 0.
            if (dataDict.ContainsKey(5))
            {
                //Input
                string str = "";

                // Values other than 0 or 1 leave str empty.
                if (dataDict[5] == 0)
                {
                    str = "0";//OFF
                }
                else if (dataDict[5] == 1)
                {
                    str = "1";//ON
                }

                result = SendValue(comm, "INPUT", str);
            }

            else if (dataDict.ContainsKey(6))
            {
                //Func
                string str = "";
                // 0 to 3 map to CURR, RES, VOLT and POW. Other values leave str empty.
                if (dataDict[6] == 0)
                {
                    str = "CURR";
                }
                else if (dataDict[6] == 1)
                {
                    str = "RES";
                }
                else if (dataDict[6] == 2)
                {
                    str = "VOLT";
                }
                else if (dataDict[6] == 3)
                {
                    str = "POW";
                }

                string reply;
                result = SendOneLineString(comm, "FUNC " + str) && SendAndRecv(comm, "FUNC?", out reply)
                    && str.Length > 0 && reply.StartsWith(str, StringComparison.OrdinalIgnoreCase);
                if (result == true)
                {
                    function = (int)dataDict[6];
                }

            }
            else if (dataDict.ContainsKey(7))
            {
                //Value
                string str = dataDict[7].ToString(CultureInfo.InvariantCulture);
                string nowFunc;
                // The setpoint is written under the mode name the device reports, for example
                // "CURRent 2.5". This version sends no protection clear afterwards.
                if (SendAndRecv(comm, "FUNC?", out nowFunc))
                {
                    result = SendValue(comm, nowFunc, str);
                }
            }



            if (result == false)
            {
                return 0;
            }

            return 1;
        }

        #endregion
        #endregion

        #region Private method
        //Login to remote device
        private bool Login(IComm comm)
        {
            string str = "*IDN?";
            string devInfo = "";
            bool ret = SendOneLineString(comm, str);
            if (ret == true)
            {
                //Device information transmission succeeded
                ret = RecvOneLineString(comm, out devInfo);
                // The reply is lowercased so the identity checks are case-insensitive.
                devInfo = devInfo.ToLower();

                if (ret == true
                    && (devInfo.Contains("itech ltd.; it8") == true || devInfo.Contains("itech ltd., it8") == true))
                {
                    //Device identification succeeded
                    if (devInfo.Contains("itech ltd.; it8") == true)
                    {
                        measCommand = "MEAS";
                    }
                    else
                    {
                        measCommand = "FETCH";
                    }

                    // SYST:REM puts the load into remote control. Login succeeds only if this send
                    // also succeeds.
                    str = "SYST:REM";
                    ret = SendOneLineString(comm, str);

                    if (ret == true)
                    {
                        //Login to device success

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect device.");
                    }
                    else
                    {
                        //Login to device failed
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");

                    }
                }
                else
                {
                    //Failed to identify the device
                    ret = false;
                    // The format string has no placeholder, so devInfo is not written to the log.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info.", devInfo));
                }
            }
            else
            {
                //Device information transmission failed
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }

            return ret;
        }

        //Logout from remote device
        private bool Logout(IComm comm)
        {
            // Returns the load to local control. Disconnect ignores the result.
            string str = "SYST:LOC";
            return SendOneLineString(comm, str);
        }

        /// <summary>
        /// Catch an exception during transimssion. Output an error log if an exception is thrown and execute the method of the calling method.
        /// </summary>
        /// <param name="action">Send contents (as a method group).</param>
        /// <returns>true:Success false:Failed.<br />true:成功 false:失敗</returns>
        private bool TryExecute(Func<bool> action)
        {
            bool ret = false;

            // Exceptions are logged and reported as false instead of propagating to the caller.
            try
            {
                ret = action();
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }

            return ret;
        }

        /// <summary>
        /// Send a value to device and verify the value read back.
        /// </summary>
        /// <returns>true:Success false:Failed.<br />true:成功 false:失敗</returns>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string returnString = "";
            // Writes "cmd value", then queries "cmd?". The trimmed reply must equal dataValue
            // exactly for success, so a reply in another form fails.
            string mixString = subCommand + " " + dataValue;
            bool ret = SendOneLineString(comm, mixString);

            if (ret == true)
            {
                //Sending succeed.
                mixString = subCommand + "?";
                ret = SendOneLineString(comm, mixString);
                if (ret == true)
                {
                    //Sending succeed.
                    ret = RecvOneLineString(comm, out returnString);
                    //verify the receive-string.
                    if (ret == true)
                    {
                        //Receive succeed.
                        ret = dataValue == returnString;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Send a command to remote device and receive the response string.
        /// </summary>
        /// <returns>true:Success false:Failed.<br />true:成功 false:失敗</returns>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool ret = SendOneLineString(comm, command);

            if (ret == true)
            {
                // Single receive with no retry. Unlike the CH driver, an empty reply is returned
                // as success.
                ret = RecvOneLineString(comm, out dataValue);
            }

            return ret;
        }

        //single line Send
        private bool SendOneLineString(IComm comm, string command)
        {
            // LF-terminated command, followed by a 5 ms pause after a successful send.
            bool ret = comm.SendString(command + '\n');

            if (ret == true)
            {
                Thread.Sleep(5);
            }

            return ret;
        }

        /// <summary>
        /// Receive a single line and trim it.
        /// </summary>
        /// <returns>true:Success false:Failed.<br />true:成功 false:失敗</returns>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            // Reads up to LF (endMark = 10), dropping leading NUL, LF and CR bytes, then trims
            // those characters from both ends.
            bool ret = comm.RecvString(out dataValue, new Byte[] { endMark }, headTrimBytes);
            if (ret == true && dataValue != null)
            {
                dataValue = dataValue.Trim(trimChars);
            }
            return ret;
        }

        //文字列をDictのlistを使って数値に直して吐き出す。
        /// <summary>
        /// Convert string to numerical value
        /// </summary>
        /// <returns>true:Success false:Failed.<br />true:成功 false:失敗</returns>
        private bool ConvertStringToData(List<string> dictList, string dataValue, out double data)
        {
            bool ret = false;
            // Case-insensitive substring match; the index of the first list entry containing the
            // reply becomes the value. "VOLT" gives 2, an empty string gives 0, and no match gives
            // -1 and false.
            data = dictList.FindIndex(item => item.ToLower().IndexOf(dataValue.ToLower()) >= 0);
            if (data != -1)
            {
                //Convert to numbers succeeded.
                ret = true;
            }

            return ret;
        }
        
        #endregion
    }
}
