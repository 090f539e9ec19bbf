using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Plugins.Tests
{
    public class CatalogueTests
    {
        [Theory]
        [InlineData("手动检验记录", typeof(DORVOVIKManualTestSetting))]
        [InlineData("自动检验记录", typeof(DORVOVIKAutoTestSetting))]
        [InlineData("趋势检验记录", typeof(DORVOVIKTrendTestSetting))]
        public void TheCatalogueCreatesThePlugInsTestKinds(string name, System.Type kind)
        {
            // The client loads the plug-ins (Panels\) before it creates tests from the catalogue.
            Assert.NotNull(kind.Assembly);
            // The catalogue entry is looked up by the project's inner name and the test name. The
            // setting it creates must carry the plug-in's class name, because the factory uses
            // that name to create the type again.
            JToken test = TestConfigFile.GetTest("温升项目", name);
            var project = new TestNode { InnerName = "温升项目" };
            var node = new TestNode { Type = 17, Name = name };

            TestSetting setting;
            Assert.True(TestConfigFile.CreateTestSetting(null, project, node, test, 1, out setting));

            Assert.Equal(kind.Name, setting.ClassName);
            ITestExtendable read = TestSettingFactory.CreateTestSetting(setting);
            Assert.IsType(kind, read);
        }
    }
}
