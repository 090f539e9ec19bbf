using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// The test catalogue DAQTest.json beside the program: "项目设置" holds the project kinds by
    /// name; each has "名称", "类名" and "试验", its tests by name, each with "名称", "类名" and
    /// "初始数据" (the data a new setting of that kind starts from). "应用设置" holds settings of
    /// the client. The file is read on first use.
    /// </summary>
    public static class TestConfigFile
    {
        private const string ConfigFileName = "DAQTest.json";
        private static JObject configJObject;

        private static JObject Config
        {
            get
            {
                if (configJObject == null)
                {
                    LoadConfig();
                }
                return configJObject;
            }
        }

        /// <summary>(Re)reads the catalogue, by default DAQTest.json in the program's folder; false when it cannot be read.</summary>
        public static bool LoadConfig(string path = null)
        {
            try
            {
                configJObject = JObject.Parse(File.ReadAllText(path ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName)));
                return true;
            }
            catch (Exception)
            {
                configJObject = new JObject(new JProperty("项目设置", new JObject()));
                return false;
            }
        }

        public static int GetProjectNum()
        {
            return Config["项目设置"].Children().Count();
        }

        public static JToken GetProject(int projectIndex)
        {
            return Config["项目设置"].ToList()[projectIndex].First;
        }

        public static JToken GetProject(string projectName)
        {
            return Config["项目设置"][projectName];
        }

        public static string GetProjectName(int projectIndex)
        {
            return ((JProperty)Config["项目设置"].ToList()[projectIndex]).Name;
        }

        public static int GetTestNum(JToken project)
        {
            return project["试验"].Children().Count();
        }

        public static JToken GetTest(JToken project, int testIndex)
        {
            return project["试验"].ToList()[testIndex].First;
        }

        /// <summary>The test named testName ("名称") of the named project, or null.</summary>
        public static JToken GetTest(string projectName, string testName)
        {
            JToken project = GetProject(projectName);
            if (project == null)
            {
                return null;
            }
            for (int i = 0; i < GetTestNum(project); i++)
            {
                JToken test = GetTest(project, i);
                if ((string)test["名称"] == testName)
                {
                    return test;
                }
            }
            return null;
        }

        /// <summary>The first test of any project whose kind ("类名") is className, or null.</summary>
        public static JToken FindTest(string className)
        {
            for (int p = 0; p < GetProjectNum(); p++)
            {
                JToken project = GetProject(p);
                for (int i = 0; i < GetTestNum(project); i++)
                {
                    JToken test = GetTest(project, i);
                    if ((string)test["类名"] == className)
                    {
                        return test;
                    }
                }
            }
            return null;
        }

        public static JToken GetTestInitData(JToken test)
        {
            return test["初始数据"];
        }

        public static JToken GetAppSetting()
        {
            return Config["应用设置"];
        }

        /// <summary>
        /// The preset low-speed acquisition of a test ("低速采集设备": "采集周期", "采集组" rows of
        /// device type, device name, channel number and channel name, "采集组名"); false when it has none.
        /// </summary>
        public static bool GetTestLowSpeedDeviceSetting(JToken test, ref InitDeviceSetting setting)
        {
            JToken device = test["初始数据"] == null ? null : test["初始数据"]["低速采集设备"];
            if (device == null || device["采集组"] == null || !device["采集组"].Any())
            {
                return false;
            }
            setting = new InitDeviceSetting() { interval = (double)device["采集周期"] };
            List<JToken> groups = device["采集组"].ToList();
            List<JToken> names = device["采集组名"] == null ? new List<JToken>() : device["采集组名"].ToList();
            for (int g = 0; g < groups.Count; g++)
            {
                InitGroupSetting group = new InitGroupSetting() { groupName = g < names.Count ? (string)names[g] : "" };
                foreach (JToken row in groups[g])
                {
                    group.channels.Add(new InitChSetting()
                    {
                        deviceType = (string)row[0],
                        deviceName = (string)row[1],
                        chNo = (string)row[2],
                        chName = (string)row[3],
                    });
                }
                setting.groups.Add(group);
            }
            return true;
        }

        /// <summary>The preset high-speed device of a test ("高速采集设备": "类型", "名字", "采集频率"); false when it has none.</summary>
        public static bool GetTestHighSpeedDeviceSetting(JToken test, ref InitDeviceSetting setting)
        {
            JToken device = test["初始数据"] == null ? null : test["初始数据"]["高速采集设备"];
            if (device == null || string.IsNullOrEmpty((string)device["类型"]))
            {
                return false;
            }
            setting = new InitDeviceSetting()
            {
                deviceType = (string)device["类型"],
                deviceName = (string)device["名字"] ?? "",
                sampleRate = device["采集频率"] == null ? 0 : (int)device["采集频率"],
            };
            return true;
        }

        public static bool IsTestHasLowSpeedDevice(JToken test)
        {
            InitDeviceSetting setting = null;
            return GetTestLowSpeedDeviceSetting(test, ref setting);
        }

        public static bool IsTestHasHighSpeedDevice(JToken test)
        {
            InitDeviceSetting setting = null;
            return GetTestHighSpeedDeviceSetting(test, ref setting);
        }

        /// <summary>The sample levels ("样品等级", each with "名称") of a statistic project.</summary>
        public static List<string> GetSampleLevels(JToken project)
        {
            return project["样品等级"] == null ? new List<string>() : project["样品等级"].Select(l => (string)l["名称"]).ToList();
        }

        /// <summary>The sample types ("样品类型") of a statistic project.</summary>
        public static List<string> GetSampleTypes(JToken project)
        {
            return project["样品类型"] == null ? new List<string>() : project["样品类型"].Select(t => (string)t).ToList();
        }

        /// <summary>Whether a statistic project hides its sample parameters ("隐藏样品参数").</summary>
        public static bool HideSampleParameters(JToken project)
        {
            return project["隐藏样品参数"] != null && (bool)project["隐藏样品参数"];
        }

        /// <summary>The parameter table ("参数": 名字, 值, 单位) of sample level number level; empty for a level the project lacks.</summary>
        public static ObservableCollection<TestParamItem> GetSampleLevelTable(JToken project, int level)
        {
            JToken levels = project["样品等级"];
            if (levels == null || level < 0 || level >= levels.Count())
            {
                return new ObservableCollection<TestParamItem>();
            }
            return TrendStatisticTestSetting.ReadParams(levels[level]);
        }

        /// <summary>The fields of a project's form ("项目参数": 名字, 值, 显示), in their order.</summary>
        public static ObservableCollection<ProjectParamItem> GetProjectParamTable(JToken project)
        {
            var table = new ObservableCollection<ProjectParamItem>();
            if (project["项目参数"] != null)
            {
                foreach (JToken item in project["项目参数"])
                {
                    table.Add(new ProjectParamItem()
                    {
                        ParamName = (string)item["名字"],
                        ParamValue = (string)item["值"] ?? "",
                        ParamOrder = table.Count,
                        ParamVisible = item["显示"] == null || (bool)item["显示"],
                    });
                }
            }
            return table;
        }

        /// <summary>
        /// The output panel's tables ("数据转换表"): the control channels' titles ("控制通道"), the
        /// data-transfer titles ("转换表名") and, per title, its named values ("转换表": 名字 → 值).
        /// </summary>
        public static void GetDataTransTables(out List<string> ctrlChannelTitles, out List<string> dataTransTitles, out List<NameValueTable> tables)
        {
            ctrlChannelTitles = new List<string>();
            dataTransTitles = new List<string>();
            tables = new List<NameValueTable>();
            JToken trans = Config["数据转换表"];
            if (trans == null)
            {
                return;
            }
            if (trans["控制通道"] != null)
            {
                ctrlChannelTitles.AddRange(trans["控制通道"].Select(t => (string)t));
            }
            if (trans["转换表名"] != null)
            {
                dataTransTitles.AddRange(trans["转换表名"].Select(t => (string)t));
            }
            if (trans["转换表"] != null)
            {
                foreach (JProperty table in trans["转换表"].Children<JProperty>())
                {
                    NameValueTable nvTable = new NameValueTable(table.Name);
                    foreach (JProperty item in table.Value.Children<JProperty>())
                    {
                        nvTable.AddItem(item.Name, (int)item.Value);
                    }
                    tables.Add(nvTable);
                }
            }
        }

        public static bool CreateTestSetting(object serverDataModel, TestNode projectNode, Node node, JToken testJObject, long orderNo, out TestSetting setting)
        {
            return CreateTestSetting(serverDataModel, projectNode, node, testJObject, orderNo, null, out setting);
        }

        /// <summary>
        /// A new test of the project from a catalogue test: the kind its "类名" names, made from its
        /// initial data, named and placed as node, with the project's product type and sample
        /// number; its Ext05 (its data folder) as 036's editors set it: part 0 of node's InnerName
        /// (Ext05|project|test, the project's Ext05 first) joined with its name; a statistic
        /// project's parameter table (paramSource) replaces the test's own. False, and no setting,
        /// when the catalogue names no known kind. serverDataModel is the client's server data
        /// model that callers hand on; nothing of it is needed here.
        /// </summary>
        public static bool CreateTestSetting(object serverDataModel, TestNode projectNode, Node node, JToken testJObject, long orderNo,
            ObservableCollection<TestParamItem> paramSource, out TestSetting setting)
        {
            setting = null;
            string className = (string)testJObject["类名"];
            ITestExtendable test = TestSettingFactory.CreateTestSetting(className, GetTestInitData(testJObject), null);
            if (test == null)
            {
                return false;
            }
            TestSetting s = test.GetCompleteSetting();
            s.Type = node.Type;
            s.ParentID = node.ParentID;
            s.ParentType = node.ParentType;
            s.Name = node.Name;
            s.DisplayName = node.DisplayName;
            s.OwnerID = node.OwnerID;
            s.OrderNo = orderNo;
            s.CreateTime = DateTime.Now;
            s.UpdateTime = DateTime.Now;
            s.ClassName = className;
            s.InnerName = TestSetting.JoinSettingParam(projectNode.InnerName, (string)testJObject["名称"]);
            s.Ext05 = TestSetting.JoinSettingParam(TestSetting.SplitSettingParam(((TestNode)node).InnerName)[0], s.Name);
            s.ProductType = projectNode.TestProductType ?? "";
            s.SampleNo = projectNode.TestSampleNo ?? "";
            s.Status = TestRunStatus.Created;
            InitDeviceSetting lowSpeed = null;
            if (GetTestLowSpeedDeviceSetting(testJObject, ref lowSpeed))
            {
                s.Interval = lowSpeed.interval;
            }
            TrendStatisticTestSetting statistic = test as TrendStatisticTestSetting;
            if (statistic != null && paramSource != null)
            {
                statistic.paramSource = new ObservableCollection<TestParamItem>(paramSource.Select(p =>
                    new TestParamItem() { ParamName = p.ParamName, ParamValue = p.ParamValue, ParamUnit = p.ParamUnit }));
            }
            test.StoreExtData();
            setting = s;
            return true;
        }
    }
}
