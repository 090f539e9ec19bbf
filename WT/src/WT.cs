/*
 * Acts as the device driver for WT power meters. SetConfig loads an .ini definition named by the
 * connection's extra data and settles the connection type. Connect then builds a transport and a
 * model-specific handler from that definition, and the read and write calls delegate to the
 * handler. ReadChannelInfo turns each defined item into a numbered channel and appends two command
 * channels, Send_Command and ReadBack_Result. The channel list and outputChNo are shared state,
 * and WriteData forwards only the value addressed to the Send_Command channel. SetConfig must run
 * before Connect, because Connect does nothing without a loaded setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class WT : IDeviceComm
    {
        /// <summary>
        /// Decimal places reported for every measurement channel; the two command channels use 0
        /// instead.
        /// </summary>
        public const int valueDeciPos = 4;

        private CommParam _commParam;
        private WTSetting _setting;
        /// <summary>
        /// Created by Connect and null until then; while it is null, Disconnect, ReadBasicInfo,
        /// ReadData and WriteData return their failure or default values.
        /// </summary>
        protected WTHandler _handler;
        private List<ChannelInfo> _channels = new List<ChannelInfo>();
        /// <summary>
        /// Number of the channel tagged Send_Command, or -1 when the channel list has none;
        /// WriteData sends nothing while this is not positive.
        /// </summary>
        private int outputChNo = -1;

        public WT()
        {
            DriverHelper.SetupDllPath();
        }

        #region IDeviceComm메서드
        public void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Every entry is marked valid, and the offline channel list is not consulted.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public bool Connect(IComm comm, bool reconnect)
        {
            bool result = false;

            if (_setting != null)
            {
                // For these transport types the passed comm is replaced by a newly set-up one; for
                // any other type the caller's comm goes to the handler unchanged.
                if (_commParam.CommType == CommType.Auto || _commParam.CommType == CommType.TM_CTL_USB || _commParam.CommType == CommType.TM_CTL_VXI11 || _commParam.CommType == CommType.HiSLIP)
                {
                    comm = new SyncTMComm();
                    ((SyncTMComm)comm).Setup(_commParam, 5000);
                }
                else if (_commParam.CommType == CommType.TM_CTL_SOCKET)
                {
                    comm = new SyncTMCommProxy();
                    ((SyncTMCommProxy)comm).Setup(_commParam, 5000);
                }
                _commParam.TMTrimTailSize = 1;

                // The define type picks the handler subclass, which supplies model-specific
                // command strings; an unrecognised type falls back to the base WTHandler.
                if (_setting.WTDefineType == "WT5000")
                {
                    _handler = new WT5000Handler(comm, _setting);
                }
                else if (_setting.WTDefineType == "WT300")
                {
                    _handler = new WT300Handler(comm, _setting);
                }
                else if (_setting.WTDefineType == "WT200")
                {
                    _handler = new WT200Handler(comm, _setting);
                }
                else
                {
                    _handler = new WTHandler(comm, _setting);
                }

                // outputChNo is refreshed only after the handler connects successfully.
                result = _handler.Connect();
                if (result)
                {
                    UpdateOutputChNo();
                }
            }

            if (result)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to connect:{0}", _commParam.MakeConnectionString()));
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to connect:{0}", _commParam.MakeConnectionString()));
            }

            return result;
        }

        public bool Disconnect(IComm comm)
        {
            return _handler != null && _handler.Disconnect();
        }

        public bool GetDriverInfo(out string[] devTypes, out UInt16[] portNos, out string configUrl, out int id)
        {
            // Definition files live in Drivers\WT beside the running executable.
            string path = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Drivers", "WT");
            var types = new List<string>();
            var ports = new List<UInt16>();
            try
            {
                var files = Directory.GetFiles(path, "*.ini");
                // Type and Ethernet port are added together for each file that loads, so the two
                // arrays stay index-aligned; files that fail to load are skipped.
                foreach (var file in files)
                {
                    var setting = WTSettingFile.LoadSettingFile(file);
                    if (setting != null)
                    {
                        types.Add(setting.WTType);
                        ports.Add(setting.Param.Ethernet.Port);
                    }
                }
            }
            catch
            {
            }
            // An exception, such as a missing folder, ends the scan early, and the method still
            // reports success with whatever was collected.
            devTypes = types.ToArray();
            portNos = ports.ToArray();
            configUrl = "";
            id = 40034;

            return true;
        }

        public bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            bool result = false;
            serialNo = "";
            interval = new TimeSpan(0, 0, 1);
            fifoMode = false;
            timeCalib = false;

            if (_handler != null)
            {
                _handler.ReadBasicInfo(out serialNo, out interval, out fifoMode);

                // The interval reported by the handler is overwritten by the setting's IntervalMS;
                // for example, 500 gives half a second.
                interval = new TimeSpan(0, 0, 0, 0, _setting.IntervalMS);
                result = true;
            }
            return result;
        }

        public bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            bool result = false;
            channels = new List<ChannelInfo>();
            if (_setting != null)
            {
                for (int i = 0; i < _setting.ItemList.Count; i++)
                {
                    WTFuncItem item = _setting.ItemList[i];
                    string channelName = "";
                    string func = item.Func;
                    // WT300 and WT200 channels show LAMBDA as PF.
                    if (_setting.WTDefineType == "WT300" || _setting.WTDefineType == "WT200")
                    {
                        if (func == "LAMBDA")
                        {
                            func = "PF";
                        }
                    }
                    // Example: Module "1", Func "URMS" and Order "3" give "E1:URMS_3". A
                    // non-numeric module is used as is, without the E prefix, and an empty Order
                    // drops the "_3" part.
                    if (item.Order.Length > 0)
                    {
                        int index = 0;
                        if (int.TryParse(item.Module, out index))
                        {
                            channelName = string.Format("E{0}:{1}_{2}", item.Module, func, item.Order);
                        }
                        else
                        {
                            channelName = string.Format("{0}:{1}_{2}", item.Module, func, item.Order);
                        }
                    }
                    else
                    {
                        int index = 0;
                        if (int.TryParse(item.Module, out index))
                        {
                            channelName = string.Format("E{0}:{1}", item.Module, func);
                        }
                        else
                        {
                            channelName = string.Format("{0}:{1}", item.Module, func);
                        }
                    }
                    
                    // Channel numbers start at 1 in item order, matching the 1-based keys that
                    // WT200Handler.ReadData fills in reply order.
                    ChannelInfo ch = new ChannelInfo()
                    {
                        no = i + 1,
                        tagNo = channelName,
                        tagComment = channelName,
                        decimalPoint = valueDeciPos,
                        min = item.Min,
                        max = item.Max,
                        unit = item.Unit,
                        type = 4,
                    };
                    channels.Add(ch);
                }
                // The two command channels always follow the items and are numbered Count+1 and
                // Count+2; with 5 items they are channels 6 and 7.
                ChannelInfo cmdInfo = new ChannelInfo()
                {
                    no = _setting.ItemList.Count + 1,
                    tagNo = "Send_Command",
                    tagComment = "Send_Command",
                    decimalPoint = 0,
                    min = 0,
                    max = 10000,
                    unit = "",
                    type = 4,
                };
                channels.Add(cmdInfo);

                ChannelInfo resultInfo = new ChannelInfo()
                {
                    no = _setting.ItemList.Count + 2,
                    tagNo = "ReadBack_Result",
                    tagComment = "ReadBack_Result",
                    decimalPoint = 0,
                    min = 0,
                    max = 10000,
                    unit = "",
                    type = 4,
                };
                channels.Add(resultInfo);

                channels.ForEach((c) =>
                {
                    Console.WriteLine("Ch: {0}", c.tagComment);
                });
                // This recalculates from _channels, not from the list built here. The new
                // Send_Command number takes effect once the list reaches _channels through
                // SetConfig, or through UpdateChannelInfo followed by Connect or another
                // ReadChannelInfo.
                UpdateOutputChNo();
                result = true;
            }
            return result;
        }

        public void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            // The list is replaced without recomputing outputChNo.
            _channels = channels;
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool result = false;

            // Session changes are never reported.
            sessionChanged = false;

            if (_handler != null)
            {
                result = _handler.ReadData(out dataTime, out dataDict, out configChanged);
            }
            else
            {
                // Without a handler the call fails with an empty dictionary and DateTime.MinValue.
                dataTime = DateTime.MinValue;
                dataDict = new Dictionary<int, List<double>>();
                configChanged = false;
            }

            return result;
        }

        public bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            _commParam = param;
            _channels = channels;
            // outputChNo is derived from the new channels before the definition is loaded, so it
            // is updated even when loading fails.
            UpdateOutputChNo();

            bool result = false;
            
            // The first comma-separated token of ExtData names the definition file; for example,
            // "abc,x" loads Drivers\WT\abc.ini.
            var tokens = _commParam.ExtData.Split(',');
            if (tokens.Length >= 1)
            {
                var path = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Drivers", "WT", tokens[0] + ".ini");
                if (File.Exists(path))
                {
                    _setting = WTSettingFile.LoadSettingFile(path);
                    result = _setting != null;
                    if (result)
                    {
                        if (_setting.ItemList.Count > 0)
                        {
                            // Auto and USB types are replaced by the type and USB ID stored in the
                            // definition file. This runs before the VXI11Auto check, so a file
                            // that stores VXI11Auto is resolved as well.
                            if (_commParam.CommType == CommType.Auto || _commParam.CommType == CommType.TM_CTL_USB)
                            {
                                _commParam.CommType = _setting.Param.CommType;
                                _commParam.Usb.ID = _setting.Param.Usb.ID;
                            }
                            if (_commParam.CommType == CommType.VXI11Auto)
                            {
                                // Port 0 selects VXI-11 with the Ethernet host as its address; any
                                // other port selects a socket connection.
                                if (_commParam.Ethernet.Port == 0)
                                {
                                    _commParam.CommType = CommType.TM_CTL_VXI11;
                                    _commParam.VXI11.Address = _commParam.Ethernet.Host;
                                }
                                else
                                {
                                    _commParam.CommType = CommType.TM_CTL_SOCKET;
                                }
                            }
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to load DefineFile:{0}, ExtData:{1}", path, _commParam.ExtData));
                        }
                        else
                        {
                            // A definition without items counts as a failed load, but _setting
                            // still holds the loaded file.
                            result = false;
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to load DefineFile:{0}, ExtData:{1}, because no channel item.", path, _commParam.ExtData));
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to load DefineFile:{0}, ExtData:{1}.", path, _commParam.ExtData));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to load DefineFile:{0}, ExtData:{1}, because file does not exist!", path, _commParam.ExtData));
                }
            }
            return result;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            int pplResult = 0;
            // Only the value for the Send_Command channel is sent and other keys are ignored; 0 is
            // returned when nothing is sent.
            if (_handler != null && outputChNo > 0 && dataDict.ContainsKey(outputChNo))
            {
                pplResult = _handler.WriteData(dataDict[outputChNo]);
            }

            return pplResult;
        }
        #endregion IDeviceComm메서드

        private void UpdateOutputChNo()
        {
            if (_channels != null)
            {
                // The first channel tagged Send_Command wins, and a null list leaves the previous
                // number in place.
                var c = _channels.Where(x => x.tagNo == "Send_Command").FirstOrDefault();
                if (c != null)
                {
                    outputChNo = c.no;
                }
                else
                {
                    outputChNo = -1;
                }
            }
        }
    }
}
