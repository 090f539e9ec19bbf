/*
 * Holds system-wide defaults (channel identification, base temperature, trend sampling interval,
 * time mode and data folder) and one shared instance of them, created on the first read of
 * Setting. GetSystemLanguage reads the application's Language setting on every call and falls back
 * to the installed UI culture. GetSystemLCID maps that language to a locale ID.
 */
using System;
using System.Configuration;
using System.Globalization;

namespace MelviRix.Test.Base
{
    public class SystemSetting
    {
        /// <summary>
        /// 系统ID
        /// </summary>
        public long ID { get; set; }

        /// <summary>
        /// 通道标识方式
        /// </summary>
        public ChannelIdentifiers ChIdentifier { get; set; }

        /// <summary>
        /// 基准温度
        /// </summary>
        public double DefaultBaseTemperature { get; set; }

        /// <summary>
        /// 趋势图表采样间隔
        /// </summary>
        public double DefaultInterval { get; set; }

        /// <summary>
        /// 时间模式
        /// </summary>
        public TrendTimeMode TimeMode { get; set; }

        /// <summary>
        /// 默认数据存储区目录
        /// </summary>
        public string DataFolder { get; set; }

        /// <summary>
        /// DataFolder is not set here and stays null until assigned.
        /// </summary>
        public SystemSetting()
        {
            ID = -1;
            ChIdentifier = ChannelIdentifiers.Channel;
            DefaultBaseTemperature = 25;
            DefaultInterval = 30;
            TimeMode = TrendTimeMode.Absolute;
        }

        /// <summary>
        /// Copies all six properties into a new instance, so changes to the copy do not reach
        /// Setting or the source.
        /// </summary>
        public SystemSetting Clone()
        {
            SystemSetting dataClone = new SystemSetting();
            dataClone.ID = ID;
            dataClone.ChIdentifier = this.ChIdentifier;
            dataClone.DefaultBaseTemperature = this.DefaultBaseTemperature;
            dataClone.DefaultInterval = this.DefaultInterval;
            dataClone.TimeMode = this.TimeMode;
            dataClone.DataFolder = this.DataFolder;
            return dataClone;
        }

        #region 单例模式 
        public static SystemSetting Setting
        {
            get
            {
                // The public constructor and Clone can still create other instances besides this
                // shared one.
                if (setting == null)
                {
                    setting = new SystemSetting();
                }
                return setting;
            }
        }

        private static SystemSetting setting;

        public SystemLanguage GetSystemLanguage()
        {
            int systemLanSetting = 0;

            #region 语言
            int sysLan;
            string lanStr = ConfigurationManager.AppSettings["Language"];
            // Only 0 and 1 are kept from the configuration; any other number, or a missing or
            // non-numeric value, falls back to the culture check. For example, "5" gives 0 on a
            // zh-CN system and 1 on any other culture.
            if (!String.IsNullOrEmpty(lanStr) && int.TryParse(lanStr, out sysLan))
            {
                systemLanSetting = sysLan;
                if (systemLanSetting < 0 || systemLanSetting > 1)
                {
                    if (CultureInfo.InstalledUICulture.Name == "zh-CN")
                    {
                        systemLanSetting = 0;
                    }
                    else
                    {
                        systemLanSetting = 1;
                    }
                }
            }
            else
            {
                if (CultureInfo.InstalledUICulture.Name == "zh-CN")
                {
                    systemLanSetting = 0;
                }
                else
                {
                    systemLanSetting = 1;
                }
            }

            #endregion
            return (SystemLanguage)systemLanSetting;
        }

        public int GetSystemLCID()
        {
            int localID = 2052;

            // Reads the language through the shared Setting rather than this instance; the result
            // is the same, since it depends only on configuration and culture. English gives 1033,
            // anything else 2052.
            if (Setting.GetSystemLanguage() == SystemLanguage.English)
            {
                localID = 1033;
            }
            return localID;
        }
        #endregion
    }
}
