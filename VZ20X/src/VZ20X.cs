/*
 * Talks to the device over Modbus TCP for the IDeviceComm host, using VZ20XModbusTCP for each
 * exchange. SetConfig has to run before Connect. Connect reads the login fields from the stored
 * parameters, logs in, sets the device clock, measures how far the device clock lags the host and
 * starts measurement. ReadBasicInfo caches the sampling interval and ReadChannelInfo builds the
 * channel scales. ReadData then drains buffered samples through repeated ReadDataOnce calls, using
 * _nextDataTime to drop samples already delivered and to pad gaps; Disconnect stops measurement
 * and logs out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Driver.VZ;

namespace MelviRix.Driver
{
    public class VZ20X:IDeviceComm
    {
        const byte DEFAULT_UNITID = 1;

        /// <summary>
        /// Added to device timestamps to turn them into host time; it is zero when the device clock
        /// reached the set time during Connect.
        /// </summary>
        TimeSpan _deviceTimeDiff = TimeSpan.Zero;
        /// <summary>
        /// A batch whose first block is stamped before this time is dropped and reported as dummy
        /// data.
        /// </summary>
        DateTime _dataStartTime = DateTime.MinValue;
        /// <summary>
        /// Device time at which the next undelivered sample is expected. DateTime.MinValue means
        /// nothing has been taken since connect or recovery, so every block is accepted.
        /// </summary>
        DateTime _nextDataTime = DateTime.MinValue;
        /// <summary>
        /// Spacing between samples, used to timestamp blocks and to size gaps; it is 100 ms until
        /// ReadBasicInfo reads the device's interval.
        /// </summary>
        TimeSpan _interval = new TimeSpan(0, 0, 0, 0, 100);
        
        CommParam _commParam;
        List<ChannelInfo> _channels;
        /// <summary>
        /// Null before Connect and after Disconnect; the methods that use it check it for null
        /// first.
        /// </summary>
        VZ20XModbusTCP _modbus;

        /// <summary>
        /// Set by a successful reconnect and reported once by the next ReadData, which clears it.
        /// </summary>
        bool _sessionChanged = false;

        #region IDeviceComm Method
        /// <summary>
        /// 클라이언트 접속
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <param name="reconnect">재접속 여부</param>
        /// <returns>true - 성공, false - 실패</returns>
        public bool Connect(IComm comm, bool reconnect)
        {
            bool success = comm.Open();
            if (success)
            {
                // _commParam comes from SetConfig. ExtData must hold at least four comma-separated
                // fields; field 1 is used as the user name and field 3 as the password.
                string[] extParams = _commParam.ExtData.Split(new char[]{','});
                if(extParams.Length >= 4)
                {
                	// A new Modbus client is created on every connect, replacing any earlier one.
                	_modbus = new VZ20XModbusTCP(DEFAULT_UNITID, comm);
	                success = _modbus.Login(extParams[1], extParams[3]);
	                if (!success)
	                {
	                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Login failed in VZ20X.Connect(), user:{0}", extParams[1]));
	                }

	                // Set time and Sync time
	                DateTime confSetTime = DateTime.Now;
	                if (success)
	                {
	                    // The device clock is set to the host time captured once above, so the
	                    // poll below compares against that same moment.
	                    success = _modbus.SetTime(confSetTime);
	                    if (success)
	                    {
	                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Set device time:{0} in VZ20X.Connect()", confSetTime.ToString("yyyy-MM-dd HH:mm:ss.fff")));
	                    }
	                    else 
	                    {
	                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to set device time in VZ20X.Connect()");
	                    }
	                }

	                int tryNum = 15;
	                DateTime devTime = DateTime.MinValue;
	                // Polls the device clock every 100 ms until it reads at least the set time.
	                // tryNum starts at 15 and is post-decremented in the test, which allows 16
	                // polls. A failed read ends the loop with success false.
	                while(success && tryNum-- >= 0 && devTime < confSetTime)
	                {
	                    System.Threading.Thread.Sleep(100);

	                    DateTime getTime = DateTime.MinValue;
	                    success = _modbus.GetTime(out getTime);
	                    if (success)
	                    {
	                        devTime = getTime;
	                    }

	                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Got device time:{0}, tryNum:{1}", getTime.ToString("yyyy-MM-dd HH:mm:ss.fff"), tryNum));
	                }
	                
	                // Calculate time difference;
	                if (success)
	                {
	                    // If the device clock reached the set time, its samples count as in step
	                    // with the host. Otherwise the last device time read becomes the start of
	                    // valid data, and the lag behind the host is stored: device 10:00:00.500
	                    // read when the host shows 10:00:01.700 gives 1200 ms.
	                    if (devTime >= confSetTime)
	                    {
	                        _dataStartTime = confSetTime;
	                        _deviceTimeDiff = new TimeSpan(0);
	                    }
	                    else
	                    {
	                        _dataStartTime = devTime;
	                        _deviceTimeDiff = DateTime.Now - devTime;
	                    }
	                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Got device time:{0}, diff time:{1} ms in VZ20X.Connect()", devTime.ToString("yyyy-MM-dd HH:mm:ss.fff"), _deviceTimeDiff.TotalMilliseconds));
	                }

	                // Only a successful reconnect is flagged, so that the next ReadData reports a
	                // session change.
	                if (success && reconnect)
	                {
	                    _sessionChanged = true;
	                }
	                
	                // Start measuring
	                if(success)
	                {
	                	// Measurement is started only after login and time sync have both
	                	// succeeded.
	                	success = _modbus.SendAction(ActionType.StartMeas);
	                	if(!success)
	                	{
	                		LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "SendAction(ActionType.StartMeas) failed in VZ20X.Connect()");
	                	}
	                }
                }
                else
                {
                	success = false;
                	LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Login parameter is wrong in VZ20X.Connect(), field count:{0}", extParams.Length));
                }
                
                if (!success)
                {
                	// Any failure after the port opened closes it again before returning false.
                	comm.Close();
                }
                
                // 취득시간 초기화
                _nextDataTime = DateTime.MinValue;
                
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Connect device in VZ20X. result:{0}, reconnect:{1}, sessionChanged:{2}", success, reconnect, _sessionChanged));
                
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect device in VZ20X.");
            }

            return success;
        }

        /// <summary>
        /// 클라이언트와의 접속을 해제
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <returns>true - 성공, false - 실패</returns>
        public bool Disconnect(IComm comm)
        {
        	if(_modbus != null)
        	{
        		// The stop and logout results are ignored, so Disconnect always closes the port
        		// and returns true.
        		_modbus.SendAction(ActionType.StopMeas);
	            _modbus.Logout();
	            _modbus = null;
        	}
            
        	comm.Close();
        	
        	LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect device in VZ20X.");
            
            return true;
        }

        /// <summary>
        /// 기기 접속 후 기본정보를 취득
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <param name="serialNo">시리얼번호</param>
        /// <param name="interval">취득주기</param>
        /// <param name="fifoMode">FIFO 모드</param>
        /// <param name="timeCalib">접속과 동시에 타임 캘리브레이션 가능 여부</param>
        /// <returns>true - 성공, false - 실패</returns>
        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // The outputs start at a 1-second interval, FIFO mode and time calibration; fifoMode
            // and timeCalib are never changed afterwards.
            interval = new TimeSpan(0, 0, 1);
            fifoMode = true;
            timeCalib = true;
            bool success = false;

            if (_modbus != null)
            {
                success = _modbus.ReadSerialNo(out serialNo);
                if (success)
                {
                    success = _modbus.ReadInterval(out interval);
                }
                if (success)    // 취득주기 캐싱
                {
                    // The cached interval drives the timestamps in ReadDataOnce and the gap sizes
                    // in ReadData.
                    _interval = interval;
                }
            }

            if (!success)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to ReadBasicInfo in VZ20X.");
            }

            return success;
        }

        /// <summary>
        /// 기기로부터 채널정보를 취득
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <param name="channels">채널정보</param>
        /// <returns>true - 성공, false - 실패</returns>
        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool success = false;
            List<ChInfoBlock> chInfoList = null;
            channels = new List<ChannelInfo>();

            if (_modbus != null)
            {
                success = _modbus.ReadChInfos(out chInfoList);

                // At most eight channels are built, fewer if the device returned fewer blocks;
                // list index i becomes channel number i + 1.
                for (int i = 0; i < Const.NUM_VZChannel && i < chInfoList.Count; i++)
                {
                    ChannelInfo channel = new ChannelInfo();

                    channel.no = i + 1;
                    // The tag and the comment both default to the channel number, e.g. CH03 for
                    // the third channel.
                    channel.tagNo = string.Format("CH{0:D2}", i + 1);
                    channel.tagComment = string.Format("CH{0:D2}", i + 1);
                    // SDP is the decimal position that GetDeciPos later reads back when scaling
                    // data.
                    channel.decimalPoint = chInfoList[i].SDP;
                    channel.unit = GetUnit(chInfoList[i].IN);
                    channel.type = 260; 
                    // The scale limits come from CalcChScale, which uses either the RL/RH or the
                    // SL/SH pair depending on IN.
                    CalcChScale(chInfoList[i], out channel.min, out channel.max);
                    
                    // Range는 Scale Min/Max 2개 값을 동일하게 설정
                    channel.rangeMin = channel.origMin = channel.min;
                    channel.rangeMax = channel.origMax = channel.max;

                    channels.Add(channel);
                }
            }

            if (!success)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to ReadChannelInfo in VZ20X.");
            }

            return success;
        }

        /// <summary>
        /// 기기로부터 계측데이터를 읽기
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <param name="dataTime">계측시간</param>
        /// <param name="dataDict">계측값</param>
        /// <param name="configChanged">설정변경 발생여부</param>
        /// <param name="sessionChanged">세션변경 발생여부(이력이 끊어지게 되는 등의 기기 재설정 또는 예기치 못한 이벤트 발생시)</param>
        /// <returns>true - 성공, false - 실패</returns>
        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            dataTime = DateTime.MinValue;
            dataDict = new Dictionary<int, List<double>>();
            // Keys 1 to 8 always exist, even when nothing is read.
            for (int i = 0; i < Const.NUM_VZChannel; i++)
            {
                dataDict.Add((i + 1), new List<double>());
            }
            configChanged = false;
            // The session flag is handed out once and then cleared.
            sessionChanged = _sessionChanged;
            _sessionChanged = false;
            bool success = true;
            
            // 데드 데이터가 있어도 메모리를 비우기 위해 계속 수행
            while(success)
            {
             	DateTime tmpTime = DateTime.MinValue;
	            Dictionary<int, List<double>> tmpDataDict = null;
	            bool dummyDataExist = false;
	            
	            DateTime oldTime = _nextDataTime;
	            
	            success = ReadDataOnce(comm, out tmpTime, out tmpDataDict, out dummyDataExist);
	            if(success)
	            {
	            	// Channel 1's list grows by one for each sample taken, so its count shows
	            	// whether the batch held new samples.
	            	if(tmpDataDict[1].Count > 0)	// 새 데이터가 있는 경우에만
		            {
		            	// 첫 데이터의 시간 설정
		            	if(dataTime == DateTime.MinValue)
		            	{
		            		dataTime = tmpTime;
		            	}
		            	
		            	// oldTime is device time, while tmpTime already includes _deviceTimeDiff,
		            	// so subtracting the diff leaves the device-side gap. With a 100 ms
		            	// interval, zero diff and a batch starting 300 ms after the expected time,
		            	// three padding values are added.
		            	if(oldTime != DateTime.MinValue && tmpTime > oldTime + _deviceTimeDiff)
		            	{
		            		// The cast truncates any part of an interval, so a 250 ms gap at 100
		            		// ms gives two padding values.
		            		AppendLackData(dataDict, (int)((tmpTime - oldTime - _deviceTimeDiff).TotalMilliseconds / _interval.TotalMilliseconds));
		            	}
		            	
		            	
		                // Add data to container
		                for(int i = 0; i < Const.NUM_VZChannel; i++)
		                {
		                    dataDict[i + 1].AddRange(tmpDataDict[i + 1]);
		                }
		            }
	            	else if(!dummyDataExist)  
	            	{
	            		// The loop ends once a batch has neither new nor dummy samples; dummy
	            		// batches keep it going so that the device buffer is emptied. A data-loss
	            		// recovery or a unit-status error also lands here, because neither returns
	            		// samples.
	            		break;
	            	}
	            }
            }
            


            // On a failed read this returns false, but dataDict still holds the samples gathered
            // before the failure.
            return success;
        }

        /// <summary>
        /// 기기로부터 계측데이터를 1회 읽는다.
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <param name="dataTime">계측시간</param>
        /// <param name="dataDict">계측값</param>
        /// <param name="dummyDataExist">측정 시작 이전의 데이터 존재 여부</param>
        /// <returns>true - 성공, false - 실패</returns>
        public bool ReadDataOnce(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool dummyDataExist)
        {
            bool success = false;
            dummyDataExist = false;
            dataTime = DateTime.MinValue;
            dataDict = new Dictionary<int, List<double>>();
            for (int i = 0; i < Const.NUM_VZChannel; i++)
            {
                dataDict.Add((i + 1), new List<double>());
            }

            if (_modbus != null)
            {
                DataBlock[] dataBlocks = null;
                ushort unitStatus = Const.UNITSTS_None;
                bool dataLossFlag = false;
                // success reflects only the exchange itself, not whether any samples came back.
                success = _modbus.SendGetData(GetDataType.NewData, out dataBlocks, out unitStatus, out dataLossFlag);
                
                if (success)
                {
                	// On data loss, measurement is restarted and no samples are returned, although
                	// success stays true.
                	if(dataLossFlag)
                	{
                		// Recovery
						Recovery();
						LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData data lossData happened. Recovery measurement.");
                	}
                	else if(dataBlocks != null && dataBlocks.Length > 0)
                	{
		                // A non-zero unit status discards the whole batch after logging it.
		                if (unitStatus == Const.UNITSTS_None)
		                {
		                    byte[] dateByteArray = dataBlocks[0].date;
		                    byte[] timeByteArray = dataBlocks[0].time;
		                    string dateString = Encoding.ASCII.GetString(dateByteArray);
		                    string timeString = Encoding.ASCII.GetString(timeByteArray);
		                    // Only the first block's date and time are used. They are ASCII text,
		                    // joined with a space and parsed by DateTime.Parse, which throws on an
		                    // unparsable string.
		                    DateTime startTime = DateTime.Parse(dateString + " " + timeString);
		
		                    // A batch that starts before _dataStartTime is dropped whole and
		                    // flagged as dummy data.
		                    if (startTime >= _dataStartTime)
		                    {
		                    	// DataLoss progress
		                    	if(_nextDataTime != DateTime.MinValue && startTime > _nextDataTime)
		                    	{
		                    		LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ReadData data lack happened. Diff time:{0} msec", (startTime - _nextDataTime).TotalMilliseconds));
		                    	}
		                    	
		                        int dataNum = 0;
		                        for (int i = 0; i < dataBlocks.Length; i++)
		                        {
		                            // Block i is stamped start + i intervals, e.g. block 3 at
		                            // 10:00:00.000 plus 3 × 100 ms = 10:00:00.300.
		                            DateTime dataTimeTmp = startTime.AddMilliseconds(_interval.TotalMilliseconds * i);
		                            // Blocks stamped before _nextDataTime were delivered by an
		                            // earlier read and are skipped. With start 10:00:00.000, a 100
		                            // ms interval, _nextDataTime 10:00:00.200 and five blocks,
		                            // blocks 0 and 1 are skipped and blocks 2 to 4 are kept.
		                            if(dataTimeTmp >= _nextDataTime)
		                            {
		                            	if(dataTime == DateTime.MinValue)
		                            	{
		                            		// The returned time is the first kept block's device
		                            		// time shifted to host time.
		                            		dataTime = dataTimeTmp + _deviceTimeDiff;
		                            	}
			                            DataBlock dataBlock = dataBlocks[i];
			                            // data01 to data08 go to channels 1 to 8, each scaled by
			                            // that channel's decimal position from _channels.
			                            dataDict[Const.NUM_VZChannel].Add(ModbusProtocol.ConvertData(dataBlock.data08, dataBlock.status08, GetDeciPos(Const.NUM_VZChannel)));
			                            dataDict[Const.NUM_VZChannel - 1].Add(ModbusProtocol.ConvertData(dataBlock.data07, dataBlock.status07, GetDeciPos(Const.NUM_VZChannel - 1)));
			                            dataDict[Const.NUM_VZChannel - 2].Add(ModbusProtocol.ConvertData(dataBlock.data06, dataBlock.status06, GetDeciPos(Const.NUM_VZChannel - 2)));
			                            dataDict[Const.NUM_VZChannel - 3].Add(ModbusProtocol.ConvertData(dataBlock.data05, dataBlock.status05, GetDeciPos(Const.NUM_VZChannel - 3)));
			                            dataDict[Const.NUM_VZChannel - 4].Add(ModbusProtocol.ConvertData(dataBlock.data04, dataBlock.status04, GetDeciPos(Const.NUM_VZChannel - 4)));
			                            dataDict[Const.NUM_VZChannel - 5].Add(ModbusProtocol.ConvertData(dataBlock.data03, dataBlock.status03, GetDeciPos(Const.NUM_VZChannel - 5)));
			                            dataDict[Const.NUM_VZChannel - 6].Add(ModbusProtocol.ConvertData(dataBlock.data02, dataBlock.status02, GetDeciPos(Const.NUM_VZChannel - 6)));
			                            dataDict[Const.NUM_VZChannel - 7].Add(ModbusProtocol.ConvertData(dataBlock.data01, dataBlock.status01, GetDeciPos(Const.NUM_VZChannel - 7)));
			                            dataNum++;
		                            }
		                        }

		                        // Moves past the last block of the batch. When every block was
		                        // trimmed the expected time stays as it was.
		                        if (dataNum > 0)
		                        {
		                            // Continuing the example, _nextDataTime becomes 10:00:00.500,
		                            // one interval after the last block.
		                            _nextDataTime = startTime.AddMilliseconds(_interval.TotalMilliseconds * dataBlocks.Length);
		                        }
		                    }
		                    else
		                    {
		                        // This makes ReadData read again rather than stop.
		                        dummyDataExist = true;
		                    }


		                }
		                else
		                {
		                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ReadData unit status error: {0}", unitStatus));
		                }
                	}
                }
            }

            return success;
        }

        /// <summary>
        /// 채널정보를 갱신한다.
        /// </summary>
        /// <param name="channels">갱신할 채널정보</param>
        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            // Replaces the list that GetDeciPos reads decimal positions from.
            _channels = channels;
        }

        /// <summary>
        /// 기기로 결과값을 전송한다.
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <param name="dataDict">결과값</param>
        /// <returns>항상 0</returns>
        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Nothing is sent; the result is always 0.
            return 0;
        }

        /// <summary>
        /// 드라이버 설정값을 설정한다.
        /// </summary>
        /// <param name="comm">접속 객체</param>
        /// <param name="param">드라이버 설정값</param>
        /// <param name="interval">접속주기</param>
        /// <param name="channels">채널 정보</param>
        /// <returns></returns>
        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // Connect later reads ExtData from this; the interval argument is not stored.
            _commParam = param;
            _channels = channels;

            return true;
        }

        /// <summary>
        /// 채널 정보의 변화상태(ADD, UPDATE, DELETE)를 점검한다.
        /// </summary>
        /// <param name="offlineChannels">점검 대상 채널 정보</param>
        /// <param name="channelValids">판단 결과를 나타내는 결과 배열</param>
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // 모든 채널에 대해 유효 처리
            for (int i = 0; i < channelValids.Count; i++)
            {
                // Every entry is set true, whatever offlineChannels holds.
                channelValids[i] = true;
            }
        }

        /// <summary>
        /// 드라이버 정보를 반환한다.
        /// </summary>
        /// <param name="devTypes">기기 타입</param>
        /// <param name="portNos">포트 번호</param>
        /// <param name="configUrl">설정 URL 형식</param>
        /// <param name="id">드라이버 ID</param>
        /// <returns>true - 성공</returns>
        public bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[] { "YOKOGAWA-VZ20X" };
            portNos = new ushort[] { 34596 };
            // The URL is a format string with one placeholder.
            configUrl = "http://{0}";
            id = 40051;

            return true;
        }
        #endregion


        #region Private Method

        int GetDeciPos(int chNo)
        {
            int value = 0;
            // chNo is 1-based; a null or too-short list gives decimal position 0, which leaves
            // values unscaled.
            if (_channels != null && _channels.Count >= chNo)
            {
                value = _channels[chNo - 1].decimalPoint;
            }

            return value;
        }

        static string GetUnit(int IN)
        {
            string unitString = "";

            // IN below 1 gives no unit, 1 to 3 gives mV, 4 to 10 gives V, and 11 and above gives
            // ℃; e.g. IN 5 gives V.
            if(IN < 1)
            {
                unitString = ""; // No definition unit
            }
            else if(IN < 4)
            {
                unitString = "mV";
            }
            else if(IN < 11)
            {
                unitString = "V";
            }
            else
            {
                unitString = "℃";
            }

            return unitString;
        }

        static void CalcChScale(ChInfoBlock block, out double min, out double max)
        {
            if(block.IN == 0 || block.IN >= 13) // 예약값 또는 채널오프
            {
                // Status 0 is passed, so ConvertData always scales by SDP: SL of -1000 with SDP 1
                // gives -100.0.
                min = ModbusProtocol.ConvertData(block.RL, 0, block.SDP);
                max = ModbusProtocol.ConvertData(block.RH, 0, block.SDP);
            }
            else
            {
                min = ModbusProtocol.ConvertData(block.SL, 0, block.SDP);
                max = ModbusProtocol.ConvertData(block.SH, 0, block.SDP);
            }
        }
        
        
        void Recovery()
        {
        	if(_modbus != null)
        	{
        		// The results of both actions are ignored; resetting _nextDataTime lets the next
        		// batch be taken in full.
        		_modbus.SendAction(ActionType.StopMeas);
        		_modbus.SendAction(ActionType.StartMeas);
				_nextDataTime = DateTime.MinValue;
        	}
        }
        
        void AppendLackData(Dictionary<int, List<double>> dataDict, int dataNum)
        {
        	for(int i = 0; i < Const.NUM_VZChannel; i++)
        	{
        		List<double> values = dataDict[i + 1];
        		// Each channel is padded with its own last value, or NaN when it has none yet; a
        		// dataNum of zero or less adds nothing but is still logged.
        		double lastValue = values.Count > 0 ? values[values.Count - 1] : Double.NaN;
        		for(int j = 0; j < dataNum; j++)
        		{
        			values.Add(lastValue);
        		}
        	}
        	
        	LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("VZ20X.AppendLackData(), dataNum: {0}", dataNum));
        }
        #endregion
    }
}
