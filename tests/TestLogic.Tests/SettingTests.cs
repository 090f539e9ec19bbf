using System.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestLogic.Tests
{
    public class SettingTests
    {
        private static JToken InitData()
        {
            // The metric's 参数初值 names the parameter 下限, whose value 1.5 matches paramList.
            return JToken.Parse(@"{
                ""指标"": [ { ""名字"": ""漂移"", ""注释"": ""最大漂移"", ""单位"": ""V"", ""小数点"": 2,
                            ""FormulaType"": ""FormulaGeq"", ""paramList"": [ 1.5 ], ""参数初值"": [ ""下限"" ] } ],
                ""参数"": [ { ""名字"": ""下限"", ""值"": ""1.5"", ""单位"": ""V"" } ] }");
        }

        [Fact]
        public void DriftAnalysisSettingIsReadBackFromItsTestSettingAsTheServerOpensIt()
        {
            var created = new DriftAnalysisTestSetting(InitData(), null) { StatisticInterval = 2, RawFileSplitInterval = 3600 };
            // Set after construction, so the round trip must carry measured values as well as init
            // data.
            created.dataSource[0].MeasureValue = "1.75";
            TestSetting stored = created.GetCompleteSetting();

            // Built from the stored TestSetting alone, with no init data.
            var read = new DriftAnalysisTestSetting(stored);

            Assert.Equal(2, read.StatisticInterval);
            Assert.Equal(3600, read.RawFileSplitInterval);
            Assert.True(read.HasFormula);
            TestMetricItem metric = read.dataSource.Single();
            Assert.Equal("漂移", metric.Name);
            Assert.Equal("1.75", metric.MeasureValue);
            Assert.Equal(new[] { "下限" }, metric.FormulaParamNames);
            Assert.IsType<FormulaGeq>(metric.TestCheckCondition);
            Assert.True(metric.TestCheckCondition.CheckResult(1.75));
            // FormulaGeq with 1.5 passes 1.75 and fails 1.25.
            Assert.False(metric.TestCheckCondition.CheckResult(1.25));
            Assert.Equal("1.5", read.paramSource.Single().ParamValue);
        }
    }
}
