/*
 * Turns one TestChannelSetting into display strings for a grid row of a test group. The global
 * channel identifier mode picks the source. In Channel mode, values come from the setting's device
 * channel and the device name is looked up in the server model's device list. In Terminal mode,
 * they come from the terminal's channel and the bench name is looked up in the bench list. Numbers
 * use the channel's decimal places, and the four alarm slots become type labels and value texts.
 * Only TagNo and Name raise change notifications, so only edits to those two refresh bound views.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public class ChannelSettingViewItem : INotifyPropertyChanged
    {
        #region Property

        private string _tagNo;
        public string TagNo
        {
            get { return _tagNo; }
            set
            {
                _tagNo = value;
                OnPropertyChanged("TagNo");
            }
        }

        public string DeviceName { get; set; }

        public string ChannelNo { get; set; }

        public string BenchName { get; set; }

        public string TerminalNo { get; set; }

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Unit { get; set; }

        public int DecimalPoint { get; set; }

        public string Min { get; set; }

        public string Max { get; set; }

        public string AlarmType01 { get; set; }

        public string AlarmType02 { get; set; }

        public string AlarmType03 { get; set; }

        public string AlarmType04 { get; set; }

        public string AlarmValue01 { get; set; }

        public string AlarmValue02 { get; set; }

        public string AlarmValue03 { get; set; }

        public string AlarmValue04 { get; set; }

        /// <summary>
        /// Kept so panels can pass the original setting back in their added and removed callbacks
        /// and match rows by terminal or channel ID.
        /// </summary>
        public TestChannelSetting testChannelSetting;

        #endregion

        #region Constructor

        public ChannelSettingViewItem(TestChannelSetting testChannelSetting, IServerDataModel serverDataModel)
        {
            this.testChannelSetting = testChannelSetting;

            // Read once at construction; fields that belong to the other mode stay null, e.g. in
            // Channel mode BenchName and TerminalNo stay null.
            ChannelIdentifiers channelIdentifier = SystemSetting.Setting.ChIdentifier;
            switch (channelIdentifier)
            {
                case ChannelIdentifiers.Channel:

                    if (serverDataModel.DeviceList != null)
                    {
                        // Picks the first device that owns a channel with the setting's DevID; if
                        // none matches or DeviceList is null, DeviceName stays null.
                        var device = (from ds in serverDataModel.DeviceList
                                      from dcs in ds.Channels
                                      where dcs.DevID == testChannelSetting.DevID
                                      select ds).FirstOrDefault();
                        if (device != null)
                        {
                            this.DeviceName = device.Name;
                        }
                    }

                    this.ChannelNo = ChannelLabelMaker.MakeDevChannelLabel((uint)testChannelSetting.Channel.Channel.no);
                    this.TagNo = testChannelSetting.Channel.Channel.tagNo;
                    this.Name = testChannelSetting.Name;
                    this.Unit = testChannelSetting.Channel.Channel.unit;

                    // DecimalPoint is set first because Min, Max and the alarm values below are
                    // formatted with it; with 2 decimals a min of 0.5 reads 0.50.
                    this.DecimalPoint = testChannelSetting.Channel.Channel.decimalPoint;
                    this.Min = TypeConvertHelper.ToString(testChannelSetting.Channel.Channel.min, this.DecimalPoint);
                    this.Max = TypeConvertHelper.ToString(testChannelSetting.Channel.Channel.max, this.DecimalPoint);

                    // Indexes 0 to 3 are read directly, so the alarm type and value arrays must
                    // hold at least four entries or construction throws.
                    this.AlarmType01 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Channel.Channel.alarmTypes[0]);
                    this.AlarmType02 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Channel.Channel.alarmTypes[1]);
                    this.AlarmType03 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Channel.Channel.alarmTypes[2]);
                    this.AlarmType04 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Channel.Channel.alarmTypes[3]);

                    this.AlarmValue01 = TypeConvertHelper.ToString(testChannelSetting.Channel.Channel.alarmValues[0], this.DecimalPoint);
                    this.AlarmValue02 = TypeConvertHelper.ToString(testChannelSetting.Channel.Channel.alarmValues[1], this.DecimalPoint);
                    this.AlarmValue03 = TypeConvertHelper.ToString(testChannelSetting.Channel.Channel.alarmValues[2], this.DecimalPoint);
                    this.AlarmValue04 = TypeConvertHelper.ToString(testChannelSetting.Channel.Channel.alarmValues[3], this.DecimalPoint);

                    break;

                case ChannelIdentifiers.Terminal:

                    if (serverDataModel.BencheList != null)
                    {
                        // Picks the first bench that has a terminal whose BenchID equals the
                        // setting's BenchID; BenchName stays null when nothing matches or
                        // BencheList is null.
                        var bench = (from bench1 in serverDataModel.BencheList
                                     from bt in bench1.Terminals
                                     where bt.BenchID == testChannelSetting.BenchID
                                     select bench1).FirstOrDefault();

                        if (bench != null)
                        {
                            this.BenchName = bench.Name;
                        }
                    }

                    // Same conversions as in Channel mode, but every value is read through the
                    // terminal's channel, and TerminalNo comes from the terminal itself.
                    this.ChannelNo = ChannelLabelMaker.MakeDevChannelLabel((uint)testChannelSetting.Terminal.Channel.Channel.no);
                    this.TerminalNo = testChannelSetting.Terminal.TerminalNo;
                    this.TagNo = testChannelSetting.Terminal.Channel.Channel.tagNo;
                    this.Name = testChannelSetting.Name;
                    this.Unit = testChannelSetting.Terminal.Channel.Channel.unit;

                    this.DecimalPoint = testChannelSetting.Terminal.Channel.Channel.decimalPoint;
                    this.Min = TypeConvertHelper.ToString(testChannelSetting.Terminal.Channel.Channel.min, this.DecimalPoint);
                    this.Max = TypeConvertHelper.ToString(testChannelSetting.Terminal.Channel.Channel.max, this.DecimalPoint);

                    this.AlarmType01 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Terminal.Channel.Channel.alarmTypes[0]);
                    this.AlarmType02 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Terminal.Channel.Channel.alarmTypes[1]);
                    this.AlarmType03 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Terminal.Channel.Channel.alarmTypes[2]);
                    this.AlarmType04 = AlarmHelper.GetAlarmTypeLable((AlarmType)testChannelSetting.Terminal.Channel.Channel.alarmTypes[3]);

                    this.AlarmValue01 = TypeConvertHelper.ToString(testChannelSetting.Terminal.Channel.Channel.alarmValues[0], this.DecimalPoint);
                    this.AlarmValue02 = TypeConvertHelper.ToString(testChannelSetting.Terminal.Channel.Channel.alarmValues[1], this.DecimalPoint);
                    this.AlarmValue03 = TypeConvertHelper.ToString(testChannelSetting.Terminal.Channel.Channel.alarmValues[2], this.DecimalPoint);
                    this.AlarmValue04 = TypeConvertHelper.ToString(testChannelSetting.Terminal.Channel.Channel.alarmValues[3], this.DecimalPoint);

                    break;
                // Any other mode leaves every display property unset; only testChannelSetting is
                // stored.
                default:
                    break;
            }
        }

        #endregion

        #region Public  Functions

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name when a handler is attached; the TagNo and Name
        /// setters call it.
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
