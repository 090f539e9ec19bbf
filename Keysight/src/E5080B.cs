/*
 * Talks to a network analyzer over a VXI-11 SCPI session and exposes each point of its S-parameter
 * traces as a numbered channel. SetConfig has to run before Connect, because Connect reads the
 * CommParam that SetConfig stored and rewrites it for VXI-11. Connect checks the model in the
 * *IDN? reply, resets the instrument and defines four measurements in window 1. ReadChannelInfo
 * and ReadData both call Sweep, which starts one sweep, waits for it, and joins the data of
 * measurements 1 to 4 into one flat list. The public methods do all their I/O through the tmComm
 * field and ignore their IComm argument.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;

namespace MelviRix.Driver
{
    public class E5080B : IDeviceComm
    {
        /// <summary>
        /// Connect creates a new session here on every call; every later query and read goes
        /// through it.
        /// </summary>
        private IComm tmComm;
        private byte[] _recvBuffer = new byte[_bufSize];
        private const int _bufSize = 1024 * 20;
        private CommParam _commParam;
        private List<ChannelInfo> _channels;
        /// <summary>
        /// Connect fills this from the third *IDN? field and ReadBasicInfo returns it; it stays
        /// empty when the reply has four or fewer fields.
        /// </summary>
        string devSerialNo = "";    //序列号
        /// <summary>
        /// ReadDataList appends this to build queries such as "CALC1:MEAS2:DATA:FDATA?".
        /// </summary>
        const string recvDataType = "FDATA";
        /// <summary>
        /// Connect sends this as SENS:SWE:POIN. If each trace returns one value per point, a sweep
        /// gives 4 × 50 = 200 values, and so 200 channels.
        /// </summary>
        const int sweepDataNum = 50;    //扫描点数量

        /// <summary>
        /// Sets every flag in channelValids to true without looking at offlineChannels.
        /// </summary>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool Connect(IComm comm, bool reconnect)
        {
            tmComm = new SyncTMComm();
            bool result = false;
            if (_commParam != null)
            {
                // Whatever comm type SetConfig stored is replaced with VXI-11. The change is made
                // on the stored CommParam object itself.
                _commParam.CommType = CommType.TM_CTL_VXI11;
                _commParam.VXI11.Address = _commParam.Ethernet.Host;    //必须加，不然会无响应
                _commParam.TMTrimTailSize = 1;
                ((SyncTMComm)tmComm).Setup(_commParam, 5000);
                result = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, "_commParam is null.");
            }

            if (result)
            {
                result = tmComm.Open();
            }

            if (result)
            {
                string resp = "";
                // The reply is split on commas and field 1 must equal "E5080B" exactly. For
                // "X,E5080B,SN1,1.0" the check passes and the serial becomes "SN1". A reply with
                // fewer than three fields skips the model check.
                result = SendAndRecv(tmComm, "*IDN?", out resp);
                if (result)
                {
                    string[] respArray = resp.Split(new char[] { ',' });
                    if (respArray.Length > 2)
                    {
                        result = respArray[1] == "E5080B";
                    }
                    if (respArray.Length > 3)
                    {
                        devSerialNo = respArray[2]; //序列号
                    }
                }

                string dispStatus = "";
                if (result)
                {
                    // *OPC? only replies after the reset has finished, so this call blocks until
                    // then. The reply text is discarded.
                    result = SendAndRecv(tmComm, "*RST;*OPC?", out dispStatus);
                }

                if (result)
                {
                    result = SendOneLineString(tmComm, "*CLS");
                }

                if (result)
                {
                    // Waiting on *OPC? here means the window and measurements below are created on
                    // the state this command leaves.
                    result = SendAndRecv(tmComm, "SYST:FPR;*OPC?", out dispStatus);    //*RST打开显示
                }

                if (result)
                {
                    // Sets binary 32-bit reals with swapped byte order. RecvBlockData decodes the
                    // data in 4-byte steps with BitConverter.ToSingle, so the two must stay
                    // matched.
                    result = SendOneLineString(tmComm, "FORM REAL,32;FORM:BORD SWAP");
                }

                if (result)
                {
                    result = SendOneLineString(tmComm, "DISP:WIND1 1");
                }

                if (result)
                {
                    // Measurements 1 to 4 are S11, S21, S12 and S22, and each feeds trace n of
                    // window 1. Sweep reads them back in the same order, so channel numbers follow
                    // this order.
                    result = SendOneLineString(tmComm, "CALC1:MEAS1:DEF 'S11'");
                }
                if (result)
                {
                    result = SendOneLineString(tmComm, "DISP:WIND1:TRAC1:FEED:MNUM 1");
                }

                if (result)
                {
                    result = SendOneLineString(tmComm, "CALC1:MEAS2:DEF 'S21'");
                }
                if (result)
                {
                    result = SendOneLineString(tmComm, "DISP:WIND1:TRAC2:FEED:MNUM 2");
                }

                if (result)
                {
                    result = SendOneLineString(tmComm, "CALC1:MEAS3:DEF 'S12'");
                }
                if (result)
                {
                    result = SendOneLineString(tmComm, "DISP:WIND1:TRAC3:FEED:MNUM 3");
                }

                if (result)
                {
                    result = SendOneLineString(tmComm, "CALC1:MEAS4:DEF 'S22'");
                }
                if (result)
                {
                    result = SendOneLineString(tmComm, "DISP:WIND1:TRAC4:FEED:MNUM 4");
                }

                if (result)
                {
                    result = SendOneLineString(tmComm, "SENS:SWE:POIN " + sweepDataNum.ToString());  //设置扫描点数量
                }

                // If any step failed, the session is closed, so Connect never leaves an open
                // session when it returns false.
                if (!result)
                {
                    tmComm.Close();
                }
            }
            else
            {
                // Reached when the CommParam was missing or Open failed.
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, "Failed to connect E5080B device.");
            }
            return result;
        }
        public bool Disconnect(IComm comm)
        {
            // Closes the session and always reports success.
            tmComm.Close();

            LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Info, "Succeed to disconnect E5080B device.");
            return true;
        }

        /// <summary>
        /// Returns fixed identification values. configUrl holds a {0} format placeholder.
        /// </summary>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "KEYSIGHT-E5080B" };
            portNos = new ushort[] { 2000 };
            configUrl = "http://{0}";
            id = 40055;
            return true;
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            fifoMode = false;
            timeCalib = false;
            serialNo = devSerialNo;

            // The Ethernet port number is used as a millisecond interval: port 2000 gives 2 s. It
            // needs a stored CommParam.
            interval = new TimeSpan(0, 0, 0, 0, (int)_commParam.Ethernet.Port);

            return true;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool res = false;
            var chs = new List<ChannelInfo>();
            try
            {
                List<double> valueList = null;
                // A full sweep is run only to count the values. Each value becomes one channel, so
                // the channel count is four times the points per trace.
                res = Sweep(tmComm, out valueList);
                if (res && valueList.Count > 0)
                {
                    for (int i = 0; i < valueList.Count; i++)
                    {
                        // For i = 0 this gives "CH0001"; for i = 199 it gives "CH0200".
                        string num = String.Format("CH{0:D04}", i + 1);

                        ChannelInfo channel = new ChannelInfo
                        {
                            no = i + 1,
                            min = 0d,
                            max = 200d,
                            tagNo = num,
                            tagComment = num,
                            type = CurveType.Online,
                            decimalPoint = 5,
                        };
                        chs.Add(channel);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, String.Format("Failed to ReadChannelInfo. Exception:{0}", ex.Message));
            }
            channels = chs;
            return res;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            _channels = channels;
        }

        /// <summary>
        /// dataTime is the local clock at the moment of the call, not an instrument timestamp.
        /// </summary>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict,
            out bool configChanged, out bool sessionChanged)
        {
            bool res = false;
            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            try
            {
                List<double> valueList = null;
                res = Sweep(tmComm, out valueList);
                if (res && valueList.Count > 0)
                {
                    // Value i is stored under channel key i + 1 as a one-element list. Values
                    // beyond _channels.Count are dropped.
                    for (int i = 0; i < valueList.Count && i < _channels.Count; i++)
                    {
                        dataDict.Add(i + 1, new List<double>() { valueList[i] });
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, String.Format("Failed to ReadData. Exception:{0}", ex.Message));
            }
            return res;
        }

        /// <summary>
        /// Stores both references and nothing else. Connect needs the stored param.
        /// </summary>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _channels = channels;
            _commParam = param;
            return true;
        }

        /// <summary>
        /// Writing is not supported; it always returns 0.
        /// </summary>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            return 0;
        }

        /// <summary>
        /// Reads a reply only if the send succeeded. If the send fails, dataValue stays "".
        /// </summary>
        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool result = SendOneLineString(comm, command);
            if (result)
            {
                result = RecvOneLineString(comm, out dataValue);
            }
            return result;
        }

        /// <summary>
        /// Every command ends with a newline.
        /// </summary>
        private bool SendOneLineString(IComm comm, string command)
        {
            return comm.SendString(command + "\n");
        }

        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            return comm.RecvString(out dataValue, (byte[])null, (byte[])null); //网线直连协议中只接收数据，不需要执行ReceiveText()
        }

        /// <summary>
        /// Reads one SCPI definite-length block and decodes it as 4-byte floats, widened to double.
        /// A 200-byte block gives 50 values. A block whose length is not a multiple of 4 makes
        /// ToSingle throw, and Sweep's catch turns that into a failure.
        /// </summary>
        private bool RecvBlockData(IComm comm, out List<double> dataList)
        {
            dataList = new List<double>();

            byte[] value = null;
            bool result = comm.ReceiveSCPIBlock(out value, 0, 1024 * 2);
            if (result && value != null)
            {
                for (int i = 0; i < value.Length; i += 4)
                {
                    double valueD = BitConverter.ToSingle(value, i);
                    dataList.Add(valueD);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a single sweep and waits for *OPC?, so trace data read afterwards belongs to this
        /// sweep. A failed trace read makes the whole sweep fail.
        /// </summary>
        private bool Sweep(IComm comm, out List<double> dataList)
        {
            bool result = true;
            dataList = new List<double>();

            try
            {
                string dispStatus = "";

                if (result)
                {
                    // Turns off continuous triggering, so INIT1 below runs one sweep and the
                    // traces then hold that sweep's data while they are read.
                    result = SendOneLineString(tmComm, "INIT:CONT 0");  //不连续采集
                }
                if (result)
                {
                    result = SendAndRecv(tmComm, "INIT1;*OPC?", out dispStatus);
                }

                if (result)
                {
                    // ReadDataList throws on failure, and the catch turns that into false. Values
                    // that were already appended stay in dataList.
                    dataList.AddRange(ReadDataList(comm, 1));
                    dataList.AddRange(ReadDataList(comm, 2));
                    dataList.AddRange(ReadDataList(comm, 3));
                    dataList.AddRange(ReadDataList(comm, 4));
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogWriter.Instance.WriteToLog(MelviRix.Log.LogLevel.Error, string.Format("Failed to Sweep data. Exception:{0}", ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Uses tmComm, not comm. A failed send or read throws instead of returning false, so Sweep
        /// can use AddRange directly.
        /// </summary>
        private List<double> ReadDataList(IComm comm, int measNo)
        {
            List<double> dataList = new List<double>();

            if (!SendOneLineString(tmComm, "CALC1:MEAS" + measNo + ":DATA:" + recvDataType + "?")
                || !RecvBlockData(tmComm, out dataList))
            {
                throw new Exception("Failed to read data of MEAS" + measNo + ".");
            }
            return dataList;
        }

        /// <summary>
        /// Runs a shorter form of Connect's setup with two measurements, then one sweep and one
        /// binary read of measurement 1. result only decides whether the next step runs; the
        /// outcome is discarded.
        /// </summary>
        private void TestComm()
        {
            bool result = true;
            string dispStatus = "";
            if (result)
            {
                result = SendAndRecv(tmComm, "*RST;*OPC?", out dispStatus);
            }
            if (result)
            {
                result = SendOneLineString(tmComm, "*CLS");
            }
            if (result)
            {
                result = SendAndRecv(tmComm, "SYST:FPR;*OPC?", out dispStatus);
            }
            if (result)
            {
                result = SendOneLineString(tmComm, "DISP:WIND1 1");
            }

            if (result)
            {
                result = SendOneLineString(tmComm, "CALC1:MEAS1:DEF 'S11'");
            }
            if (result)
            {
                result = SendOneLineString(tmComm, "DISP:WIND1:TRAC1:FEED:MNUM 1");
            }

            if (result)
            {
                result = SendOneLineString(tmComm, "CALC1:MEAS2:DEF 'S21'");
            }
            if (result)
            {
                result = SendOneLineString(tmComm, "DISP:WIND1:TRAC2:FEED:MNUM 2");
            }

            if (result)
            {
                result = SendOneLineString(tmComm, "INIT:CONT 0");  //不连续采集
            }
            if (result)
            {
                result = SendAndRecv(tmComm, "INIT1;*OPC?", out dispStatus);
            }

            if (result)
            {
                result = SendOneLineString(tmComm, "FORM REAL,32;FORM:BORD SWAP");
            }

            if (result)
            {
                result = SendOneLineString(tmComm, "CALC1:MEAS1:DATA:FDATA?");
            }

            if (result)
            {
                List<double> value = null;
                result = RecvBlockData(tmComm, out value);
            }
        }
    }
}
