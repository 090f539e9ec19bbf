/*
 * Drives a measuring instrument through IComm using a line-based text protocol: each command is
 * sent as Shift-JIS text ending in CRLF, and its reply is read up to a line feed. Connect opens
 * the link, turns reply headers off, restarts measurement, and discovers the channels, which
 * rebuilds activeUnits, unitChs and chAD. ReadData then sends one combined request per poll and
 * splits the reply per unit and per channel. Each raw count is turned into an engineering value
 * with the ScaleAD stored for its tag. Only channels also present in _channels, set by SetConfig
 * or UpdateChannelInfo, are returned. Every receive method allocates a fresh _recvBuffer, and all
 * of them share that field.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace MelviRix.Driver
{
    public class LR8450 : IDeviceComm
    {
        /// <summary>
        /// Receive buffer of _bufSize bytes. Every receive method replaces it before reading, so it
        /// only ever holds the latest reply.
        /// </summary>
        byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// 1024 * 200 = 204800 bytes is the most that one receive call can return.
        /// </summary>
        const int _bufSize = 1024 * 200;
        CommParam _commParam;
        /// <summary>
        /// Channels configured by the caller. ReadData only emits values for device channels whose
        /// number matches an entry here.
        /// </summary>
        List<ChannelInfo> _channels = new List<ChannelInfo>();
        /// <summary>
        /// Channels discovered from the device in Connect, each with its number, tag, unit and
        /// limits.
        /// </summary>
        List<ChannelInfo> _devchs = new List<ChannelInfo>();

        /// <summary>
        /// Conversion factors keyed by device tag (for example "CH1_3"). A tag with no entry here
        /// cannot be converted by ReadData.
        /// </summary>
        Dictionary<string, ScaleAD> chAD = new Dictionary<string, ScaleAD>();
        /// <summary>
        /// Unit names derived from the *OPT? reply, in reply order. ReadData matches reply segments
        /// to units by their index in this list, so the order matters.
        /// </summary>
        List<string> activeUnits = new List<string>();
        /// <summary>
        /// Maps each unit name to the full tag list it returned. ReadData uses it to align
        /// comma-separated values with tags by position.
        /// </summary>
        Dictionary<string, string[]> unitChs = new Dictionary<string, string[]>();

        // NaN対応
        const int NoDataValue = 32765;
        /// <summary>
        /// ReadData maps this raw count to NaN, the same as NoDataValue.
        /// </summary>
        const int BURNOUTValue = 32766;
        /// <summary>
        /// ReadData maps this raw count to Double.MaxValue.
        /// </summary>
        const int OverValue = 32767;
        /// <summary>
        /// ReadData maps this raw count to Double.MinValue.
        /// </summary>
        const int MOverValue = -32768;

        #region IDeviceComm メンバ
        /// <summary>
        /// Any failed step leaves ret false. The link is then closed before returning, even when it
        /// was already open on entry.
        /// </summary>
        public bool Connect(IComm comm, bool reconnect)
        {
            bool ret = comm.IsOpen(); 
            if (!ret) ret = comm.Open();

            if (ret)
            {
                // header starts false, so a failed ReadHeaderType still avoids sending the
                // command. When headers are on, they are turned off because later code compares
                // bare replies such as "0" and "1".
                bool header = false;
                ReadHeaderType(comm, out header);
                if (header) SendOneLine(comm, ":HEADer OFF");
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Critical, "Failed to connect device.");
                comm.Close();
            }

            // Stops any running measurement, then starts a new one. This succeeds only if the
            // completion query answers "1".
            if (ret) ret = StartMonitor(comm);

            // This fills _devchs and also rebuilds activeUnits, unitChs and chAD, which ReadData
            // depends on, so it must run before any ReadData call.
            if (ret) ret = ReadChannelInfo(comm, out _devchs);

            // Sent as a bare command with no reply read. It is the last step, after channel
            // discovery.
            if (ret) ret = SendOneLine(comm, ":MEMory:GETReal");
            
            if (!ret) comm.Close();

            return ret;
        }

        /// <summary>
        /// Closes the link only when the stop step succeeds. It returns true in every case.
        /// </summary>
        public bool Disconnect(IComm comm)
        {
            if (StopMonitor(comm))
            {
                comm.Close();
            }
            return true;
        }

        /// <summary>
        /// Only the parameter and the channel list are kept. The comm and interval arguments are
        /// not read here.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;
            return true;
        }

        /// <summary>
        /// Returns fixed values. configUrl is a composite format string with one placeholder.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "HIOKI-LR8450" };
            portNos = new ushort[] { 8802 };
            configUrl = "http://{0}";
            id = 40053;
            return true;
        }

        /// <summary>
        /// Overwrites only the existing entries of channelValids with true, so the caller must size
        /// the list first. offlineChannels is not read.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        /// <summary>
        /// fifoMode and timeCalib are always returned false. The interval is only replaced when the
        /// sampling query succeeds.
        /// </summary>
        public bool ReadBasicInfo(IComm comm, out String serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            string _ver = "";
            double tintv = 1;
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            // ReadSerialNoAndVersion reports success whenever the exchange worked. An unrecognised
            // reply therefore gives ret true with an empty serialNo.
            bool ret = (ReadSerialNoAndVersion(comm, out serialNo, out _ver) == LRCommError.None);

            if (ret)
            {
                ret = (ReadFifoNumAndInterval(comm, out tintv) == LRCommError.None);
                if (ret)
                {
                    // Converts seconds to whole milliseconds, truncating. For example, 0.5 gives
                    // 500 ms, and 0.0015 gives 1 ms.
                    interval = new TimeSpan(0, 0, 0, 0, (int)(tintv * 1000.0));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Critical, "Failed to read interval in ReadBasicInfo().");
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Critical, "Failed to read serialNo in ReadBasicInfo().");
            }

            return ret;
        }

        /// <summary>
        /// Catches any exception thrown while parsing replies during discovery and returns false.
        /// Because chList aliases channels, an exception can leave channels holding the channels
        /// read so far. activeUnits, unitChs and chAD are then only partly rebuilt.
        /// </summary>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool ret = false;
            channels = new List<ChannelInfo>();
            try
            {//チャンネル情報に関するデータを一括リード 
                ret = (ReadChNumAndDeciPosUnit(comm, out channels) == LRCommError.None);
                if (!ret)
                    channels = new List<ChannelInfo>();
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Critical, "ReadChannelInfo.");
            }
            return ret;
        }

        /// <summary>
        /// Replaces the list that ReadData uses to decide which device channels are reported.
        /// </summary>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <summary>
        /// Builds one request holding a query per active unit. For example, UNIT1 and UNIT3 give
        /// ":MEMory:TAREAL? UNIT1;:MEMory:TAREAL? UNIT3;". The reply's semicolon-separated segments
        /// are read in activeUnits order, so segment di must belong to activeUnits[di]. Each
        /// reported channel gets a one-element list.
        /// </summary>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {

            // This is the host's local clock at the time of the call, not a device timestamp.
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();

            configChanged = false;
            sessionChanged = false;
            bool ret = false;

            string response = "";
            string requestList = "";

            requestList = "";
            // With no active units the request is empty, and only the line terminator is sent.
            foreach (var ch in activeUnits)
            {
                requestList += string.Format(":MEMory:TAREAL? {0};", ch);
            }

            ret = SendAndRecvOneLine(comm, requestList, out response);
            if (ret)
            {
                var rsp = response.Split(new string[] { ";" }, StringSplitOptions.None);
                for (int di = 0; di < rsp.Length; di++)
                {
                    // A unit with no stored channels answers NO_STORAGE and contributes no entries
                    // to _devchs, so it is skipped. So is a unit whose channel list was not read
                    // (it answered UNKNOWN).
                    string[] tags;
                    if (rsp[di].ToUpper() == "NO_STORAGE" || !unitChs.TryGetValue(activeUnits[di], out tags))
                    {
                        continue;
                    }

                    var rsps = rsp[di].Split(new string[] { "," }, StringSplitOptions.None);
                    for (int i = 0; i < rsps.Length; i++)
                    {
                        // Each comma-separated value belongs to the tag at the same position in
                        // the unit's channel list (TVRCH?), which still holds the channels that
                        // ReadChannelInfo dropped; a value counts only when its tag is in _devchs.
                        ChannelInfo dev = _devchs.Where(d => d.tagNo == tags[i]).FirstOrDefault();
                        ChannelInfo ch = dev == null ? null : _channels.Where(c => c.no == dev.no).FirstOrDefault();
                        if (ch == null)
                        {
                            // 対象外
                            continue;
                        }

                        string str = rsps[i];
                        int val;
                        // A value that fails to parse leaves val at 0. It then takes the scaling
                        // branch and yields just the channel's OffSet.
                        int.TryParse(str, out val);
                        if (val == NoDataValue || val == BURNOUTValue)
                        {
                            dataDict.Add(ch.no, new List<double>() { Double.NaN });
                        }
                        else if (val == OverValue)
                        {
                            dataDict.Add(ch.no, new List<double>() { Double.MaxValue });
                        }
                        else if (val == MOverValue)
                        {
                            dataDict.Add(ch.no, new List<double>() { Double.MinValue });
                        }
                        else
                        {
                            // The chAD lookup uses the configured channel's tagNo, so it must
                            // equal the device tag. Example: a VOLTAGE channel with range 10 has
                            // AD = 10 / 20000 = 0.0005, so raw 12000 gives 6.0 with scaling off.
                            // With range 0.1, AD = 0.000005 and Change = 1000, so raw 12000 gives
                            // 60 in milli-units.
                            double v = val * chAD[ch.tagNo].AD * chAD[ch.tagNo].Scale * chAD[ch.tagNo].Change + chAD[ch.tagNo].OffSet;
                            dataDict.Add(ch.no, new List<double>() { v });
                        }
                    }

                }
            }
            return ret;

        }

        /// <summary>
        /// Sends nothing to the device. It writes a console line and returns 0.
        /// </summary>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            Console.WriteLine("WriteData");
            return 0;
        }

        /// <summary>
        /// Returns an empty string if the send or the read fails.
        /// </summary>
        public string Read(IComm comm, string msg)
        {
            string result = "";
            SendAndRecvOneLine(comm, msg, out result);
            return result;
        }

        /// <summary>
        /// Returns null if the send or the receive fails. Otherwise it returns the bytes of one
        /// receive call, with no line framing.
        /// </summary>
        public byte[] ReadBlock(IComm comm, string msg)
        {
            byte[] result;
            SendAndRecvBlock(comm, msg, out result);
            return result;
        }

        /// <summary>
        /// Sends the command with CRLF and reads no reply.
        /// </summary>
        public bool Send(IComm comm, string msg)
        {
            return SendOneLine(comm, msg);
        }
        #endregion

        #region private methods
        /// <summary>
        /// Expects a comma-separated identity reply with at least four fields: maker, model, serial
        /// and version. The outputs are filled only for the two accepted model strings. CommErr is
        /// returned only when the exchange itself fails.
        /// </summary>
        private LRCommError ReadSerialNoAndVersion(IComm comm, out string serialNo, out string versionNo)
        {
            string recv;
            string requestMsg = "*IDN?";

            serialNo = "";
            versionNo = "";

            //機種名、シリアル No 、バージョン確認コマンド送信
            bool bret = SendAndRecvOneLine(comm, requestMsg, out recv);

            if (bret && recv.Length > 0)
            {
                string[] rslt = recv.Split(new string[] { "," }, StringSplitOptions.None);
                if (rslt.Length >= 4)
                {
                    if (rslt[0] == "HIOKI")
                    {
                        if (rslt[1] == "LR8450" || rslt[1] == "LR8450-01")
                        {
                            serialNo = rslt[2];
                            versionNo = rslt[3];
                        }
                    }
                }
            }

            if (!bret) return LRCommError.CommErr;

            return LRCommError.None;
        }

        /// <summary>
        /// header stays true when the query fails or the reply lacks "OFF". The return value
        /// reports only whether the exchange worked.
        /// </summary>
        private bool ReadHeaderType(IComm comm, out bool header)
        {
            header = true;
            string recv;
            string requestMsg = ":HEADer?";

            bool bret = SendAndRecvOneLine(comm, requestMsg, out recv);

            if (bret && recv.Length > 0)
            {
                if (recv.Contains("OFF"))
                {
                    header = false;
                    return bret;
                }
                header = true;
            }
            return bret;
        }

        /// <summary>
        /// Sends the sampling query and returns its parsed interval in seconds. The interval stays
        /// 1 when the exchange fails or the reply is empty.
        /// </summary>
        private LRCommError ReadFifoNumAndInterval(IComm comm, out double mainMonitorGroupInterval)
        {
            string recv;
            string requestMsg = ":CONFigure:SAMPle?";

            mainMonitorGroupInterval = 1;

            bool bret = SendAndRecvOneLine(comm, requestMsg, out recv);

            if (bret && recv.Length > 0)
            {
                int grp;
                double tvalue;
                ParseScanInterval(recv, out grp, out tvalue);
                mainMonitorGroupInterval = tvalue;
            }

            if (!bret) return LRCommError.CommErr;

            return LRCommError.None;
        }

        /// <summary>
        /// Parses only replies containing "E", so a reply such as "1.000E-01" gives 0.1. Other
        /// replies keep interval at 1. If a reply containing "E" fails to parse, TryParse sets
        /// interval to 0. groupNo is always 0.
        /// </summary>
        private void ParseScanInterval(string response, out int groupNo, out double interval)
        {
            groupNo = 0;
            interval = 1;
            if (response.Contains("E"))
            {
                double.TryParse(response, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out interval);
            }
        }

        /// <summary>
        /// Discovers channels per unit: an identity check, then the stored-tag list, then per tag
        /// the input mode, range, conversion factors, scaling and limits. Returns CommErr whenever
        /// no channel was collected, even if every exchange succeeded.
        /// </summary>
        private LRCommError ReadChNumAndDeciPosUnit(IComm comm, out List<ChannelInfo> chList)
        {
            chList = new List<ChannelInfo>();
            // Resets the shared lookup state first, so entries from an earlier connection cannot
            // survive a rediscovery.
            activeUnits = new List<string>();
            chAD = new Dictionary<string, ScaleAD>();
            unitChs = new Dictionary<string, string[]>();
            bool bret = false;

            string response;

            // range and measMode are declared outside the loops. When a reply does not match, the
            // previous channel's values carry over.
            double range = 0.0;
            string measMode = "";

            bret = SendAndRecvOneLine(comm, "*OPT?", out response);
            // If *OPT? fails, response is "" and Split yields one empty field. That field differs
            // from "0", so UNIT1 is still listed.
            var opt = response.Split(new string[] { "," }, StringSplitOptions.None);
            if (opt.Length != 0)
            {
                // The first four fields map to UNIT1 to UNIT4, and later fields to REMOTE1 onward.
                // Any field other than "0" counts as present. For example, "1,0,1,0,1" gives
                // UNIT1, UNIT3 and REMOTE1.
                for (int i = 0; i < opt.Length; i++)
                {
                    if (i < 4)
                    {
                        if (opt[i] != "0")
                            activeUnits.Add("UNIT" + (i + 1).ToString());
                    }
                    else
                    {
                        if (opt[i] != "0")
                            activeUnits.Add("REMOTE" + (i - 4 + 1).ToString());
                    }
                }
                for (int unit = 0; unit < activeUnits.Count; unit++)
                {
                    // bret is reset by each unit's own queries. Within a unit, a failed channel
                    // leaves bret false, so every later channel of that unit skips its queries and
                    // is not added.
                    string requestMsg = ":UNIT:IDN? " + activeUnits[unit];
                    bret = SendAndRecvOneLine(comm, requestMsg, out response);
                    // Units answering UNKNOWN, or with no storage channels, add nothing to chList,
                    // chAD or unitChs.
                    if (bret && response.Length > 0 && response.ToUpper() != "UNKNOWN")
                    {
                        requestMsg = ":MEMory:TVRCH? " + activeUnits[unit];
                        bret = SendAndRecvOneLine(comm, requestMsg, out response);
                        if (bret && response.ToUpper() != "NO_STORAGE_CH")
                        {
                            var chs = response.Split(new string[] { "," }, StringSplitOptions.None);
                            // Stores the full tag list, including tags later dropped, because
                            // ReadData aligns values with tags by position.
                            unitChs.Add(activeUnits[unit], chs);
                            for (int c = 0; c < chs.Length; c++)
                            {
                                string request;
                                ChannelInfo ch = new ChannelInfo();
                                // GetChNoByTagNo returns 0 for tags it cannot parse, and those
                                // tags are skipped.
                                int chNo = GetChNoByTagNo(chs[c]);
                                if (chNo > 0)
                                {
                                    ch.no = chNo;
                                    ch.tagNo = chs[c];
                                    ch.tagComment = chs[c];
                                    ch.type = 0x104;
                                    if (bret)
                                    {
                                        request = ":UNIT:INMOde? " + chs[c];
                                        bret = SendAndRecvOneLine(comm, request, out response);
                                    }
                                    if (bret)
                                    {
                                        var rsp = response.Split(new string[] { "," }, StringSplitOptions.None);
                                        if (rsp.Length == 2 && rsp[0] == chs[c])
                                        {
                                            measMode = rsp[1].ToUpper();
                                            // Unknown modes get no AD entry below, since AD stays
                                            // 0, and the channel is dropped.
                                            string unitStr="V";
                                            // Modes not listed keep the default unit "V".
                                            switch (measMode)
                                            {
                                                case "VOLTAGE":
                                                    unitStr = "V";
                                                    break;
                                                case "TC":
                                                case "RTD":
                                                    unitStr = "℃";
                                                    break;
                                                case "HUMIDITY":
                                                    unitStr = "%rh";
                                                    break;
                                                case "RESIST":
                                                    unitStr = "Ω";
                                                    break;
                                                case "STRAIN":
                                                    unitStr = "Pa";
                                                    break;
                                            }
                                            ch.unit = unitStr;
                                        }
                                    }

                                    if (bret)
                                    {
                                        request = string.Format(":UNIT:RANGe? {0};", chs[c]);
                                        bret = SendAndRecvOneLine(comm, request, out response);
                                    }
                                    if (bret)
                                    {
                                        var rsp = response.Split(new string[] { "," }, StringSplitOptions.None);
                                        if (rsp.Length == 2 && rsp[0] == chs[c])
                                        {
                                            // A non-numeric range throws here. ReadChannelInfo's
                                            // catch handles it.
                                            range = Convert.ToDouble(rsp[1], CultureInfo.InvariantCulture);

                                            if (measMode == "VOLTAGE" && range == 15)
                                            {
                                                range = 10; //20200717 特別対応 1.5Vの場合は1～5の範囲となるため
                                                ch.max = 5;
                                                ch.min = 1;
                                            }
                                            else
                                            {
                                                ch.max = range / 2;
                                                ch.min = -range / 2;
                                            }
                                        }
                                        else
                                        {
                                            bret = false;
                                        }
                                    }

                                    if (bret && !string.IsNullOrEmpty(measMode) && range > 0.0)
                                    {
                                        // The counts per full range depend on the mode, and for TC
                                        // and RTD also on the range. AD becomes units per count.
                                        // For example, a TC channel with range 2000 gets 2000 /
                                        // 20000 = 0.1 per count, and one with range 1000 gets 1000
                                        // / 10000 = 0.1.
                                        double AD = 0.0;
                                        switch (measMode)
                                        {
                                            case "VOLTAGE":
                                                AD = 20000;
                                                break;
                                            case "TC":
                                            case "RTD":
                                                if (range == 2000)
                                                {
                                                    AD = 20000;
                                                }
                                                else
                                                {
                                                    AD = 10000;
                                                }
                                                break;
                                            case "HUMIDITY":
                                                AD = 1000;
                                                break;
                                            case "RESIST":
                                                AD = 20000;
                                                break;
                                            case "STRAIN":
                                                AD = 20000;
                                                break;
                                        }
                                        // This skips the rest of the channel, including adding it
                                        // to chList. bret stays true, so the next channel is still
                                        // queried.
                                        if (AD == 0.0) continue;

                                        chAD.Add(chs[c], new ScaleAD { Range = range, NumberPerRange = AD, AD = range / AD });
                                    }

                                    if (bret)
                                    {
                                        request = string.Format(":SCALing:Set? {0};", chs[c]);
                                        bret = SendAndRecvOneLine(comm, request, out response);
                                    }
                                    if (bret)
                                    {
                                        var rsp = response.Split(new string[] { "," }, StringSplitOptions.None);
                                        if (rsp.Length == 2 && rsp[0] == chs[c])
                                        {
                                            if (rsp[1].ToUpper() == "OFF")
                                            {
                                                // Decimal places come from the units per count.
                                                // Range 10 gives 0.0005, so 4 places. Range 0.1
                                                // gives 0.000005, so 6 places; because that range is
                                                // below 1, the unit becomes milli, the places drop
                                                // to 3, and readings are multiplied by 1000.
                                                ch.decimalPoint = GetNumberOfDecimalPlaces(chAD[chs[c]].Range / chAD[chs[c]].NumberPerRange); //再現桁数取得
                                                if (chAD[chs[c]].Range < 1.0)
                                                {
                                                    ch.unit = "m" + ch.unit;
                                                    ch.decimalPoint = ch.decimalPoint - 3;
                                                    chAD[chs[c]].Change = 1000.0; 
                                                }
                                            }
                                            else
                                            {
                                                // With scaling on, the channel uses a fixed 3
                                                // decimal places. The scale factor and offset are
                                                // read in one request whose reply has the form
                                                // "tag,value;tag,value".
                                                ch.decimalPoint = 3;
                                                request = string.Format(":SCALing:VOLT? {0};:SCALing:OFFSet? {0};", chs[c]);
                                                bret = SendAndRecvOneLine(comm, request, out response);
                                                if (bret)
                                                {
                                                    var scals = response.Split(new string[] { ";" }, StringSplitOptions.None);
                                                    var scasl = scals[0].Split(new string[] { "," }, StringSplitOptions.None);
                                                    // The key is the tag echoed in the reply, so it must
                                                    // match an existing chAD key.
                                                    chAD[scasl[0]].Scale = Convert.ToDouble(scasl[1], CultureInfo.InvariantCulture);
                                                    var offsets = scals[1].Split(new string[] { "," }, StringSplitOptions.None);
                                                    chAD[scasl[0]].OffSet = Convert.ToDouble(offsets[1], CultureInfo.InvariantCulture);

                                                    request = string.Format(":SCALing:Unit? {0};", chs[c]);
                                                    bret = SendAndRecvOneLine(comm, request, out response);
                                                }

                                                if (bret)
                                                {
                                                    // Strips the "tag," prefix, and GetUnitStr converts
                                                    // the escape codes in the rest.
                                                    var sunit = response.Replace(chs[c] + ",", "");
                                                    ch.unit = GetUnitStr(sunit);
                                                }
                                            }
                                        }
                                    }

                                    // Min,Maxの算出
                                    if (bret)
                                    {
                                        // With scaling off, Scale = 1 and OffSet = 0, so the
                                        // limits become ±Range and replace the ones set above.
                                        // This includes the 1–5 V case, which becomes ±10. Change
                                        // is applied as for the readings, so milli-unit channels
                                        // get limits in milli-units.
                                        var srange = chAD[chs[c]].Range * chAD[chs[c]].Scale * chAD[chs[c]].Change;
                                        ch.max = srange + chAD[chs[c]].OffSet;
                                        ch.min = -srange + chAD[chs[c]].OffSet;
                                    }

                                    if (bret)
                                    {
                                        chList.Add(ch);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (chList.Count <= 0)
                return LRCommError.CommErr;

            return LRCommError.None;
        }

        //TagNo→ChNo
        private static int GetChNoByTagNo(string tagNo)
        {
            // Encodes device and channel as devNo * 100 + channel. "CH2_5" gives 205. For "R1_3",
            // devNo = 1 + 4 = 5, giving 503. Other prefixes give 0. A parse failure, such as a
            // missing "_", is logged and also returns 0, because ret is only combined after both
            // fields parse.
            int ret = 0;
            try
            {
                int devNo = 0;
                string tag = tagNo.ToUpper();
                if (tag.StartsWith("CH"))
                {
                    tag = tag.Replace("CH", "");
                    string[] t = tag.Split('_');
                    devNo = Convert.ToInt32(t[0]);
                    ret = Convert.ToInt32(t[1]);
                }
                else if (tag.StartsWith("R"))
                {
                    tag = tag.Replace("R", "");
                    string[] t = tag.Split('_');
                    devNo = Convert.ToInt32(t[0]) + 4;
                    ret = Convert.ToInt32(t[1]);
                }
                ret = devNo * 100 + ret;
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Critical, string.Format("Channel TagNo Error! [{0}]", tagNo));
            }
            return ret;
        }

        //10進数得取得
        static int GetNumberOfDecimalPlaces(double decimalV)
        {
            // Converting through decimal avoids the exponent form a double can print, so 0.000005
            // becomes "0.000005" rather than "5E-06". The result counts fraction digits up to the
            // last nonzero one: 0.0005 gives 4, 0.1 gives 1, and whole numbers give 0.
            string[] w = Convert.ToDecimal(decimalV).ToString(CultureInfo.InvariantCulture).Split(new char[] { '.' });
            if (w.Length == 2)
            {
                if (w[1].Length > 0)
                {
                    int cnt = w[1].Length - 1;
                    while (cnt >= 0)
                    {
                        if (w[1][cnt] == '0')
                        {
                            cnt--;
                            continue;
                        }
                        break;
                    }
                    return cnt + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Takes whatever a single Receive call returns, with no terminator check. On success it
        /// returns a copy trimmed to the received size.
        /// </summary>
        private bool ReceiveBlock(IComm comm, out byte[] response)
        {
            response = null;

            int size = 0;
            _recvBuffer = new byte[_bufSize];
            bool bret = comm.Receive(_recvBuffer, 0, _bufSize, ref size);
            string resptxt = Encoding.GetEncoding("shift-jis").GetString(_recvBuffer, 0, size);
            if (bret)
            {
                response = _recvBuffer.Take(size).ToArray();
            }
            
            return bret;
        }

        /// <summary>
        /// Reads until a line feed, removes every CR, and cuts the text at the first LF. A
        /// successful read without an LF returns all of the decoded text.
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response)
        {
            int size = _bufSize;
            _recvBuffer = new byte[_bufSize];
            bool bret = comm.Receive(_recvBuffer, ref size, new byte[] { 0x0A }, null);
            if (bret)
            {
                response = Encoding.GetEncoding("shift-jis").GetString(_recvBuffer, 0, size);
                response = response.Replace("\r", "");
                if (response.IndexOf("\n") >= 0)
                {
                    response = response.Substring(0, response.IndexOf("\n"));
                    return bret;
                }
            }
            else
            {
                response = "";
            }
            return bret;
        }

        /// <summary>
        /// Assumes the reply ends with two terminator bytes and drops them, so "1\r\n" (3 bytes)
        /// gives "1". Replies of 2 bytes or fewer give "".
        /// </summary>
        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            int size = 0;
            _recvBuffer = new byte[_bufSize];
            bool bret = comm.Receive(_recvBuffer, ref size, timeout, new byte[] { 0x0A }, null);
            if (bret && size > 2)
            {
                response = Encoding.GetEncoding("shift-jis").GetString(_recvBuffer, 0, size);
                response = response.Substring(0, response.Length - 2);
                return bret;
            }
            response = "";
            return bret;
        }

        /// <summary>
        /// Appends CRLF, encodes the text as Shift-JIS, and reads one line back. response stays ""
        /// when the send fails.
        /// </summary>
        private bool SendAndRecvOneLine(IComm comm, string command, out string response)
        {
            response = "";
            command += "\r\n";
            byte[] buf = Encoding.GetEncoding("shift-jis").GetBytes(command);
            bool bret = comm.Send(buf, buf.Length);
            if (bret)
            {
                bret = ReceiveLine(comm, out response);
            }
            return bret;
        }

        /// <summary>
        /// Same framing as SendAndRecvOneLine, but the reply is read as one raw block.
        /// </summary>
        private bool SendAndRecvBlock(IComm comm, string command, out byte[] response)
        {
            response = null;
            command += "\r\n";
            byte[] buf = Encoding.GetEncoding("shift-jis").GetBytes(command);
            bool bret = comm.Send(buf, buf.Length);
            if (bret)
            {
                bret = ReceiveBlock(comm, out response);
            }
            return bret;
        }

        /// <summary>
        /// Fire-and-forget form: it sends the command and reads nothing back.
        /// </summary>
        private bool SendOneLine(IComm comm, string command)
        {
            command += "\r\n";
            byte[] buf = Encoding.GetEncoding("shift-jis").GetBytes(command);
            return comm.Send(buf, buf.Length);
        }


        /// <summary>
        /// Returns false when the stop step fails, when no reply or a reply other than "1" arrives,
        /// or when an exception is thrown.
        /// </summary>
        private bool StartMonitor(IComm comm)
        {
            bool ret = false;
            try
            {
                if (StopMonitor(comm))
                {
                    // *OPC? may answer after a delay. The loop keeps reading until a non-empty
                    // line arrives, or until a read fails (the link dropped or nothing came
                    // within the timeout). Only "1" counts as started.
                    string watval = Read(comm, ":Start;*OPC?");
                    Thread.Sleep(5);
                    while (watval == "")
                    {
                        if (!ReceiveLine(comm, out watval)) break;
                        if (watval == "")
                        {
                            Thread.Sleep(5);
                        }
                    }
                    if (watval == "1")
                        ret = true;
                }
            }
            catch
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Critical, "StartMonitor.");
            }
            return ret;
        }

        private bool StopMonitor(IComm comm)
        {
            bool ret = true;
            // Any reply other than "0" triggers the stop commands, including the empty string from
            // a failed read.
            if (Read(comm, ":STATUS?") != "0")
            {
                // Sends the stop command twice followed by *WAI on one line, with no reply read.
                // The result reflects only the send.
                ret = Send(comm, ":Stop;:Stop;*WAI");
            }
            return ret;
        }

        private string GetUnitStr(string v)
        {
            // Removes double quotes and maps two-character escape codes to symbols. For example,
            // "\"~um^2\"" becomes "μm²".
            return v.Replace("\"", "").Replace("^2", "²").Replace("^3", "³").Replace("~u", "μ").Replace("~o", "Ω").
                Replace("~e", "ε").Replace("~c", "°").Replace("~+", "±").Replace("~,", "'").Replace("~;", "\"").Replace
                ("^^", "ˆ").Replace("~~", "˜");
        }
        #endregion
    }

    /// <summary>
    /// Conversion factors for one tag. ReadData computes raw * AD * Scale * Change + OffSet, and
    /// the defaults reduce this to raw * AD. Range and NumberPerRange are kept for the
    /// decimal-place count and the channel limits.
    /// </summary>
    public class ScaleAD
    {
        public double Range { get; set; }
        public double Scale { get; set; }
        public double OffSet { get; set; }
        public double NumberPerRange { get; set; }
        public double AD { get; set; }
        public double Change { get; set; }
        public ScaleAD()
        { 
            Scale = 1;
            OffSet = 0;
            Change = 1.0;
        }
    }


    /// <summary>
    /// The discovery and query helpers above only ever return None or CommErr.
    /// </summary>
    public enum LRCommError
    {
        None,
        CommErr,                //通信エラー
        CommandErr,             //コマンドエラー
        ErrDevType,             //対象外の機種
        ErrMeasMode,            //対象外の測定モード
        ErrMonitorGroupConfig,  //モニタグループ設定エラー
    }


}
