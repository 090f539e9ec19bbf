/*
 * Drives an ITECH electronic load over a line-based text command link and maps nine fixed channels
 * to query and set commands. Connect opens the link and runs Login, which checks the *IDN? reply
 * and switches the load to remote control; Disconnect sends SYST:LOC and closes the link. Each
 * ReadData call polls measurements and settings through SendAndRecv, keyed 1 to 9 to match the
 * channel numbers built in ReadChannelInfo. WriteData applies one setting per call and confirms it
 * by reading it back. Every exchange goes through SendOneLineString and RecvOneLineString, which
 * share the line-feed framing and the NUL/CR/LF trim set.
 */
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
    /// ITECHElectronicLoadCH 負載 駆動程式
    /// </summary>
    public class ITECHElectronicLoadCH : IDeviceComm
    {
        #region Const/member

        /// <summary>緩衝区サイズ</summary>
        private const int _bufSize = 20480;

        /// <summary>
        /// trim文字配列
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

        /// <summary>現在の負荷モード</summary>
        private int function = -1;

        /// <summary>
        /// ヘッダーのトリムバイト配列
        /// </summary>
        private readonly byte[] headTrimBytes = new byte[] { 0x00, 0x0A, 0x0D };

        private List<string> OutputModes = new List<string> { "DC", "AC" };
        /// <summary>
        /// Order defines the numeric Load_Func code: ConvertStringToData returns the position of
        /// the first entry that contains the reply, so a FUNC? reply of "RES" becomes 1 and "VOLT"
        /// becomes 2. WriteData's mapping of 0 to 3 follows the same order.
        /// </summary>
        private List<string> LoadModes = new List<string> { "CURRent", "RESistance", "VOLTage", "POWer", "SHORt" };
        /// <summary>
        /// Position here is the numeric Load_Ch value: a CHAN? reply of "5" reads as 2, and
        /// WriteData turns 2 back into "5". A reply that none of these entries contains gives -1,
        /// which ReadData stores as NaN.
        /// </summary>
        private List<string> LoadChannels = new List<string> { "1", "3", "5", "7" };

        #endregion

        #region IDeviceCommインターフェースの実装
        /// <summary>
        /// 10 is the line feed that SendOneLineString appends, so RecvString stops each reply at
        /// the same terminator the commands use.
        /// </summary>
        const byte endMark = 10;

        #region Connect/Disconnect

        /// <summary>
        /// 機器と接続します
        /// </summary>
        /// <param name="comm">通信オブジェクト</param>
        /// <param name="reconnect">再接続かどうか</param>
        /// <returns>true:成功　false:失敗</returns>
        public bool Connect(IComm comm, bool reconnect)
        {
            bool result = false;
            // Login runs only on a link that opened. A false result from Login closes the link
            // again, so a failed Connect does not leave it open.
            if (comm.Open())
            {
                //Open完成
                result = Login(comm);
                if (result == false)
                {
                    comm.Close();
                }
            }
            else
            {
                //Open失敗
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect ITECHElectronicLoadCH device.");
            }
            // The reconnect flag is not read, so first connects and reconnects take the same path.
            return result;
        }

        /// <summary>
        /// 機器から切断します
        /// </summary>
        /// <param name="comm">通信オブジェクト</param>
        /// <returns>true:成功　false:失敗</returns>
        public bool Disconnect(IComm comm)
        {
            //遠端關閉端口
            Logout(comm);

            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect ITECHElectronicLoadCH device.");

            // The Logout result is not checked: the link is closed and true is returned even if
            // SYST:LOC could not be sent.
            return true;
        }

        #endregion

        /// <summary>
        /// 機器の設定をします
        /// </summary>
        /// <param name="comm">通信オブジェクト</param>
        /// <param name="param">通信Param</param>
        /// <param name="interval">登録時間間隔[usec]</param>
        /// <param name="channels">チャンネル情報</param>
        /// <returns>true:成功　false:失敗</returns>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {

            // Only stores the parameters and the channel list. Nothing is sent to the device,
            // interval is ignored, and the call cannot fail.
            _commParam = param;
            _channels = channels;
            return true;
        }

        /// <summary>
        /// Returns the same constants on every call: one device type with one matching port entry,
        /// an address pattern with a {0} placeholder, and the driver id.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            //Modelが増えたら、Versionの前まで書き換える。
            devTypes = new string[] { "IT8702+8732" };
            portNos = new ushort[] { 60000 };
            configUrl = "http://{0}";
            id = 40036;

            return true;
        }

        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Marks every entry valid without reading offlineChannels, so any saved channel layout
            // is accepted as it is.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        #region 装置情報取得処理

        /// <summary>
        /// 機器の基本情報取得をします
        /// </summary>
        /// <param name="comm">通信オブジェクト</param>
        /// <param name="serialNo">シリアルNo</param>
        /// <param name="interval">登録時間間隔[usec]</param>
        /// <param name="fifoMode">FIFO有効/無効</param>
        /// <param name="timeCalib">時刻ラベル較正モード</param>
        /// <returns>true:成功　false:失敗</returns>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";

            // With sampleRate 2 this is 10,000,000 / 2 = 5,000,000 ticks. At 100 ns per TimeSpan
            // tick, that gives an interval of 0.5 seconds. The serial number, FIFO flag and
            // calibration flag are fixed values, and nothing is queried.
            int hz = 10 * 1000 * 1000 / sampleRate;

            interval = new TimeSpan(hz);
            fifoMode = false;
            timeCalib = false;

            return true;
        }

        /// <summary>
        /// 機器のチャンネル情報設定をします
        /// </summary>
        /// <param name="comm">通信オブジェクト</param>
        /// <param name="channels">チャンネル情報</param>
        /// <returns>true:成功　false:失敗</returns>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Builds nine channels numbered 1 to 9 with shared defaults, then overrides the ones
            // this load reports. The channel numbers equal the dictionary keys that ReadData
            // fills.
            channels = new List<ChannelInfo>();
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
           // List indexes are zero-based, so index 0 is channel 1, which ReadData fills from
           // MEAS:VOLT?.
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
           // ReadData always reports NaN for key 4, so this channel carries no measured value;
           // only its -1 to 1 range is defined.
           channels[3].min = -1.0;
           channels[3].max = 1.0;


           //Load_Input
           channels[4].tagNo = "Load_Input";
           channels[4].tagComment = "Load_Input";
           // The input state is read as 0 or 1, hence no decimals and a maximum of 1.
           channels[4].decimalPoint = 0;
           channels[4].max = 1.0;

           //Load_Func
           channels[5].tagNo = "Load_Func";
           channels[5].tagComment = "Load_Func";
           // Holds a LoadModes index, so the value is a whole number from 0 to 4.
           channels[5].decimalPoint = 0;

           //Load_Value
           channels[6].tagNo = "Load_Value";
           // Holds the setpoint of whichever mode is active, so its unit changes with the mode and
           // is left blank.
           channels[6].tagComment = "Load_Value";

           //Load_Ch
           channels[8].tagNo = "Load_Ch";
           // Index 7 (channel 8) keeps the generic defaults and always receives NaN. Index 8
           // (channel 9) holds the LoadChannels index read from CHAN?.
           channels[8].tagComment = "Load_Ch";
           channels[8].decimalPoint = 0;



            return true;
        }

        /// <summary>
        /// チャンネル情報の再設定処理
        /// </summary>
        /// <param name="channels"></param>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            // Replaces the stored list only; no device traffic follows.
            _channels = channels;
        }

        #endregion

        #region データの読み書き

        /// <summary>
        /// 機器からデータ取得をします
        /// </summary>
        /// <param name="comm">通信オブジェクト</param>
        /// <param name="dataTime">データ取得時刻</param>
        /// <param name="dataDict">データ</param>
        /// <param name="configChanged">設定変更されたか</param>
        /// <param name="sessionChanged">再接続されたか</param>
        /// <returns>true:成功　false:失敗</returns>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
           // dataTime is returned as DateTime.MinValue, so this driver stamps no acquisition time.
           DateTime tempDataTime = DateTime.MinValue;
           Dictionary<int, List<double>> datas = new Dictionary<int, List<double>>();
           configChanged = false;
           sessionChanged = false;


            // Every key is added in order even when its query fails. A failed query or an
            // unparsable reply stores NaN and clears result, so one bad reading marks the whole
            // read as failed while the other values are still returned. If an exception escapes,
            // TryExecute returns false and datas holds only the keys added before it.
            bool ret = TryExecute(() =>
            {
                bool result = true;
                string str = "";
                double tempDouble = double.NaN;

                // Replies are parsed with the invariant culture, so "12.345" reads as 12.345
                // whatever the host locale is, and exponent forms such as "1.2E+01" are accepted.
                if (SendAndRecv(comm, "MEAS:VOLT?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {   
                    // volt読込成功
                    datas.Add(1, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(1, new List<double>() { double.NaN });
                    result = false;
                }

                if (SendAndRecv(comm, "MEAS:CURR?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {   
                    // curr読込成功
                    datas.Add(2, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(2, new List<double>() { double.NaN });
                    result = false;
                }

                // Power is taken with FETC:POW?, while voltage and current use MEAS queries.
                if (SendAndRecv(comm, "FETC:POW?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {   
                    // pow読込成功
                    datas.Add(3, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(3, new List<double>() { double.NaN });
                    result = false;
                }


                // Key 4 (Load_PF) is always NaN; no query is sent for it.
                datas.Add(4, new List<double>() { double.NaN });


                if (SendAndRecv(comm, "INPUT?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {   
                    // inp読込成功
                    datas.Add(5, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(5, new List<double>() { double.NaN });
                    result = false;
                }


                // The mode reply stays in str and forms the next query, so this step must run
                // before the setpoint read.
                if (SendAndRecv(comm, "FUNC?", out str) && ConvertStringToData(LoadModes, str, out tempDouble))
                {   
                    // loadFunc読込成功
                    datas.Add(6, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(6, new List<double>() { double.NaN });
                    result = false;
                }

                // Builds the setpoint query from the trimmed mode reply. For example, "CURRent"
                // becomes "CURRent?", which asks for the setpoint of the active mode.
                if (SendAndRecv(comm, str.Trim(trimChars) + "?", out str) && Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempDouble))
                {   
                    // loadVal読込成功
                    datas.Add(7, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(7, new List<double>() { double.NaN });
                    result = false;
                }

                // Key 8 has no query and is always NaN.
                datas.Add(8, new List<double>() { double.NaN });


                //Load_Ch
                if (SendAndRecv(comm, "CHAN?", out str) && ConvertStringToData(LoadChannels, str, out tempDouble))
                {   
                    // channelID読込成功
                    datas.Add(9, new List<double>() { tempDouble });
                }
                else
                {
                    datas.Add(9, new List<double>() { double.NaN });
                    result = false;
                }

                // True only if every query and parse above succeeded.
                return result;

            });

            if (ret == false)
            {
                // Written for any failure, including reads where most values arrived.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed, actual_records:0");
            }

            dataTime = tempDataTime;
            dataDict = datas;
            return ret;

        }

        /// <summary>
        /// 機器に値を書き込みます
        /// </summary>
        /// <param name="comm">通信オブジェクト</param>
        /// <param name="dataDict">書き込む値</param>
        /// <returns>1:成功　0:失敗</returns>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Keys are checked in the order 5, 6, 7, 9, and only the first one present is written.
            // Other keys in the same dictionary are ignored for that call, and a dictionary with
            // none of these keys returns 0.
            bool result = false;

            if (dataDict.ContainsKey(5))
            {
                //Input
                string str = "";
                
                // Only an exact 0 or 1 maps to OFF or ON. Any other value sends an empty argument,
                // and the read-back is then compared with an empty string.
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
                // Values 0 to 3 map to the first four LoadModes entries. A value of 4 (SHORt) or
                // any other value leaves str empty.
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
                // Short-circuit order matters: the FUNC command is sent and FUNC? is read before
                // the emptiness check, so an unmapped value still sends "FUNC " before failing.
                // Success needs the reply to start with the short form, ignoring case; for
                // example, "CURRent" starts with "CURR".
                result = SendOneLineString(comm, "FUNC " + str) && SendAndRecv(comm, "FUNC?", out reply)
                    && str.Length > 0 && reply.StartsWith(str, StringComparison.OrdinalIgnoreCase);
                if (result == true)
                {
                    // Records, as its numeric index, the last mode the device confirmed.
                    function = (int)dataDict[6];
                }
                
            }
            else if (dataDict.ContainsKey(7))
            {
                //Value
                string str = dataDict[7].ToString(CultureInfo.InvariantCulture);
                string nowFunc;
                // The active mode reply becomes the command head, so writing 1.5 in current mode
                // sends "CURRent 1.5" and then "CURRent?". SendValue succeeds only if the reply is
                // exactly "1.5", so a reply formatted as "1.500" counts as a failure.
                if (SendAndRecv(comm, "FUNC?", out nowFunc))
                {
                    result = SendValue(comm, nowFunc, str);
                }

                //保護解除
                if (result == true)
                {
                    // PROT:CLE is sent only after the new value has been confirmed, and its send
                    // result becomes the final result.
                    result = SendOneLineString(comm, "PROT:CLE");
                }

            }
            else if (dataDict.ContainsKey(9))
            {
                //Ch
                string str = LoadChannels.ElementAtOrDefault((int)dataDict[9]) ?? "";
                // The int cast truncates, so 1.0 selects "3". An index outside 0 to 3 yields null,
                // which is replaced by an empty string before sending.
                result = SendValue(comm, "CHAN", str);
            }

          

            if (result == false)
            {
                // Any failed write, or a call with no handled key, returns 0; success returns 1.
                return 0;
            }

            return 1;
        }

        #endregion
        #endregion

        #region Privateメソッド
        //ログイン
        private bool Login(IComm comm)
        {
            // *IDN? must return text containing "ITECH Ltd., IT87" (case-sensitive) before
            // SYST:REM switches the load to remote control. A mismatch or a failed send returns
            // false, and Connect then closes the link.
            string str = "*IDN?";
            string devInfo = "";
            bool ret = SendOneLineString(comm, str);
            if (ret == true)
            {
                //デバイス情報の送信成功
                ret = RecvOneLineString(comm, out devInfo);
                
                // ret is tested first, so the reply text is inspected only when the receive
                // succeeded.
                if (ret == true 
                    && devInfo.Contains("ITECH Ltd., IT87") == true)
                {
                    //デバイス照会成功

                    str = "SYST:REM";
                    ret = SendOneLineString(comm, str);

                    if (ret == true)
                    {
                        //デバイスにログイン成功

                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect ITECHElectronicLoadCH device.");
                    }
                    else
                    {
                        //デバイスにログイン失敗
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set system remote.");
                    }
                }
                else
                {
                    //デバイス照会失敗
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to match device info.",devInfo));
                }
            }
            else
            {
                //デバイスの送信失敗
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to get device info.");
            }

            return ret;
        }

        //ログアウト
        private bool Logout(IComm comm)
        {
            // Reverses the SYST:REM sent in Login. Only the send result is returned; no reply is
            // read.
            string str = "SYST:LOC";
            return SendOneLineString(comm, str);
        }

        /// <summary>
        /// 送受信中の例外をキャッチ、エラーログを出力し、呼び出し元の処理を実行する。
        /// </summary>
        /// <param name="action">渡された処理</param>
        /// <returns>true:成功 false:失敗</returns>
        private bool TryExecute(Func<bool> action)
        {
            // Any exception from the action is logged and turned into false, so callers never see
            // it thrown. An action that returns false without throwing also yields false.
            bool ret = false;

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
        /// 値を送信し、読み返した文字列と比較検証する。
        /// </summary>
        /// <returns>true:成功 false:失敗</returns>
        private bool SendValue(IComm comm, string subCommand, string dataValue)
        {
            string returnString = "";
            // Sends "subCommand value", then "subCommand?", and requires the trimmed reply to
            // equal dataValue exactly in ordinal terms. For example, after "INPUT 1", the query
            // "INPUT?" must return "1".
            string mixString = subCommand + " " + dataValue;
            bool ret = SendOneLineString(comm, mixString);

            if (ret == true)
            {
                //送信成功
                mixString = subCommand + "?";
                ret = SendOneLineString(comm, mixString);
                if (ret == true)
                {
                    //送信成功
                    ret = RecvOneLineString(comm, out returnString);
                    //受信文字列確認
                    if (ret == true)
                    {
                        //受信成功
                        ret = dataValue == returnString;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// コマンドを送信し、応答文字列を受信する。
        /// </summary>
        /// <returns>true:成功 false:失敗</returns>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool ret = SendOneLineString(comm, command);

            if (ret == true)
            {
                // Up to three receives are tried for one send. After a failed or empty receive,
                // the attempt is logged, the thread waits 100 ms, and it reads again. The last
                // receive decides the result, so an empty third reply still returns true if
                // RecvString reported success. A failed send returns false with no receive.
                ret = RecvOneLineString(comm, out dataValue);

                //受信失敗時の再受信 1回目
                if(ret == false || dataValue.Length <= 0)
                {
                    //データ受信失敗
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ITECHElectronicLoadCH - RecvOneLineString1 failed. Send:{0}, Recv:{1}", command, dataValue));
                    Thread.Sleep(100);
                    ret = RecvOneLineString(comm, out dataValue);
                    
                }

                //受信失敗時の再受信 2回目
                if(ret == false || dataValue.Length <= 0)
                {
                    //データ受信失敗
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ITECHElectronicLoadCH - RecvOneLineString2 failed. Send:{0}, Recv:{1}", command, dataValue));
                    Thread.Sleep(100);
                    ret = RecvOneLineString(comm, out dataValue);
                }

            }

            return ret;
        }

        /// <summary>
        /// 終端文字列の手前までを切り出す。
        /// </summary>
        private string MidStrEx(string source, string startstr, string endstr)
        {
            try
            {
                string MidStrEx;
                int startindex, endindex;
                // When endstr occurs, the value returned is the text before its last occurrence;
                // when it is absent, source comes back unchanged. For example, "1.000\r\n" is cut
                // at the final line feed to "1.000\r".
                endindex = source.LastIndexOf(endstr);
                if (endindex == -1)
                    return source;
                source = source.Substring(0, endindex);
                startindex = source.LastIndexOf(startstr);
                if (startindex == -1)
                    return source;
                MidStrEx = source.Substring(startindex, source.Length);
                return MidStrEx;

            }
            catch (Exception)
            {
                return source;
            }
        }

        //OneLineコマンド送信
        private bool SendOneLineString(IComm comm, string command)
        {
            // Each command is terminated with a line feed matching endMark. After a successful
            // send, the thread waits 10 ms before the next step; a failed send returns at once.
            bool ret = comm.SendString(command + '\n');

            if (ret == true)
            {
                Thread.Sleep(10);
            }

            return ret;
        }

        /// <summary>
        /// 一行分の文字列を受信する。
        /// </summary>
        /// <returns>true:成功 false:失敗</returns>
        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            // The reply is cut at its last line feed by MidStrEx and then stripped of NUL, CR and
            // LF, so "1.000\r\n" becomes "1.000". A null reply is passed through unchanged.
            bool ret = comm.RecvString(out dataValue, new Byte[] { endMark }, headTrimBytes);
            string strH = new String('\n', 1);
            if (ret == true && dataValue != null)
            {
                dataValue = this.MidStrEx(dataValue, strH, strH).Trim(trimChars);
            }
            return ret;
        }

        /// <summary>
        /// 文字列をリスト内の位置(数値)に変換する。
        /// </summary>
        /// <returns>true:成功 false:失敗</returns>
        private bool ConvertStringToData(List<string> dictList, string dataValue, out double data)
        {
            bool ret = false;
            //文字の特別掃除
            dataValue = dataValue.Trim(trimChars);
            //リストを検索してindex位置(double)を取得
            data = dictList.FindIndex(item => item.ToLower().IndexOf(dataValue.ToLower()) >= 0);
            if (data != -1)
            {
                //数値への変換に成功
                ret = true;
            }
            return ret;
        }
        
        #endregion
   
    }
}
