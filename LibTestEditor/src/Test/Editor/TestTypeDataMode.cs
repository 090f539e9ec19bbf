/*
 * Holds the editable settings of one custom test type and converts them to and from the JSON test
 * configuration that a static, shared JObject keeps in memory. ConvertFromData fills the
 * properties from a test node; ConvertToData turns them back into a TestTypeData, copying any
 * chosen report template, monitor panel and display file into the application's folders.
 * AppendTest and SaveConfig then write it back. CheckMath and CheckScript validate expressions and
 * script text before saving. LoadConfig must run before any project or test lookup, since all of
 * them read the static configJObject.
 */
using ICSharpCode.CodeCompletion;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using MelviRix.Math;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;

namespace MelviRix.Test.Editor
{
    public class TestTypeDataMode : INotifyPropertyChanged
    {
        /// <summary>
        /// Only a test type with exactly this name is exported as not deletable; every other name
        /// is deletable.
        /// </summary>
        const string defaultTestTypeName = "自定义试验";
        private IServerDataModel serverDataModel = null;

        #region 序列化数据
        public string ProjectName { get; private set; }
        private string testTypeName = "";
        public string TestTypeName
        {
            get 
            {
                return testTypeName;
            }
            set
            {
                // TestScriptName is built from this value, so its change notices are raised here,
                // where the value is actually stored.
                testTypeName = value;
                OnPropertyChanged("TestReportName");
                OnPropertyChanged("TestScriptName");
            }
        }
        public string TestTypeTip { get; set; }
        public string TestReportTemplatePath { get; set; } = "";
        public string CustomizedMonitorPath { get; set; } = "";
        public string CustomizedDisplayPath { get; set; } = "";
        public string TestScriptName
        {
            get
            {
                // Relative to the program folder; for the name "Pump" this gives "Script\Pump.cs",
                // and GetScriptPath adds the root in front.
                return string.Format("Script\\{0}.cs", TestTypeName);
            }
        }
        public string TestScript { get; set; }
        public ObservableCollection<TestParamItem> ParamItems { get; set; }
        public ObservableCollection<TestMetricItem> MetricItems { get; set; }

        public TestSetting Test { get; set; }
        public MelviRix.Math.MathSetting Math { get; set; }
        public DeviceSetting OsciDevice { get; set; }
        #endregion

        /// <summary>
        /// groupNum defaults to 4, so a new instance gets groups Group01 to Group04 and 50 blank
        /// parameter and metric rows.
        /// </summary>
        public TestTypeDataMode(IServerDataModel serverDataModel, string projectName, int groupNum=4)
        {
            this.serverDataModel = serverDataModel;
            this.ProjectName = projectName;
            TestTypeName = defaultTestTypeName;
            TestTypeTip = "  测试还未执行，请点击工具栏上的开始测试按钮开始测试。";

            ParamItems = new ObservableCollection<TestParamItem>();
            MetricItems = new ObservableCollection<TestMetricItem>();
            // The editor works on fixed-size tables: 50 rows each are created up front.
            // ConvertFromData overwrites rows by position and never adds any.
            for (int i = 0; i < 50; i++)
            {
                ParamItems.Add(new TestParamItem { ParamName = "", ParamValue = "", ParamUnit = "" });
                MetricItems.Add(new TestMetricItem { Name = "", DeciPos = 3 });
            }

            this.Test = new TestSetting();
            for (int i = 0; i < groupNum; i++)
            {
                this.Test.Groups.Add(new TestGroupSetting());
                // Names are "Group0" plus the one-based number, so the tenth group becomes
                // "Group010".
                this.Test.Groups[i].Name = "Group0" + Convert.ToString(i + 1);
            }

            this.Math = new MelviRix.Math.MathSetting();
        }

        /// <summary>
        /// Besides building the data object, this has file side effects: each non-empty path is
        /// copied into the application folders, while the data stores only the bare file name.
        /// </summary>
        public TestTypeData ConvertToData()
        {
            TestTypeData data = new TestTypeData();

            data.名称 = TestTypeName;
            data.初始数据.提示信息 = TestTypeTip;
            data.报表模板 = System.IO.Path.GetFileName(TestReportTemplatePath);
            data.初始数据.监视面板 = System.IO.Path.GetFileName(CustomizedMonitorPath);
            data.初始数据.显示设定 = System.IO.Path.GetFileName(CustomizedDisplayPath);
            if (TestReportTemplatePath.Length > 0)
            {
                CopyTemplateFile();
            }
            if (CustomizedMonitorPath.Length > 0)
            {
                CopyCustomizeMonitorFile();
            }
            if (CustomizedDisplayPath.Length > 0)
            {
                CopyCustomizeDisplayFile();
            }
            // The script path is stored relative; the same value is what TestScriptName builds
            // from the type name.
            data.初始数据.脚本路径 = TestScriptName;
            if (TestTypeName == defaultTestTypeName)
            {
                //默认项目：默认的自定义试验
                data.初始数据.允许编辑 = true;
                data.初始数据.允许删除 = false;
            }
            else
            {
                data.初始数据.允许编辑 = true;
                data.初始数据.允许删除 = true;
            }
            // Each group becomes one entry with four parallel lists. They stay index-aligned
            // because an entry is added to all four, or to none, for each channel.
            data.初始数据.低速采集设备.采集周期 = this.Test.Interval;
            for (int i = 0; i < this.Test.Groups.Count; i++)
            {
                var group = this.Test.Groups[i];                
                List<string> settingNames = new List<string>();
                List<string> deviceNames = new List<string>();
                List<string> chNos = new List<string>();
                List<string> chNames = new List<string>();

                List<TagInfo> tags = new List<TagInfo>();
                for (int j = 0; j < group.Channels.Count; j++)
                {
                    var ch = group.Channels[j];
                    DeviceChannelSetting chSetting = null;
                    // A channel bound through a terminal takes its setting from the terminal;
                    // otherwise the channel's own setting is used.
                    if (ch.Terminal != null)
                    {
                        chSetting = ch.Terminal.Channel;
                    }
                    else
                    {
                        chSetting = ch.Channel;
                    }

                    // Channels whose device ID is not in the server's device list are dropped
                    // silently, so the exported group can hold fewer channels than the editor
                    // shows.
                    var device = serverDataModel.DeviceList.Where(d => d.ID == chSetting.DevID).FirstOrDefault();
                    if (device != null)
                    {
                        settingNames.Add("");
                        deviceNames.Add(device.Name);
                        // Tag indexes count only accepted channels, so they stay consecutive from
                        // 0 within each group even when channels are skipped.
                        var tag = new TagInfo { index = (short)tags.Count, tagNo=chSetting.Channel.tagNo,
                            tagComment=chSetting.Channel.tagComment,
                            channelInfo=chSetting.Channel,
                            decimalPoint = (short)chSetting.Channel.decimalPoint
                        };
                        tags.Add(tag);
                        chNos.Add(tag.channelInfo.no.ToString());
                        chNames.Add(ch.Name);
                    }
                }

                data.初始数据.低速采集设备.AddGroup(group.Name, settingNames, deviceNames, chNos, chNames);
            }

            if (OsciDevice != null)
            {
                int devTypeValue = 0;
                // A DeviceType that is not numeric leaves devTypeValue at 0 before the type name
                // is looked up.
                int.TryParse(OsciDevice.DeviceType, out devTypeValue);
                string devType = DeviceHelper.GetDeviceTypeName(devTypeValue, OsciDevice.Address);

                data.初始数据.高速采集设备.名字 = OsciDevice.Name;
                data.初始数据.高速采集设备.类型 = devType;
            }
            else
            {
                data.初始数据.高速采集设备.名字 = "";
                data.初始数据.高速采集设备.类型 = "";
            }
            // The high-speed rate is always written as 100000, whatever device is chosen.
            data.初始数据.高速采集设备.采集频率 = 100000;

            for (int i = 0; i < this.Math.Tags.Count; i++)
            {
                var math = this.Math.Tags[i];
                // Math rows without an expression or a tag number are treated as unused and left
                // out of the export.
                if (!string.IsNullOrEmpty(math.expression)
                    && !string.IsNullOrEmpty(math.tagInfo.tagNo))
                {
                    var mathChannel = new MathChannel
                    {
                        TagNo = math.tagInfo.tagNo,
                        TagComment = math.tagInfo.tagComment,
                        DeciPos = math.tagInfo.channelInfo.decimalPoint,
                        Unit = math.tagInfo.channelInfo.unit,
                        Min = math.tagInfo.channelInfo.min,
                        Max = math.tagInfo.channelInfo.max,
                        InitValue = 0,
                        Expression = math.expression,
                        TLOGTime = math.tlogTime
                    };
                    // Alarm code 1 maps to "H", 2 to "L" and anything else to "OFF". Values are
                    // read from alarmValues at the same index, so both arrays are walked in step.
                    for (int j = 0; j < math.alarmTypes.Length; j++)
                    {
                        string alarmType = "OFF";
                        if (math.alarmTypes[j] == 1) alarmType = "H";
                        else if (math.alarmTypes[j] == 2) alarmType = "L";
                        else alarmType = "OFF";
                        mathChannel.AlarmSetting.Add(new AlarmSetting
                        {
                            Type = alarmType,
                            Value = math.alarmValues[j]
                        });
                    }

                    data.演算.MathSetting.MathChannel.Add(mathChannel);
                }
            }

            // Only rows with a parameter name are saved, which keeps the blank pre-created rows
            // out of the output.
            for(int i=0; ParamItems!=null && i < ParamItems.Count; i++)
            {
                if(IsParamValid(ParamItems[i]))
                {
                    data.初始数据.AddParam(ParamItems[i]);
                }
            }

            // A metric is saved only if IsMetricValid accepts its name, formula text and formula
            // object together.
            for (int i = 0; MetricItems != null && i < MetricItems.Count; i++)
            {
                if (IsMetricValid(MetricItems[i]))
                {
                    data.初始数据.AddMetric(MetricItems[i]);
                }
            }

            return data;
        }

        /// <summary>
        /// Reverse of ConvertToData: reads one test node and overwrites this instance's properties.
        /// File paths are kept only when the named file exists in the application folder it would
        /// have been copied to.
        /// </summary>
        public void ConvertFromData(JToken test)
        {
            TestTypeName = (string)test["名称"];
            string shortName = (string)test["报表模板"];
            // The stored name is resolved under template\<ProjectName>\report, the folder
            // CopyTemplateFile writes to.
            string file = GetTemplatePath(shortName);
            if(File.Exists(file))
            {
                TestReportTemplatePath = file;
            }
            else
            {
                TestReportTemplatePath = "";
            }

            var initData = TestConfigFile.GetTestInitData(test);
            if (initData != null)
            {
                shortName = (string)initData["监视面板"];
                file = MakeCustomizedMonitor(shortName);
                if (File.Exists(file))
                {
                    CustomizedMonitorPath = file;
                }
                else
                {
                    CustomizedMonitorPath = "";
                }

                // The display setting key is optional; when it is absent the path is cleared
                // rather than left at its previous value.
                if (initData["显示设定"] != null)
                {
                    shortName = (string)initData["显示设定"];
                    file = MakeCustomizedDisplay(shortName);
                    if (File.Exists(file))
                    {
                        CustomizedDisplayPath = file;
                    }
                    else
                    {
                        CustomizedDisplayPath = "";
                    }
                }
                else
                {
                    CustomizedDisplayPath = "";
                }

                TestTypeTip = (string)initData["提示信息"];

                /*根据指标或参数的数量,给这些数据赋值*/
                var jMetrics = initData["指标"].ToArray();
                var jParams = initData["参数"].ToArray();
                // Bounded by both counts, so at most as many metrics load as there are rows (50 by
                // default). Extra JSON entries are ignored, and rows past the JSON count keep
                // their earlier contents.
                for (int i = 0; i < jMetrics.Count() && i < this.MetricItems.Count; i++)
                {
                    JToken metric = jMetrics[i];
                    // The formula object comes from the metric node; when it is null the formula
                    // text is set to "", which later makes IsMetricValid reject the row.
                    IFormula formula = FormulaFactory.CreateFormula(metric);
                    List<string> paramNames = new List<string>();
                    var jFormulaParams = metric["参数初值"];
                    if (jFormulaParams != null)
                    {
                        var jFormulaParamArray = jFormulaParams.ToObject<JArray>();
                        foreach (var item in jFormulaParamArray)
                        {
                            paramNames.Add(item.ToString());
                        }
                    }

                    var t = new TestMetricItem
                    {
                        Name = (string)metric["名字"],
                        Comment = (string)metric["注释"],
                        Unit = (string)metric["单位"],
                        DeciPos = (short)metric["小数点"],
                        MeasureValue = "",
                        FormulaParamNames = paramNames,
                        TestCheckCondition = formula,
                        TestFormula = (formula != null ? formula.FormulaExpression : "")
                    };                        
                    // Assigning by index replaces the item in the ObservableCollection, so bound
                    // grids receive a replace notification rather than a reset.
                    this.MetricItems[i] = t;                    
                }
                for (int i = 0; i < jParams.Count() && i < ParamItems.Count; i++)
                {
                    JToken param = jParams[i];                    
                    var t = new TestParamItem
                    {
                        ParamName = (string)param["名字"],
                        ParamValue = (string)param["值"],
                        ParamUnit=(string)param["单位"]
                    };
                    this.ParamItems[i] = t;
                }
            }

            MelviRix.Test.Panel.InitDeviceSetting initDevSetting = null;
            if (TestConfigFile.GetTestLowSpeedDeviceSetting(test, ref initDevSetting)
                && initDevSetting!=null)
            {
                /*根据初始数据，给低速设备设定和通道设定赋值*/
                this.Test.Interval = initDevSetting.interval;
                // Groups are created only when the JSON has more of them than already exist;
                // existing groups beyond the JSON count keep their names and channels.
                for (int i = 0; i < initDevSetting.groups.Count; i++)
                {
                    if (this.Test.Groups.Count < (i+1))
                    {
                        this.Test.Groups.Add(new TestGroupSetting());
                    }

                    var initGroupSetting = initDevSetting.groups[i];
                    this.Test.Groups[i].Name = initGroupSetting.groupName;
                    // Channels are appended to the group's existing list; nothing is cleared
                    // first.
                    for (int j = 0; j < initGroupSetting.channels.Count; j++)
                    {
                        var initChSetting = initGroupSetting.channels[j];
                        DeviceChannelSetting devCh;
                        // Channels that cannot be matched to a device channel on the server are
                        // skipped without notice.
                        FindDeviceChannel(serverDataModel, initChSetting, out devCh);
                        if (devCh != null)
                        {
                            this.Test.Groups[i].Channels.Add(new TestChannelSetting
                            {
                                Name = initChSetting.chName,
                                Channel = devCh,
                                DevID = devCh.DevID,
                                DevChID = devCh.ID
                            });
                        }
                    }
                }

            }

            InitDeviceSetting highSpeedDevice = null;
            if (TestConfigFile.GetTestHighSpeedDeviceSetting(test, ref highSpeedDevice) 
                && highSpeedDevice != null)
            {
                // The oscilloscope is matched by name only; if none matches, OsciDevice becomes
                // null and ConvertToData then exports empty name and type.
                OsciDevice = this.serverDataModel.OsciloscopeDeviceList.Where(d => d.Name == highSpeedDevice.deviceName).FirstOrDefault();
            }

            var jMath = test["演算"];
            if (jMath != null)
            {
                var jMathSetting = jMath["MathSetting"];
                if (jMathSetting != null)
                {
                    var jMathChannelItems = jMathSetting["MathChannel"].ToArray();
                    // Math rows are filled by position, limited by the number of existing
                    // Math.Tags entries, and each row's tag index is reset to its position.
                    for (int i = 0; jMathChannelItems != null && (i < jMathChannelItems.Length && i < this.Math.Tags.Count); i++)
                    {
                        var item = this.Math.Tags[i];
                        item.ParseSetting(jMathChannelItems[i]);
                        item.tagInfo.index = (short)i;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an in-memory data source of measured channels plus math channels, sets up a
        /// MathCalculation over it, and checks each non-empty expression. The message lists
        /// one-based row positions; if the rows at tag indexes 0 and 2 fail, it names "1, 3".
        /// </summary>
        public bool CheckMath(out string message)
        {
            var temp = new MathConfig { TagList = this.Math.Tags };
            IDataProvider provider = CreateMeasDataProvider();
            // Ten samples are enough here because only the expressions are checked, not any
            // computed values.
            var dataProvider = CreateFullDataProvider(provider, temp, 10);
            MathCalculation math = new MathCalculation(false);
            math.Setup(this.Math.Tags, new DataProviderAccess(dataProvider), new TLOGCalculation(), new AlarmCalculator(), provider.TagNum);
            List<int> indexList = new List<int>();
            string msg = "";
            bool invalidReference = false;
            object invalidValue = null;
            foreach (var item in this.Math.Tags)
            {
                // Empty expressions are skipped, matching the rule in ConvertToData that unused
                // math rows are not exported.
                if (item.expression.Length > 0 && !math.ValidMathExpression(item.expression,
                    ref msg, ref invalidReference, ref invalidValue))
                {
                    indexList.Add(item.tagInfo.index + 1);
                }
            }
            bool valid = (indexList.Count == 0);
            if(!valid)
            {
                message = string.Format("运算通道设定页里面，第{0}运算的运算式错误，请检查后再试。",
                     string.Join(", ", indexList));
            }
            else
            {
                message = ""; 
            }
            
            return valid;
        }

        /// <summary>
        /// An empty or null script counts as valid. Otherwise it must compile and yield an
        /// ITestScript. A compile exception shows an error dialog and returns false. In every path
        /// the message out value is left empty.
        /// </summary>
        public bool CheckScript(string script, out string message)
        {
            bool valid = false;
            message = "";

            ITestScript testScript = null;
            try
            {
                if (script != null && script.Length > 0)
                {
                    Assembly asm = RunScriptTool.CompileCode(new string[] { script });
                    if (asm != null)
                    {
                        testScript = RunScriptTool.MakeTestScriptInterface(asm);
                    }
                    valid = (testScript != null);
                }
                else
                {
                    //没有脚本,是合法的
                    valid = true;
                }
            }
            catch (Exception ex)
            {
                testScript = null;
                valid = false;
                MessageDialog.ShowError(Application.Current.MainWindow, 
                    string.Format("测试脚本设定页里面，输入的脚本有错误，请修改后再试。详情：{0}",  ex.Message));
            }

            return valid;
        }

        /// <summary>
        /// Looks only in the first project of the configuration, found through its "名称" field
        /// rather than its key.
        /// </summary>
        public bool IsTestExisted(string name)
        {
            bool result = false;

            JToken project = GetProject(0);
            if (project != null)
            {
                result = (GetTest(this.GetProjectName(project), name) != null);
            }

            return result;
        }

        /// <summary>
        /// Writes into the first project's "试验" object under the test name, so an existing test
        /// with that name is replaced. The change stays in memory until SaveConfig.
        /// </summary>
        public void AppendTest(TestTypeData data)
        {
            var project = GetProject(0);
            ((JObject)project["试验"])[data.名称] = JObject.FromObject(data);
        }

        bool IsParamValid(TestParamItem item)
        {
            // A parameter row counts as used once it has a name; value and unit may be empty.
            return !string.IsNullOrEmpty(item.ParamName);
        }

        bool IsMetricValid(TestMetricItem item)
        {
            // A metric needs a name, formula text, and a formula object with a non-empty
            // expression and at least one parameter; failing any of these drops it from export.
            IFormula f = item.TestCheckCondition;
            return !string.IsNullOrEmpty(item.Name)
                && !string.IsNullOrEmpty(item.TestFormula)
                && f != null
                && !string.IsNullOrEmpty(f.FormulaExpression)
                && f.paramList != null
                && f.paramList.Count > 0;
        }

        /// <summary>
        /// 根据通道信息，从服务器数据模型，找到对应的通道数据。
        /// </summary>
        private static void FindDeviceChannel(IServerDataModel serverDataModel, 
            InitChSetting chSetting, out  DeviceChannelSetting devCh)
        {
            // devCh stays null when no device or no channel matches; callers test for null.
            devCh = null;
            DeviceSetting dev = null;
            if (chSetting.deviceName.Length > 0)
            {
                // The first device with this exact name wins if several share it.
                dev = serverDataModel.DeviceList.Where(d => d.Name == chSetting.deviceName).FirstOrDefault();
            }
            else
            {
                //如果没有配置通道使用的设备名字，则可能是旧版本的设定文件，根据设备类型选择设备。
                dev = serverDataModel.DeviceList.Where(d => DeviceHelper.GetDeviceTypeName(int.Parse(d.DeviceType)) == chSetting.deviceType).FirstOrDefault();
            }
            if (dev != null)
            {
                if (chSetting.chNo.Length > 0)
                {
                    // Channel numbers are compared as strings, so "5" matches channel 5 but "05"
                    // does not.
                    devCh = dev.Channels.Where(c => c.Channel.no.ToString() == chSetting.chNo).FirstOrDefault();
                }
                else
                {
                    //如果没有配置通道编号，则可能是旧版本的设定文件，根据通道注释choose设备通道。
                    devCh = dev.Channels.Where(c => c.Channel.tagComment == chSetting.chName).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// 复制试验数据模板。
        /// </summary>
        bool CopyTemplateFile()
        {
            // Returns false only if creating the folder or copying throws; a missing source still
            // returns true.
            bool copied = false;
            var shortName = System.IO.Path.GetFileName(TestReportTemplatePath);
            var dest = GetTemplatePath(shortName);
            var debugPath = System.IO.Path.GetDirectoryName(dest);
            try
            {
                // The report folder for the project may not exist yet, so it is created before
                // copying.
                if (!Directory.Exists(debugPath))
                {
                    Directory.CreateDirectory(debugPath);
                }
                // Skipping when source and destination are the same path avoids copying a file
                // onto itself after a load-then-save round trip.
                if (TestReportTemplatePath != dest && File.Exists(TestReportTemplatePath))
                {
                    File.Copy(TestReportTemplatePath, dest, true);
                }

                copied = true;
            }
            catch
            {

            }
            return copied;
        }

        public string MakeCustomizedMonitor(string fileName)
        {
            // Gives <root>\Script\<fileName>, the same folder that holds the test scripts.
            return System.IO.Path.Combine(GetRootPath(), "Script", fileName);
        }

        /// <summary>
        /// 复制用户设定的监视面板文件。
        /// </summary>
        bool CopyCustomizeMonitorFile()
        {
            bool copied = false;
            var shortName = System.IO.Path.GetFileName(CustomizedMonitorPath);
            var dest = MakeCustomizedMonitor(shortName);
            try
            {                
                // Same rules as the template copy: no copy when the file is already in place or
                // missing, and the existing target is overwritten.
                if (CustomizedMonitorPath != dest && File.Exists(CustomizedMonitorPath))
                {
                    File.Copy(CustomizedMonitorPath, dest, true);
                }

                copied = true;
            }
            catch
            {

            }
            return copied;
        }

        public string MakeCustomizedDisplay(string fileName)
        {
            // Display files share the Script folder with monitor panels, so two files with the
            // same name overwrite each other.
            return System.IO.Path.Combine(GetRootPath(), "Script", fileName);
        }

        /// <summary>
        /// 复制用户设定的显示设定文件。
        /// </summary>
        bool CopyCustomizeDisplayFile()
        {
            bool copied = false;
            var shortName = System.IO.Path.GetFileName(CustomizedDisplayPath);
            var dest = MakeCustomizedDisplay(shortName);
            try
            {
                // Exceptions are swallowed; the false result is the only sign of a failed copy.
                if (CustomizedDisplayPath != dest && File.Exists(CustomizedDisplayPath))
                {
                    File.Copy(CustomizedDisplayPath, dest, true);
                }

                copied = true;
            }
            catch
            {

            }
            return copied;
        }

        /// <summary>
        /// Flattens every group's channels into one tag list in group order. A tag is kept only if
        /// both its device and its channel are still found on the server. Indexes run 0, 1, 2 and
        /// so on across all groups.
        /// </summary>
        IDataProvider CreateMeasDataProvider()
        {
            List<TagInfo> tags = new List<TagInfo>();

            foreach (var group in this.Test.Groups)
            {
                foreach (var ch in group.Channels)
                {
                    DeviceChannelSetting chSetting = null;
                    if (ch.Terminal != null)
                    {
                        chSetting = ch.Terminal.Channel;
                    }
                    else
                    {
                        chSetting = ch.Channel;
                    }

                    var device = serverDataModel.DeviceList.Where(dev => dev.ID == chSetting.DevID).FirstOrDefault();
                    if (device != null)
                    {
                        var channel = device.Channels.Where(c => c.ID == chSetting.ID).FirstOrDefault();
                        if (channel != null)
                        {
                            var tag = new TagInfo
                            {
                                index = (short)tags.Count,
                                tagNo = chSetting.Channel.tagNo,
                                tagComment = ch.Name,
                                channelInfo = channel.Channel,
                                decimalPoint = (short)channel.Channel.decimalPoint,
                                devIndex = 0,//计算用的设备编号设置为0
                                devChNo = 0,//计算用的通道编号设置为0
                                dataType = 1028
                            };
                            tags.Add(tag);
                        }
                    }
                }
            }

            IDataProvider provider = new MemDataProvider(tags, 0, System.DateTime.Now, 1.0, 10000, true, false);
            return provider;
        }

        IDataProvider CreateFullDataProvider(IDataProvider provider, MathConfig config,
            int maxDataNum)
        {
            // Measured tags are cloned first, so the counter i ends at the measured count and math
            // tags are numbered after them.
            List<TagInfo> tags = new List<TagInfo>();
            int i = 0;
            foreach (var tag in provider.Tags)
            {
                tags.Add(tag.Clone() as TagInfo);
                i++;
            }

            int j = 1;
            foreach (var math in config.TagList)
            {
                if (math.expression.Length > 0)
                {
                    var tag = math.tagInfo.Clone() as TagInfo;
                    tag.index = (short)i;
                    // Math tags get synthetic channel numbers 0x40000000 plus a running count from
                    // 1. With 3 measured tags and two math rows, they get indexes 3 and 4 and
                    // numbers 0x40000001 and 0x40000002.
                    tag.devChNo = 0x40000000 + j++;
                    tag.channelInfo.no = tag.devChNo;
                    tags.Add(tag);
                    i++;
                }
            }
            bool data_exist = true;
            // With no measured tags there is no channel 0 to ask, so data is assumed to exist.
            if (provider.Tags.Count > 0)
            {
                data_exist = provider.GetChannel(0).DataStatusExist;
            }

            IDataProvider dataProvider = new MemDataProvider(tags, provider.OriginNo, provider.OriginTime, provider.Interval, maxDataNum, data_exist, false);
            return dataProvider;
        }

        #region 主程序目录和临时文件目录
        public string GetRootPath()
        {
            // Uses the folder of the running executable, not the current working directory, so
            // paths hold whatever directory the program was started from.
            var root = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            return root;
        }

        public string GetScriptPath()
        {
            return GetRootPath() + "\\" + TestScriptName;
        }

        public string GetTemplatePath(string fileName)
        {
            // For ProjectName "P1" and file "r.xlsx" this gives <root>\template\P1\report\r.xlsx.
            string path = GetRootPath() + "\\template\\" + ProjectName + "\\report\\" + fileName;
            return path;
        }
        #endregion

        #region 测试配置文件读写

        /// <summary>
        /// Fills the static configJObject that every instance and every static lookup share. If
        /// reading or parsing throws, the previous configuration stays in place and false is
        /// returned.
        /// </summary>
        public bool LoadConfig()
        {
            bool bOK = false;
            try
            {
                // Resolved against the executable's folder, the same place SaveConfig writes to.
                configJObject = JObject.Parse(File.ReadAllText(Path.Combine(GetRootPath(),configFileName)));
                bOK = (configJObject != null);
            }
            catch
            {
                bOK = false;
            }
            return bOK;
        }

        public bool SaveConfig()
        {
            bool bOK = false;
            try
            {
                // Builds the same path as GetRootPath plus the config file name, so save and load
                // touch one file.
                var file=System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\" +configFileName;

                string text = configJObject.ToString();
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(file, text, Encoding.UTF8);
                bOK = true;
            }
            catch
            {
                bOK = false;
            }
            return bOK;
        }

        /// <summary>
        /// Finds the project by its key under "项目设置" and confirms the test exists before removing
        /// anything. Returns false when either is missing.
        /// </summary>
        public bool DeleteTestType(string projectName, string testName)
        {
            bool result = false;
            var project = GetProject(projectName);
            if (project != null)
            {
                var test = GetTest(projectName, testName);
                if (test != null)
                {
                    ((JToken)project["试验"][testName].Parent).Remove();
                    result = true;
                }                
            }
            return result;
        }

        public static int GetProjectNum()
        {
            /*获取项目数量*/
            return configJObject["项目设置"].Children().Count();
        }

        public static JToken GetProject(int projectIndex)
        {
            /*获取项目数据*/
            return configJObject["项目设置"].ToList()[projectIndex].First;
        }

        public static JToken GetProject(string projectName)
        {
            /*获取项目数据*/
            return configJObject["项目设置"][projectName];
        }

        public static string GetProjectName(int projectIndex)
        {
            // Returns the property key, which can differ from the "名称" field that the JToken
            // overload returns.
            return ((JProperty)configJObject["项目设置"].ToList()[projectIndex]).Name;
        }

        public string GetProjectName(JToken project)
        {
            return (string)project["名称"];
        }

        public static int GetTestNum(JToken project)
        {
            /*获取试验数量*/
            return project["试验"].Children().Count();
        }

        public static JToken GetTest(JToken project, int testIndex)
        {
            /*获取试验数据*/
            return project["试验"].ToList()[testIndex].First;
        }

        /// <summary>
        /// Finds the first project whose key matches, then the first test whose "名称" field matches,
        /// and returns null if either search fails.
        /// </summary>
        public static JToken GetTest(string projectName, string testName)
        {
            int num = GetProjectNum();
            JToken project = null;
            JToken test = null;
            for (int i = 0; i < num && project == null; i++)
            {
                if (GetProjectName(i) == projectName)
                {
                    project = GetProject(i);
                }
            }
            if (project != null)
            {
                int numTest = GetTestNum(project);
                for (int i = 0; i < numTest && test == null; i++)
                {
                    if ((string)GetTest(project, i)["名称"] == testName)
                    {
                        test = GetTest(project, i);
                    }
                }
            }
            return test;
        }
        #endregion

        #region INotifyPropertyChanged接口的实现
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null, so the check turns the call into a no-op.
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        /// <summary>
        /// 配置文件相对路径，相对于应用程序当前目录。
        /// </summary>
        static string configFileName = "DAQTest.json";
        /// <summary>
        /// 测试配置数据。
        /// </summary>
        static JObject configJObject = null;
        /// <summary>
        /// 小数位可选项列表。
        /// </summary>
        public static List<NameValuePair<short>> DeciPosItems = new List<NameValuePair<short>>
        {
            new NameValuePair<short>("0", 0),
            new NameValuePair<short>("1", 1),
            new NameValuePair<short>("2", 2),
            new NameValuePair<short>("3", 3),
            new NameValuePair<short>("4", 4),
            new NameValuePair<short>("5", 5),
            new NameValuePair<short>("6", 6)
        };
    }
    }
