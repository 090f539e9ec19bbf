/*
 * Turns a TestSetting into read-only display strings for a summary view that binds to these
 * properties. The setting can be passed to the constructor or replaced later through SetSetting.
 * With no setting, the name and both times are empty and the category, product type and sample
 * number show "-".
 */
using System;

using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Description: 此类提供给试验仪表盘详细信息Explorer使用，并负责可编辑部分的修改。
    ///              同时类的属性使用WPF DataBinding的方式是为了在Explorer上修改了某
    ///              细属性值，此值能够马上在Explorer上显示出来。
    /// </summary>
    public class TestSummaryInfo
    {
        // 设定文件，包含仪表盘所有设定的项目
        private TestSetting setting = null;

        //---------------------- TestNode --------------------------
        public String TestName
        {
            get { return this.setting == null ? "" : this.setting.Name;}
        }

        public String TestCategory
        {
            // An empty category string also shows as "-", so the view never displays a blank field
            // here.
            get { return (this.setting == null || this.setting.Category.Length <= 0) ? "-" : this.setting.Category; }
        }

        public String TestProductType
        {
            get { return (this.setting == null || this.setting.ProductType.Length <= 0) ? "-" : this.setting.ProductType; }
        }

        public String TestSampleNo
        {
            get { return (this.setting == null || this.setting.SampleNo.Length <= 0) ? "-" : this.setting.SampleNo; }
        }

        public String TestStartTime
        {
            get 
            {
                String res = "";
                // DateTime.MinValue marks a time that was never set, which displays as an empty
                // string instead of a year-one timestamp. Set times use a 24-hour yyyy-MM-dd
                // HH:mm:ss form.
                if (this.setting != null && this.setting.StartTime != DateTime.MinValue)
                {
                    res = this.setting.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                return res;
            }
        }

        public String TestStopTime
        {
            get
            {
                String res = "";
                if (this.setting != null && this.setting.EndTime != DateTime.MinValue)
                {
                    res = this.setting.EndTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                return res;
            }
        }

        public TestSummaryInfo(TestSetting setting = null)
        {
            this.setting = setting;
        }

        /// <summary>
        /// The class raises no change notification of its own, so a bound view shows the new values
        /// only when it reads the properties again.
        /// </summary>
        public void SetSetting(TestSetting setting)
        {
            this.setting = setting;
        }

    }
}
