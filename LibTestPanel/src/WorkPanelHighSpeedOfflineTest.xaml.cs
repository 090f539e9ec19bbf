/*
 * A WPF panel for creating, editing and viewing a test setting of class
 * HighSpeedOfflineManualTestSetting that is stored on the test server. Setup must run first,
 * because it builds the data model and keeps the panel event callback that later steps use. Open
 * then either builds a new setting from the selected node and the test configuration file, or
 * loads an existing one from the server, and hands the setting and its parameter list to
 * basicSettingPanel. OnSave requires Ext04 to be filled, adds or updates the test through
 * TestServiceExecutor and reports the result through the callback. Close tells the server to close
 * a test that is already stored.
 */
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelHighSpeedOfflineTest.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelHighSpeedOfflineTest : UserControl, IWorkPanel
    {
        /// <summary>
        /// 数据绑定模型
        /// </summary>
        private WorkPanelHighSpeedOfflineTestDataModel dataModel = null;

        /// <summary>
        /// 面板事件
        /// </summary>
        private PanelEventHandler panelEvent = null;

        /// <summary>
        /// 测试设置
        /// </summary>
        private TestSetting setting = null;

        /// <summary>
        /// 高速离线测试设置
        /// </summary>
        private HighSpeedOfflineManualTestSetting hsSetting = null;

        private ObservableCollection<User> userList = new ObservableCollection<User>();

        /// <summary>
        /// Holds Ext04 as it was when Open last ran.
        /// </summary>
        private string oldDataFilePath = "";

        public WorkPanelHighSpeedOfflineTest()
        {
            InitializeComponent();

            // OK is enabled only while the basic setting panel reports a valid test name.
            basicSettingPanel.TestNameValidChangedEvent += (valid) =>
            {
                btnOK.IsEnabled = valid;
            };
        }
        
        /// <summary>
        /// 打开高速离线测试设置
        /// </summary>
        public void Open()
        {
            // Open reads dataModel, so Setup must have been called first; in Create mode nothing
            // is fetched from the server.
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {
                hsSetting = CreateSetting(dataModel.Node);
            }
            else
            {
                // A successful server call can still return a null setting, so both conditions are
                // checked; either failure closes the panel through the callback and skips the rest
                // of Open.
                if (LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting) && setting != null)
                {
                    hsSetting = new HighSpeedOfflineManualTestSetting(setting);
                }
                else
                {
                    if (panelEvent != null)
                    {
                        panelEvent(this, WorkPanelEventType.Close, null);
                    }
                    return;
                }
            }

            ObservableCollection<TestParamItem> paramSource = null;
            paramSource = hsSetting.paramSource;
            // setting is pointed at the wrapped setting, so in Create mode, where it was still
            // null, OnSave sends the same object that hsSetting and the basic panel edit.
            setting = hsSetting.Setting;
            tabCtrlItem.SelectedIndex = 0;

            oldDataFilePath = hsSetting.Setting.Ext04;

            // The parameter list passed here is the one CreateSetting filled from the config file,
            // or the list the wrapper holds for a loaded setting.
            basicSettingPanel.Setup(dataModel.ServerDataModel, setting, dataModel.PanelMode, paramSource);
        }

        /// <summary>
        /// 关闭试验
        /// </summary>
        public void Close()
        {
            // In Create mode the test has not been stored on the server yet, so there is nothing
            // to close there; CloseTest is given the node ID.
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                //通知服务器关闭试验
                TestServiceExecutor.Execute((client) =>
                {
                    client.CloseTest(dataModel.Node.ID);
                });
            }
        }

        /// <summary>
        /// 初始化配置工作面板
        /// </summary>
        /// <param name="node"></param>
        /// <param name="panelEvent"></param>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            // The owner name is looked up only for test nodes; other nodes get an empty name.
            if (node is TestNode)
            {
                long ownerID = (node as TestNode).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            this.dataModel = new WorkPanelHighSpeedOfflineTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            // The data model becomes the binding source for the XAML.
            this.DataContext = this.dataModel;
        }

        /// <summary>
        /// 是否为支持的试验类型
        /// </summary>
        /// <param name="nodeType"></param>
        /// <returns></returns>
        public bool IsSupportedNodeType(long nodeType)
        {
            //高速离线状态监测属于手动设置子类型分区下的，因此其类型值与手动设置的试验类型值相同
            return nodeType == 17;
        }

        /// <summary>
        /// 是否为支持的工作面板模式
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Create, Edit and View are accepted; any other mode returns false.
            switch (mode)
            {
                case WorkPanelMode.Create:
                case WorkPanelMode.Edit:
                case WorkPanelMode.View:
                    return true;
            }
            return false;
        }

        public bool IsSupportedSubType(string subType)
        {
            // Matches the ClassName that CreateSetting writes.
            return subType == "HighSpeedOfflineManualTestSetting";
        }


        /// <summary>
        /// 是否能关闭
        /// </summary>
        /// <returns></returns>
        public bool CanClose()
        {
            //可以关闭
            return true;
        }

        /// <summary>
        /// 点击取消按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                panelEvent.Invoke(this, WorkPanelEventType.Close, null);
            }
        }

        /// <summary>
        /// 点击确定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Finish and StoreExtData run before Ext04 is checked, so the check sees what they
            // have written into the setting.
            basicSettingPanel.Finish();

            if (hsSetting != null)
            {
                hsSetting.StoreExtData();
            }
            ErrorCode err = ErrorCode.Success;
            // Without Ext04 nothing is sent to the server, and an error message is shown instead.
            if (!string.IsNullOrEmpty(hsSetting.Setting.Ext04))
            {
                // err holds the code that TestServiceExecutor returns for the whole server call.
                err = TestServiceExecutor.Execute((client) =>
                {
                    if (dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        long id = -1;
                        // When a test is created, its name is joined into Ext05 after the task
                        // number that CreateSetting took from the node's InnerName.
                        string[] strs = TestSetting.SplitSettingParam((dataModel.Node as TestNode).InnerName);
                        setting.Ext05 = TestSetting.JoinSettingParam(strs.Length > 0 ? strs[0] : "", setting.Name);
                        // AddTest hands back the new test's ID, starting from -1, and that ID
                        // replaces the node's ID so that later edits and Close refer to the stored
                        // test.
                        client.AddTest(setting, out id);

                        // 更新节点ID 
                        dataModel.Node.ID = id;
                    }
                    else if (dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        // In View mode neither branch runs, so no server call is made.
                        client.UpdateTest(setting);
                    }
                });
                //判断是否成功
                if (err == ErrorCode.Success)
                {
                    if (panelEvent != null)
                    {
                        // Create reports CreateSave; any other mode, View included, reports
                        // EditSave, and the node is passed along.
                        panelEvent.Invoke(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
                    }
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, err, Name);
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, "请给试验指定离线的数据文件位置。");
            }
        }

        /// <summary>
        /// 创建高速离线测试设置
        /// </summary>
        /// <param name="node"></param>
        private HighSpeedOfflineManualTestSetting CreateSetting(Node node)
        {
            // InnerName is split into parts: part 0 becomes Ext05, and parts 1 and 2 form the new
            // InnerName. For example, parts [T1, P, Q] give Ext05 T1 and an InnerName joined from
            // P and Q; with fewer than three parts InnerName is empty, and with no parts Ext05 is
            // empty too.
            string[] strs = TestSetting.SplitSettingParam((node as TestNode).InnerName);

            HighSpeedOfflineManualTestSetting hsSetting = new HighSpeedOfflineManualTestSetting();
            //设置通用属性
            hsSetting.Setting.Type = 17;
            hsSetting.Setting.ParentID = node.ParentID;
            hsSetting.Setting.ParentType = node.ParentType;
            hsSetting.Setting.DisplayName = "";
            hsSetting.Setting.Name = node.Name;
            hsSetting.Setting.CreateTime = DateTime.Now;
            hsSetting.Setting.UpdateTime = DateTime.Now;
            // Both the owner and the tester are taken from the current user.
            hsSetting.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;

            //设置扩展属性
            hsSetting.Setting.Category = "";
            hsSetting.Setting.ProductName = "";
            hsSetting.Setting.ProductType = "";
            hsSetting.Setting.ProductCategory = "";
            hsSetting.Setting.SampleNo = "";
            hsSetting.Setting.ProductNo = "";
            hsSetting.Setting.FileNo = "";
            hsSetting.Setting.ProjectNo = "";
            hsSetting.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
            hsSetting.Setting.Confirmor = "";
            // Start and end time begin as DateTime.MinValue.
            hsSetting.Setting.StartTime = DateTime.MinValue;
            hsSetting.Setting.EndTime = DateTime.MinValue;
            hsSetting.Setting.Comment = "";
            // The sampling interval starts at the system-wide default.
            hsSetting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            hsSetting.Setting.Status = TestRunStatus.Created;
            hsSetting.Setting.ClassName = "HighSpeedOfflineManualTestSetting";
            hsSetting.Setting.InnerName = strs.Length > 2 ? TestSetting.JoinSettingParam(strs[1], strs[2]) : "";
            // 填充可访问用户范围，初始可访问所有用户
            hsSetting.Setting.AccessableUserIDs.Add(User.AllUserID);

            // 设置试验所属任务号
            hsSetting.Setting.Ext05 = strs.Length > 0 ? strs[0] : "";

            // Three groups are added and then named Group01, Group02 and Group03, from the D02
            // format of i + 1.
            hsSetting.Setting.Groups.Add(new TestGroupSetting());
            hsSetting.Setting.Groups.Add(new TestGroupSetting());
            hsSetting.Setting.Groups.Add(new TestGroupSetting());
            for (int i = 0; i < hsSetting.Setting.Groups.Count; i++)
            {
                hsSetting.Setting.Groups[i].Name = string.Format("Group{0:D02}", i + 1);
            }

            // Initial metrics and parameters come from a named entry of TestConfigFile; if the
            // entry or its init data is missing, no metric or parameter items are added.
            JToken test = TestConfigFile.GetTest("温升项目", "数据采集试验");
            if (test != null)
            {
                var testDataJson = TestConfigFile.GetTestInitData(test);
                if (testDataJson != null)
                {
                    // The init data is read as two arrays: the first yields TestMetricItem entries
                    // for dataSource, and the second yields TestParamItem entries for paramSource.
                    var metricItems = testDataJson["指标"].ToArray();
                    var paramItems = testDataJson["参数"].ToArray();
                    for (int i = 0; i < metricItems.Count(); i++)
                    {
                        var item = metricItems[i];
                        // The formula object built from the entry serves as the check condition;
                        // when the factory returns null, TestFormula is an empty string.
                        var formulaItem = MelviRix.Test.Logic.CustomFormula.FormulaFactory.CreateFormula(item);
                        List<string> paramsList = new List<string>();
                        // Initial parameter values are optional, and each element is stored as its
                        // string text.
                        var paramsToken = item["参数初值"];
                        if (paramsToken != null)
                        {
                            foreach (var p in paramsToken.ToObject<Newtonsoft.Json.Linq.JArray>())
                            {
                                paramsList.Add(p.ToString());
                            }
                        }
                        // Each metric starts with an empty measured value.
                        TestMetricItem testItem = new TestMetricItem()
                        {
                            Name = item["名字"].Value<string>(),
                            Comment = item["注释"].Value<string>(),
                            Unit = item["单位"].Value<string>(),
                            DeciPos = item["小数点"].Value<short>(),
                            MeasureValue = "",
                            FormulaParamNames = paramsList,
                            TestCheckCondition = formulaItem,
                            TestFormula = formulaItem != null ? formulaItem.FormulaExpression : "",
                        };
                        hsSetting.dataSource.Add(testItem);
                    }
                    for (int i = 0; i < paramItems.Count(); i++)
                    {
                        var item = paramItems[i];
                        TestParamItem testParam = new TestParamItem()
                        {
                            ParamName = item["名字"].Value<string>(),
                            ParamValue = item["值"].Value<string>(),
                            ParamUnit = item["单位"].Value<string>()
                        };
                        hsSetting.paramSource.Add(testParam);
                    }
                }
            }
            return hsSetting;
        }

        /// <summary>
        /// 加载测试配置
        /// </summary>
        /// <param name="testID"></param>
        /// <param name="testSetting"></param>
        /// <returns></returns>
        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            // OpenTest runs through TestServiceExecutor; on failure an error dialog is shown here,
            // so callers only need the return value.
            ErrorCode err = TestServiceExecutor.Execute((client) =>
            {
                client.OpenTest(testID, testType, out setting);
            });
            if (err == ErrorCode.Success)
            {
                testSetting = setting;
            }
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, err);
            }
            return err == ErrorCode.Success;
        }
    }
}
