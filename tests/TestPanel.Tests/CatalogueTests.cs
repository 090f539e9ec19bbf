using System;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TestPanel.Tests
{
    public class CatalogueTests
    {
        // 008's new-project dialog (CreateProjectPanelDataModel.LoadTestList) lists a test under the
        // chosen category when its entry holds that category's flag as true.
        [Fact]
        public void EveryCatalogueTestIsListedUnderEachCategoryOfTheNewProjectDialog()
        {
            Assert.True(TestConfigFile.LoadConfig());
            for (int p = 0; p < TestConfigFile.GetProjectNum(); p++)
            {
                JToken project = TestConfigFile.GetProject(p);
                for (int i = 0; i < TestConfigFile.GetTestNum(project); i++)
                {
                    JToken test = TestConfigFile.GetTest(project, i);
                    foreach (TestCategory category in Enum.GetValues(typeof(TestCategory)))
                    {
                        Assert.True(test.Value<bool>(category.ToString()), (string)test["名称"] + " " + category);
                    }
                }
            }
        }
    }
}
