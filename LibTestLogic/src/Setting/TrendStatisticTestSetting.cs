using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Logic.CustomFormula;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Trend test with statistics: metric rows (dataSource) judged by check formulas against the
    /// test parameters (paramSource). ExtSetting holds version 0, HasFormula, then the metric and
    /// parameter lists as JSON.
    /// </summary>
    public class TrendStatisticTestSetting : TestSettingBase
    {
        public bool HasFormula { get; set; }
        public ObservableCollection<TestMetricItem> dataSource { get; set; } = new ObservableCollection<TestMetricItem>();
        public ObservableCollection<TestParamItem> paramSource { get; set; } = new ObservableCollection<TestParamItem>();

        public TrendStatisticTestSetting() : base()
        {
            Setting.Groups.Add(new TestGroupSetting());
            HasFormula = true;
        }

        public TrendStatisticTestSetting(TestSetting setting) : base(setting)
        {
        }

        /// <summary>Metrics from "指标" and parameters from "参数" of the catalogue's initial data.</summary>
        public TrendStatisticTestSetting(JToken initData, byte[] ext) : this()
        {
            dataSource = ReadMetrics(initData);
            paramSource = ReadParams(initData);
            HasFormula = dataSource.Any(m => m.TestCheckCondition != null);
        }

        /// <summary>
        /// The "指标" rows of initial data: 名字, 注释, 单位, 小数点, the check formula (FormulaType,
        /// paramList) and the names of the parameters that fill it (参数初值, optional).
        /// </summary>
        public static ObservableCollection<TestMetricItem> ReadMetrics(JToken initData)
        {
            var list = new ObservableCollection<TestMetricItem>();
            JToken metrics = initData == null ? null : initData["指标"];
            if (metrics == null)
            {
                return list;
            }
            foreach (JToken metric in metrics)
            {
                IFormula formula = FormulaFactory.CreateFormula(metric);
                List<string> paramNames = new List<string>();
                JToken names = metric["参数初值"];
                if (names != null)
                {
                    foreach (JToken name in names)
                    {
                        paramNames.Add(name.ToString());
                    }
                }
                list.Add(new TestMetricItem()
                {
                    Name = (string)metric["名字"],
                    Comment = (string)metric["注释"],
                    Unit = (string)metric["单位"],
                    DeciPos = (short)metric["小数点"],
                    MeasureValue = "",
                    FormulaParamNames = paramNames,
                    TestCheckCondition = formula,
                    TestFormula = formula == null ? "" : formula.FormulaExpression,
                });
            }
            return list;
        }

        /// <summary>The "参数" rows of initial data: 名字, 值, 单位.</summary>
        public static ObservableCollection<TestParamItem> ReadParams(JToken initData)
        {
            var list = new ObservableCollection<TestParamItem>();
            JToken items = initData == null ? null : initData["参数"];
            if (items == null)
            {
                return list;
            }
            foreach (JToken item in items)
            {
                list.Add(new TestParamItem()
                {
                    ParamName = (string)item["名字"],
                    ParamValue = (string)item["值"],
                    ParamUnit = (string)item["单位"],
                });
            }
            return list;
        }

        /// <summary>HasFormula, then the metric and parameter lists as JSON (with their formula classes).</summary>
        protected void WriteLists(BinaryWriter bw)
        {
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
            bw.Write(HasFormula);
            bw.Write(JsonConvert.SerializeObject(dataSource, settings));
            bw.Write(JsonConvert.SerializeObject(paramSource, settings));
        }

        protected void ReadLists(BinaryReader br)
        {
            HasFormula = br.ReadBoolean();
            dataSource = SerializerHelper.DeserializeParamList<TestMetricItem>(br.ReadString());
            paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(br.ReadString());
        }

        public override void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(0);
            WriteLists(bw);
            ms.Close();
            Setting.ExtSetting = ms.ToArray();
        }

        /// <summary>Reads the version-0 layout; another version leaves the current values.</summary>
        public override void RestoreExtData()
        {
            if (Setting.ExtSetting != null)
            {
                MemoryStream ms = new MemoryStream(Setting.ExtSetting);
                BinaryReader br = new BinaryReader(ms);
                if (br.ReadInt32() == 0)
                {
                    ReadLists(br);
                }
                br.Close();
                ms.Close();
            }
        }

        /// <summary>Also re-enables every metric and clears its value and result.</summary>
        public override void ResetStatusInfo()
        {
            base.ResetStatusInfo();
            foreach (TestMetricItem item in dataSource)
            {
                item.MeasureValue = string.Empty;
                item.IsEnabled = true;
                item.TestResult = "";
            }
        }

        /// <summary>
        /// Adds the parameter table (names, values, units), the metric table (name, comment, unit,
        /// blank, value, level, formula, result), the verdict and the trend picture when it exists.
        /// A metric with a formula and no result, or a result starting with "不", fails the test.
        /// </summary>
        public override bool MakeReportData(string dataFolder, JToken obj, SystemData sysData)
        {
            if (!base.MakeReportData(dataFolder, obj, sysData))
            {
                return false;
            }
            JArray names = new JArray(), values = new JArray(), units = new JArray();
            foreach (TestParamItem item in paramSource)
            {
                names.Add(item.ParamName);
                values.Add(item.ParamValue);
                units.Add(item.ParamUnit);
            }
            obj["参数表"] = new JArray(names, values, units);

            JArray mNames = new JArray(), comments = new JArray(), mUnits = new JArray(), titles = new JArray(),
                measures = new JArray(), levels = new JArray(), formulas = new JArray(), results = new JArray();
            bool allPass = true;
            foreach (TestMetricItem item in dataSource)
            {
                mNames.Add(item.Name);
                comments.Add(item.Comment);
                mUnits.Add(item.Unit);
                titles.Add("");
                measures.Add(DataConvertor.FormatValueForReport(item.MeasureValue, item.DeciPos));
                levels.Add(item.TestLevel);
                formulas.Add(item.TestFormula);
                results.Add(item.TestResult);
                if ((item.TestFormula.Length > 0 && item.TestResult.Length <= 0) || item.TestResult.StartsWith("不"))
                {
                    allPass = false;
                }
            }
            obj["指标表"] = new JArray(mNames, comments, mUnits, titles, measures, levels, formulas, results);
            obj["测试结论"] = allPass ? "合格" : "不合格";

            if (File.Exists(Path.Combine(dataFolder, Setting.MakeTrendPicFileName())))
            {
                obj["趋势图片"] = Path.GetFileName(Setting.MakeTrendPicFileName());
            }
            return true;
        }
    }
}
