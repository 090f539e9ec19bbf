using System;
using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Base of the test-setting kinds: a wrapper of a TestSetting (Setting) whose own data is kept
    /// in Setting.ExtSetting. A wrapper of an existing TestSetting reads that data back at once.
    /// </summary>
    public abstract class TestSettingBase : ITestExtendable
    {
        public TestSetting Setting { get; set; }

        protected TestSettingBase()
        {
            Setting = new TestSetting();
        }

        protected TestSettingBase(TestSetting setting)
        {
            Setting = setting;
            RestoreExtData();
        }

        /// <summary>A new setting from the catalogue's "初始数据" of a test; ext is not read here.</summary>
        protected TestSettingBase(JToken initData, byte[] ext) : this()
        {
        }

        /// <summary>Stores the kind's data into ExtSetting first, so the setting handed out is never stale.</summary>
        public virtual TestSetting GetCompleteSetting()
        {
            StoreExtData();
            return Setting;
        }

        public abstract void StoreExtData();

        public abstract void RestoreExtData();

        /// <summary>Back to a not-yet-run test: status Created, no start or end time, no confirmor.</summary>
        public virtual void ResetStatusInfo()
        {
            Setting.Status = TestRunStatus.Created;
            Setting.Confirmor = "";
            Setting.CreateTime = DateTime.Now;
            Setting.UpdateTime = DateTime.Now;
            Setting.StartTime = DateTime.MinValue;
            Setting.EndTime = DateTime.MinValue;
            Setting.Ext02 = "";
            Setting.Ext03 = "";
        }

        /// <summary>
        /// The report fields every finished test gives; false while the test has not finished. A
        /// project is not run: its fields are given whatever its status.
        /// </summary>
        public virtual bool MakeReportData(string dataFolder, JToken obj, SystemData sysData)
        {
            if (Setting.Type != (long)NodeType.Project && !TestRunnerStatusHelper.IsTestFinished(Setting.Status))
            {
                return false;
            }
            obj["测试者"] = DataConvertor.FormatStringForReport(Setting.Tester);
            obj["确认者"] = DataConvertor.FormatStringForReport(Setting.Confirmor);
            obj["拥有者"] = DataConvertor.GetName(sysData.userList, (int)Setting.OwnerID);
            obj["开始时间"] = Setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            obj["结束时间"] = Setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            TimeSpan span = Setting.EndTime - Setting.StartTime;
            obj["总时间"] = string.Format("{0}Day {1:00}h:{2:00}m", span.Days, span.Hours, span.Minutes);
            obj["创建时间"] = Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            obj["备注"] = DataConvertor.FormatStringForReport(Setting.Comment);
            obj["采集周期"] = DataConvertor.GetName(sysData.intervalList, (int)(Setting.Interval * 1000));
            return true;
        }
    }
}
