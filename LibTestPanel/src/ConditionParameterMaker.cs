/*
 * Builds readable text for a ConditionSetting stop condition. One builder looks its text up in the
 * panel's resource table, one uses fixed English text, and a third combines name, criterion,
 * parameter and description. Both condition builders work the same way: they pick a base sentence
 * by condition type, append a qualifier for each flag that is set, and always end with the trend
 * word.
 */
using System;
using System.Text;
using System.Windows;
using System.ComponentModel;
using System.Resources;
using System.Reflection;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Panel
{
    public class ConditionParameterMaker
    {
        public static string MakeConditionParameter(ConditionSetting stopCondition)
        {
            // If Type is neither of the two checked values, the base sentence stays empty and only
            // the qualifiers and the trend suffix are produced.
            string res = "";
            ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            if (stopCondition.Type == ConditionType.TimeAndMetricChangeLimit)
            {
                // The interval is divided by 60 to show minutes, so an interval of 300 is shown as
                // 5.
                res = String.Format(rm.GetString("IDS_TempUpWithTime"), stopCondition.RunTime.Days, stopCondition.RunTime.Hours, stopCondition.RunTime.Minutes, stopCondition.SampleDataNum, stopCondition.SampleDataInterval/60);
            }
            if (stopCondition.Type == ConditionType.MetricChangeLimit)
            {
                res = String.Format(rm.GetString("IDS_TempUpWithoutTime"), stopCondition.SampleDataNum, stopCondition.SampleDataInterval/60, stopCondition.SampleTimePercent);
            }
            // The flags are independent and are appended in a fixed order, so several qualifiers
            // can appear together.
            if (stopCondition.WithoutTempUp)
            {
                res += rm.GetString("IDS_WithoutTempUp");
            }
            if (stopCondition.WithoutObviousChange)
            {
                res += rm.GetString("IDS_WithoutObviousChange");
            }
            if (stopCondition.HasValueDiff)
            {
                res += String.Format(rm.GetString("IDS_ValueLimit"), stopCondition.ValueLimit);
            }
            res += rm.GetString("IDS_Trend");
            return res;
        }

        /// <summary>
        /// Mirrors MakeConditionParameter with hard-coded English text instead of resource lookups,
        /// so the two have to be changed together to keep their output in step.
        /// </summary>
        public static string MakeConditionParameterEng(ConditionSetting stopCondition)
        {
            string res = "";
            if (stopCondition.Type == ConditionType.TimeAndMetricChangeLimit)
            {
                res = String.Format("Run {0}days {1}hours {2}minutes, data number: {3}, data interval: {4}minutes to meet the ", stopCondition.RunTime.Days, stopCondition.RunTime.Hours, stopCondition.RunTime.Minutes, stopCondition.SampleDataNum, stopCondition.SampleDataInterval / 60);
            }
            if (stopCondition.Type == ConditionType.MetricChangeLimit)
            {
                res = String.Format("Data number: {0}, data interval: {1}minutes or {2}% total length of time (to whichever) to meet the ", stopCondition.SampleDataNum, stopCondition.SampleDataInterval / 60, stopCondition.SampleTimePercent);
            }
            if (stopCondition.WithoutTempUp)
            {
                res += "[No rise]";
            }
            if (stopCondition.WithoutObviousChange)
            {
                res += "[No significant change]";
            }
            if (stopCondition.HasValueDiff)
            {
                res += String.Format("[Difference of less than {0}]", stopCondition.ValueLimit);
            }
            res += " trend";
            return res;
        }

        public static string GetCompleteConditionDecsription(ConditionSetting condition)
        {
            ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);

            // Each field gets a trailing newline before it is substituted, in the order name,
            // criterion, parameter, description.
            return String.Format(rm.GetString("IDS_CompleteConditionDescription"), condition.Name + Environment.NewLine, 
                condition.ReferCriterion + Environment.NewLine,
                condition.Parameter + Environment.NewLine,
                condition.Description + Environment.NewLine);
        }
    }
}
