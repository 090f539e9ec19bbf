/*
 * Keeps a trend test's metric list and formula parameter list alongside a base TestSetting, and
 * moves them between three forms: JSON template data, a binary blob in TestSetting.ExtSetting, and
 * a report JSON object. The template constructor builds the lists from a JSON token, while the
 * setting constructor reads them back from ExtSetting through RestoreExtData. StoreExtData must
 * run before the setting is saved, or ExtSetting keeps its old contents; GetCompleteSetting does
 * this for callers. ResetStatusInfo clears run state so the test can run again, and MakeReportData
 * fills a report only after the run has finished.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Logic.CustomFormula;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// The two observable collections and HasFormula are the state that StoreExtData writes to
    /// ExtSetting and RestoreExtData reads back.
    /// </summary>
    public class DORVOVIKTrendTestSetting : ITestExtendable
    {
        public TestSetting Setting { get; set; }
        /// <summary>
        /// The parameterless constructor sets this to true, and the JSON constructor sets it to
        /// true only when at least one metric gets a formula from FormulaFactory.
        /// </summary>
        public bool HasFormula { get; set; }

        public ObservableCollection<MelviRix.Test.Logic.TestMetricItem> dataSource { get; set; }
        public ObservableCollection<MelviRix.Test.Logic.TestParamItem> paramSource { get; set; }

        public DORVOVIKTrendTestSetting()
        {
            this.Setting = new TestSetting();
            // A new setting starts with one default group.
            this.Setting.Groups.Add(new TestGroupSetting());

            this.dataSource = new ObservableCollection<MelviRix.Test.Logic.TestMetricItem>();
            this.paramSource = new ObservableCollection<MelviRix.Test.Logic.TestParamItem>();

            this.HasFormula = true;
        }

        public DORVOVIKTrendTestSetting(MelviRix.Test.Base.TestSetting setting)
        {
            this.Setting = setting;
            this.dataSource = new ObservableCollection<MelviRix.Test.Logic.TestMetricItem>();
            this.paramSource = new ObservableCollection<MelviRix.Test.Logic.TestParamItem>();

            // HasFormula stays false and both collections stay empty when ExtSetting is null or its
            // version tag is not 0.
            this.RestoreExtData();
        }

        /// <summary>
        /// This chains to the parameterless constructor, so Setting gets a fresh TestSetting with
        /// one group. HasFormula is then cleared here and set again per metric.
        /// </summary>
        public DORVOVIKTrendTestSetting(JToken initData, byte[] ext) : this()
        {
            // Both keys must be present. A missing key gives null, and calling ToArray on it
            // throws.
            JToken[] metrics = initData["指标"].ToArray();
            JToken[] formulaParams = initData["参数"].ToArray();
            this.HasFormula = false;

            for (int i = 0; i < metrics.Count(); i++)
            {
                var metric = metrics[i];
                var que = CustomFormula.FormulaFactory.CreateFormula(metric);
                List<string> prama_values = new List<string>();
                // Initial parameter values are optional. When the key is absent the list stays
                // empty; otherwise each array element is stored as its string form.
                var v = metric["参数初值"];
                if (v != null)
                {
                    foreach (var item in v.ToObject<JArray>())
                    {
                        prama_values.Add(item.ToString());
                    }
                }
                if (que != null)
                {
                    this.HasFormula = true;
                }
                // The name, comment, unit and decimal-place keys must all exist on each metric.
                // TestFormula is an empty string when there is no formula, and MakeReportData
                // relies on that to skip the result check.
                TestMetricItem mtt = new TestMetricItem()
                {
                    Name = metric["名字"].Value<string>(),
                    Comment = metric["注释"].Value<string>(),
                    Unit = metric["单位"].Value<string>(),
                    DeciPos = metric["小数点"].Value<Int16>(),
                    MeasureValue = "",
                    FormulaParamNames = prama_values,
                    TestCheckCondition = que,
                    TestFormula = que == null ? "" : que.FormulaExpression,
                };
                this.dataSource.Add(mtt);
            }

            for (int i = 0; i < formulaParams.Count(); i++)
            {
                var formulaParam = formulaParams[i];
                TestParamItem tpi = new TestParamItem()
                {
                    ParamName = formulaParam["名字"].Value<string>(),
                    ParamValue = formulaParam["值"].Value<string>(),
                    ParamUnit = formulaParam["单位"].Value<string>(),
                };
                this.paramSource.Add(tpi);
            }
        }

        public TestSetting GetCompleteSetting()
        {
            this.StoreExtData();
            return this.Setting;
        }

        /// <summary>
        /// The blob layout is an Int32 version tag 0, the HasFormula bool, then two length-prefixed
        /// strings of JSON. TypeNameHandling.All writes $type names into that JSON. RestoreExtData
        /// reads the fields in the same order, so any change here must be mirrored there.
        /// </summary>
        public virtual void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

            bw.Write((int)0);
            bw.Write(HasFormula);
            bw.Write(JsonConvert.SerializeObject(this.dataSource, settings));
            bw.Write(JsonConvert.SerializeObject(this.paramSource, settings));

            // MemoryStream.ToArray still returns the buffer after Close, so closing first loses
            // nothing.
            ms.Close();
            this.Setting.ExtSetting = ms.ToArray();
        }

        public virtual void RestoreExtData()
        {
            if (this.Setting.ExtSetting != null)
            {
                MemoryStream ms = new MemoryStream(this.Setting.ExtSetting);
                BinaryReader br = new BinaryReader(ms);

                // Any other tag skips all three fields, leaving HasFormula and both collections as
                // they were.
                if (br.ReadInt32() == 0)
                {
                    this.HasFormula = br.ReadBoolean();
                    this.dataSource = SerializerHelper.DeserializeParamList<TestMetricItem>(br.ReadString());
                    this.paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(br.ReadString());
                }

                br.Close();
                ms.Close();
            }
        }

        /// <summary>
        /// CreateTime and UpdateTime both become the current time, and StartTime and EndTime go to
        /// DateTime.MinValue. Each metric is cleared and re-enabled, while parameter values are
        /// kept.
        /// </summary>
        public virtual void ResetStatusInfo()
        {
            this.Setting.Status = TestRunStatus.Created;
            this.Setting.Confirmor = "";
            this.Setting.CreateTime = DateTime.Now;
            this.Setting.UpdateTime = DateTime.Now;
            this.Setting.StartTime = DateTime.MinValue;
            this.Setting.EndTime = DateTime.MinValue;
            this.Setting.Ext02 = "";
            this.Setting.Ext03 = "";

            foreach (var item in this.dataSource)
            {
                item.MeasureValue = string.Empty;
                item.IsEnabled = true;
                item.TestResult = "";
            }
        }

        /// <summary>
        /// Returns false and leaves obj untouched unless TestRunnerStatusHelper reports the status
        /// as finished; otherwise it fills obj and returns true.
        /// </summary>
        public virtual bool MakeReportData(string dataFolder, Newtonsoft.Json.Linq.JToken obj, SystemData sysData)
        {
            bool retVal = false;

            if (TestRunnerStatusHelper.IsTestFinished(this.Setting.Status) == true)
            {
                obj["测试者"] = DataConvertor.FormatStringForReport(this.Setting.Tester);
                obj["确认者"] = DataConvertor.FormatStringForReport(this.Setting.Confirmor);
                obj["拥有者"] = DataConvertor.GetName(sysData.userList, (int)this.Setting.OwnerID);
                obj["开始时间"] = this.Setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
                obj["结束时间"] = this.Setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
                TimeSpan useTimeTemp = this.Setting.EndTime - this.Setting.StartTime;
                // Seconds are dropped. For example, 1 day 2 h 5 min 30 s gives "1Day 02h:05m".
                obj["总时间"] = string.Format("{0}Day {1:00}h:{2:00}m", useTimeTemp.Days, useTimeTemp.Hours, useTimeTemp.Minutes);
                obj["创建时间"] = this.Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
                obj["备注"] = DataConvertor.FormatStringForReport(this.Setting.Comment);
                // Interval is multiplied by 1000 and truncated to an int key before the lookup in
                // intervalList; for example, 0.5 becomes 500.
                obj["采集周期"] = DataConvertor.GetName(sysData.intervalList, (int)(this.Setting.Interval * 1000));

                JArray parmArray = new JArray();
                JArray titleArray = new JArray();
                JArray paramValueArray = new JArray();
                JArray paramUnitArray = new JArray();
                // The parameter table is three parallel rows (names, values, units), with one
                // column per parameter in collection order.
                foreach (MelviRix.Test.Logic.TestParamItem item in this.paramSource)
                {
                    titleArray.Add(item.ParamName);
                    paramValueArray.Add(item.ParamValue);
                    paramUnitArray.Add(item.ParamUnit);
                }
                parmArray.Add(titleArray);
                parmArray.Add(paramValueArray);
                parmArray.Add(paramUnitArray);
                obj["参数表"] = parmArray;

                // The metric table is eight rows in the order added below. The fourth row holds
                // one empty string per metric, and column i of every row belongs to the i-th
                // metric.
                JArray dataArray = new JArray();
                JArray titleArrayD = new JArray();
                JArray nameArray = new JArray();
                JArray unitArray = new JArray();
                JArray titleArrayCH = new JArray();
                JArray measureValueD = new JArray();
                JArray levelArray = new JArray();
                JArray formulaArray = new JArray();
                JArray resultArray = new JArray();
                bool allPassD = true;
                foreach (MelviRix.Test.Logic.TestMetricItem item in this.dataSource)
                {
                    titleArrayD.Add("");
                    nameArray.Add(item.Name);
                    unitArray.Add(item.Unit);
                    titleArrayCH.Add(item.Comment);
                    measureValueD.Add(DataConvertor.FormatValueForReport(item.MeasureValue, item.DeciPos));
                    levelArray.Add(item.TestLevel);
                    formulaArray.Add(item.TestFormula);
                    resultArray.Add(item.TestResult);
                    // A metric with a formula but an empty result counts as a failure; for
                    // example, a formula set with no result gives "不合格". Metrics without a formula
                    // need no result.
                    if (item.TestFormula.Length > 0 && item.TestResult.Length <= 0)
                    {
                        allPassD = false;
                    }
                    // A result beginning with "不" fails the test whether or not the metric has a
                    // formula.
                    if (item.TestResult.StartsWith("不"))
                    {
                        allPassD = false;
                    }
                }
                dataArray.Add(nameArray);
                dataArray.Add(titleArrayCH);
                dataArray.Add(unitArray);
                dataArray.Add(titleArrayD);
                dataArray.Add(measureValueD);
                dataArray.Add(levelArray);
                dataArray.Add(formulaArray);
                dataArray.Add(resultArray);
                obj["指标表"] = dataArray;

                // With no metrics, or none that fail, allPassD stays true and the conclusion is
                // "合格".
                if (allPassD == true)
                {
                    obj["测试结论"] = "合格";
                }
                else
                {
                    obj["测试结论"] = "不合格";
                }

                // dataFolder is joined to the name by plain concatenation, so it needs a trailing
                // separator. Only the file name part goes into the report.
                if (File.Exists(dataFolder + this.Setting.MakeTrendPicFileName()))
                {
                    obj["趋势图片"] = Path.GetFileName(this.Setting.MakeTrendPicFileName());
                }
                retVal = true;
            }
            return retVal;
        }
    }
}
