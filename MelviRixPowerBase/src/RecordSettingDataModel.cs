/*
 * Holds recording options as a bindable data-contract model: record interval, raw-data flag,
 * folder, file naming, file split time and record sample rate. Setters replace invalid numbers
 * with defaults or bounds and raise PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace MelviRix.Power.Base
{
    [DataContract]
    public class RecordSettingDataModel : INotifyPropertyChanged
    {
        #region 监视数据设置参数
        //监视间隔
        private int monitorInterval = 1000;
        /// <summary>
        /// This property has no DataMember attribute, so of the two intervals only RecordInterval
        /// is part of the contract.
        /// </summary>
        public int MonitorInterval
        {
            get
            {
                return monitorInterval;
            }
            set
            {
                monitorInterval = value;
                OnPropertyChanged("MonitorInterval");
            }
        }

        //记录间隔，不小于监视间隔
        private int recordInterval = 1000;
        [DataMember]
        public int RecordInterval
        {
            get
            {
                return recordInterval;
            }
            set
            {
                // The record interval can't go below the monitor interval: with MonitorInterval
                // 1000, setting 500 stores 1000. The check runs only here, so changing
                // MonitorInterval later leaves a stored RecordInterval as it is.
                if (value > monitorInterval)
                {
                    recordInterval = value;
                }
                else
                {
                    recordInterval = monitorInterval;
                }
                OnPropertyChanged("RecordInterval");
            }
        }

        //记录原始数据
        [DataMember]
        public bool IsRecordRawData { get; set; }

        //数据文件夹
        [DataMember]
        public string DataFolder { get; set; }

        //记录生产厂家
        [DataMember]
        public bool WithProducter { get; set; }

        //记录设备类别
        [DataMember]
        public bool WithDevType { get; set; }

        //记录设备名称
        [DataMember]
        public bool WithDevName { get; set; }

        //记录设备编号
        [DataMember]
        public bool WithDevNo { get; set; }

        //记录文件名称
        [DataMember]
        public string FileName { get; set; }

        //加时间标记
        [DataMember]
        public bool AppendTime { get; set; }

        /// <summary>
        /// 文件记录时间，分时段保存
        /// </summary>
        private int fileCutTime = 30;
        /// <summary>
        /// 获取设置或设置文件记录时间，分时段保存
        /// </summary>
        [DataMember]
        public int FileCutTime
        {
            get
            {
                return fileCutTime;
            }
            set
            {
                // Zero or negative values fall back to 30, although the constructor sets 1.
                if (value <= 0)
                {
                    fileCutTime = 30;
                }
                else
                {
                    fileCutTime = value;
                }
                OnPropertyChanged("FileCutTime");
            }
        }

        //记录采样率
        private int recordSampleRate = 100;
        [DataMember]
        public int RecordSampleRate
        {
            get { return recordSampleRate; }
            set
            {
                // Zero or negative rates fall back to 100.
                if (value <= 0)
                {
                    recordSampleRate = 100;
                }
                else
                {
                    recordSampleRate = value;
                }

                OnPropertyChanged("RecordSampleRate");
            }
        }

        public RecordSettingDataModel()
        {
            // monitorInterval is 1000 at this point, so any value up to 1000 stores 1000.
            RecordInterval = 1000;
            IsRecordRawData = false;
            DataFolder = @"C:\iPQAnalyzer_Data";
            FileName = "DataFile";
            AppendTime = false;
            FileCutTime = 1;
            RecordSampleRate = 100;
        }

        #endregion


        #region 属性更改事件
        /// <summary>
        /// 属性发生改变时触发该事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
