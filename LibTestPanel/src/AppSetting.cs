/*
 * Holds the panel's user preferences (login host and user, alarm sound, data-load display, trend
 * time mode, label mode, selected tree node) and stores them as named parameters through
 * SettingFileWriter and SettingFileReader. Save turns booleans into 1/0 and the trend mode into
 * 0/1, and writes the label mode and node id as strings. Load reads the same keys back and
 * overwrites a property only when its key is present and its value parses. Values from the
 * constructor, or from an earlier load, therefore stay in place for missing or bad entries.
 */
using System;
using System.IO;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.SettingFileAcess;
using MelviRix.Test.Base;
namespace MelviRix.Test.Panel
{
    public class AppSetting
    {
        public string LoginHost { get; set; }
        public string LoginUser { get; set; }
        public bool AlarmSound { get; set; }
        public bool HideDataLoadProcess { get; set; }
        /// <summary>
        /// 趋势图绘制时间模式
        /// </summary>
        public TrendTimeMode TrendGraphTimeMode { get; set; }
        /// <summary>
        /// 曲线及图例标签显示模式
        /// </summary>
        public LabelMode ChLableMode { get; set; }
        /// <summary>
        /// 试验树当前选定的节点ID
        /// </summary>
        public long SelectedNodeId { get; set; }

        /// <summary>
        /// These defaults are what remain after Load when the file is missing or lacks a key.
        /// </summary>
        public AppSetting()
        {
            LoginHost = "localhost";
            LoginUser = "admin";
            AlarmSound = false;
            HideDataLoadProcess = true;
            TrendGraphTimeMode = TrendTimeMode.Absolute;
            ChLableMode = LabelMode.TagComment;
            SelectedNodeId = 0;
        }

        public bool Save(string path,Encoding encode)
        {
            SettingFileWriter writer = new SettingFileWriter();
            writer.SetParam("Host", LoginHost);
            writer.SetParam("User", LoginUser);
            writer.SetParam("AlarmSound", AlarmSound ? 1 : 0);
            writer.SetParam("HideDataBlock", HideDataLoadProcess ? 1 : 0);
            // Absolute is written as 0 and any other mode as 1; Load turns 0 back into Absolute
            // and any other number into Relative.
            writer.SetParam("TrendTimeMode", TrendGraphTimeMode == TrendTimeMode.Absolute ? 0 : 1);
            writer.SetParam("LabelMode", ChLableMode.ToString());
            // The label mode is stored by enum name, so Load can parse it back with Enum.TryParse.
            writer.SetParam("SelectedNodeId", SelectedNodeId.ToString());

            return writer.Save(path, encode);
        }

        /// <summary>
        /// Returns true whenever the file exists and the reader loads it, even if some keys were
        /// absent or failed to parse.
        /// </summary>
        public bool Load(string path, Encoding encode)
        {
            bool ret = false;
            string strHost= "localhost";
            string strUser = "admin";

            int intAlarmSound = 0;
            int intHideBlock = 0;
            int intTrendTimeMode = 0;
            string strLabelMode = "TagComment";
            string strSelectedNodeId = "";

             SettingFileReader reader = new SettingFileReader();
            if (File.Exists(path) && reader.Load(path, encode))
            {
                if (reader.GetParam("Host", ref strHost))
                {
                    LoginHost = strHost;
                }
                if (reader.GetParam("User", ref strUser))
                {
                    LoginUser = strUser;
                }

                if (reader.GetParam("AlarmSound", ref intAlarmSound))
                {
                    // Any positive stored number counts as on, e.g. 2 gives true and 0 or -1 gives
                    // false.
                    AlarmSound = intAlarmSound > 0;
                }

                if (reader.GetParam("HideDataBlock", ref intHideBlock))
                {
                    HideDataLoadProcess = intHideBlock > 0;
                }

                if (reader.GetParam("TrendTimeMode", ref intTrendTimeMode))
                {
                    TrendGraphTimeMode = intTrendTimeMode==0?TrendTimeMode.Absolute:TrendTimeMode.Relative;
                }

                if (reader.GetParam("LabelMode", ref strLabelMode))
                {
                    LabelMode temp = LabelMode.TagComment;
                    // An unknown name such as "Foo" leaves ChLableMode unchanged.
                    if (Enum.TryParse<LabelMode>(strLabelMode, out temp))
                    {
                        ChLableMode = temp;
                    }
                }

                if (reader.GetParam("SelectedNodeId", ref strSelectedNodeId))
                {
                    long temp = -1;
                    // A non-numeric or empty stored value leaves SelectedNodeId at its current
                    // value.
                    if (long.TryParse(strSelectedNodeId, out temp))
                    {
                        SelectedNodeId = temp;
                    }
                }
                ret = true;
            }
            return ret;
        }
    }
}
