/*
 * Drives a WPF panel that creates, edits or views a dual-interval acquisition test. Setup builds
 * the data model and binds it. Open then either builds a default setting from the node and a test
 * config file, or loads the stored setting from the test service, and hands it to the basic and
 * channel setting sub-panels and the parameter grid. OnSave gathers their edits into the shared
 * tsSetting, sends an add or an update to the service, and reports the outcome to the host through
 * panelEvent. Setup must run before Open, because Open, Close, OnSave and CreateSetting all read
 * dataModel.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using MelviRix;

using MelviRix.Message;

using MelviRix.Test;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;

using MelviRix.TestServer;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 双周期采集实验
    /// </summary>
    public partial class WorkPanelDualIntervalTest : UserControl, IWorkPanel
    {

        #region 数据
        /// <summary>
        /// Built in Setup from the host's arguments, and also bound as DataContext; it is null
        /// until Setup has run.
        /// </summary>
        private WorkPanelDualIntervalTestDataModel dataModel;
        /// <summary>
        /// Host callback that may be null, so every place that raises it checks it first.
        /// </summary>
        private PanelEventHandler panelEvent;

        /// <summary>
        /// Assigned in Open and later read by OnSave, so both paths work on the same setting object
        /// the sub-panels were set up with.
        /// </summary>
        private DualIntervalTestSetting tsSetting = null;      // 当前配置的实验组（用于保存配置）
        #endregion

        #region 构造析构

        public WorkPanelDualIntervalTest()
        {
            InitializeComponent();

            // The OK button follows the name validity reported by the basic panel, so a save can't
            // start while the test name is invalid.
            basicSettingPanel.TestNameValidChangedEvent += (valid) => 
            {
                btnOK.IsEnabled = valid;
            };
        }
        #endregion

        #region 接口实现

        /* IWorkPanel Interface
            Open
            Close
            Setup
            IsSupportedNodeType 
            IsSupportedPanelMode 
            IsSupportedSubType 
            CanClose 
        */

        /// <summary>
        /// 显示窗体,打开试验时调用
        /// </summary>
        public void Open()
        {
            // Create builds a new setting in memory only; Edit and View load the stored one from
            // the server.
            if (dataModel.PanelMode == WorkPanelMode.Create)
            {      // 创建实验
                tsSetting = CreateSetting(dataModel.Node);
            }
            else
            {                                                   // 进入已有实验
                TestSetting ts = null;

                // The panel asks the host to close it when loading fails, returns nothing, or
                // returns a setting of another class; on a service failure LoadSetting has already
                // shown the error dialog.
                if (LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out ts) == false || ts == null || ts.ClassName != "DualIntervalTestSetting")
                {
                    if (this.panelEvent != null)
                        this.panelEvent(this, WorkPanelEventType.Close, null);

                    return;
                }
                // Wraps the generic loaded setting in the dual-interval type so the rest of Open
                // can use paramSource and Setting.
                tsSetting = new DualIntervalTestSetting(ts);
            }

            basicSettingPanel.Setup(dataModel.ServerDataModel, tsSetting, dataModel.PanelMode, dataModel.Node.OrderNo);
            // The channel panel receives tsSetting.Setting, the same object OnSave later completes
            // and sends.
            channelSettingPanel.Setup(2, dataModel.ServerDataModel, tsSetting.Setting, dataModel.PanelMode
                , "测量组");
            var source= tsSetting.paramSource;
            if (source != null)
            {
                paramGrid.ItemsSource = source;
                // The parameter tab is shown only when there is at least one parameter; a null
                // source also hides it.
                tabItemTestParam.Visibility = source.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                tabItemTestParam.Visibility = System.Windows.Visibility.Collapsed;

            }
            // Each open starts on the first tab, whatever tab was selected before.
            tabCtrlItem.SelectedIndex = 0;
            // Runs last, once the grid has its source, so its read-only state applies to the bound
            // parameters.
            SetFrameEnable(dataModel.PanelMode, tsSetting.Setting);
        }


        /// <summary>
        /// 关闭打开该窗口所采取的动作，如结束连接，删除窗口等
        /// </summary>
        public void Close()
        {
            // Only an existing test was opened on the server through OpenTest, so only that case
            // is closed; a panel in Create mode has nothing to close.
            if (dataModel.PanelMode != WorkPanelMode.Create)
                TestServiceExecutor.Execute(client => client.CloseTest(dataModel.Node.ID));
        }

        /// <summary>
        /// 配置窗口，在构造函数后调用
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, MelviRix.Test.Base.Node node, List<MelviRix.Test.Base.Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            // The owner name is looked up only for a TestNode; any other node leaves it empty.
            if (node as TestNode != null)
            {
                long ownerID = ((TestNode)node).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }

            dataModel = new WorkPanelDualIntervalTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;

            this.DataContext = dataModel;           // 必须在注册上面两个参数后再绑定数据
        }

        /// <summary>
        /// 窗口是否支持特定的节点类型
        /// </summary>
        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)NodeType.Test;
        }


        /// <summary>
        /// 窗口是否支持特定的操作模式
        /// </summary>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // These three modes are exactly the ones Open and SetFrameEnable distinguish.
            return mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View;
        }

        /// <summary>
        /// 窗口是否支持特定的子类型
        /// </summary>
        public bool IsSupportedSubType(string subType)
        {
            return subType == "DualIntervalTestSetting";
        }

        /// <summary>
        /// 窗口是否允许关闭，如果窗口可以关闭，保存数据
        /// </summary>
        public bool CanClose()
        {
            // Returns true without saving anything; data reaches the server only through OnSave.
            return true;
        }

        #endregion

        #region 事件响应

        // 关闭面板
        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (this.panelEvent != null)
                this.panelEvent(this, WorkPanelEventType.Close, null);
        }

        // 保存配置
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // The sub-panels and the grid flush pending edits into tsSetting first, so
            // StoreExtData and GetCompleteSetting see them; without CommitEdit a cell still being
            // edited would be left out.
            basicSettingPanel.Finish();
            channelSettingPanel.Finish();
            paramGrid.CommitEdit();

            if (tsSetting != null)
            {
                tsSetting.StoreExtData();
            }


            // Filled only by AddTest in Create mode; the Edit path doesn't read it.
            long testID = -1;

            ErrorCode error = TestServiceExecutor.Execute(client =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {                       // 创建实验
                    // Only on create, the test name is joined to the prefix taken from InnerName
                    // right before AddTest, so the stored value carries both the prefix and the
                    // name as the user finally entered it, also when a failed save is retried.
                    string[] splitRst = TestSetting.SplitSettingParam(((TestNode)dataModel.Node).InnerName);
                    // For example, an InnerName split into ["P","x","y"] gives Ext05 = Join(["P",
                    // current Name]); an empty split gives Join(["", Name]).
                    tsSetting.Setting.Ext05 = TestSetting.JoinSettingParam(new string[] { splitRst.Length == 0 ? "" : splitRst[0], tsSetting.Setting.Name });                    
                    client.AddTest(tsSetting.GetCompleteSetting(), out testID);
                    // AddTest fills testID; the node takes this ID so the AddNode
                    // event raised below refers to the server's new test. If the call fails the
                    // node keeps its old ID, because the event is only raised on OK.
                    dataModel.Node.ID = testID;     // 更新 nodeID
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {           // 编辑实验
                    TestSetting ts = tsSetting.GetCompleteSetting();

                    ts.DeviceIDs = "";
                    client.UpdateTest(ts);
                }
            });

            // The host gets CreateSave in Create mode and EditSave otherwise, together with the
            // node, which in Create mode now carries the new ID.
            if (error == ErrorCode.OK)
            {       // 保存成功，更新导航视图                   
                if (panelEvent != null)
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
            }
            else
            {
                // On failure the panel stays open with its edits, so the user can correct them and
                // press OK again.
                MessageDialog.ShowError(Application.Current.MainWindow, error, this.Name);
            }
        }
        #endregion


        #region private
        /// <summary>
        /// 创建默认实验组
        /// </summary>
        private DualIntervalTestSetting CreateSetting(Node node)
        {
            // InnerName is split into parts: the first becomes the Ext05 prefix, and the second
            // and third are joined again into InnerName.
            string[] splitRst = TestSetting.SplitSettingParam(((TestNode)node).InnerName);
            DualIntervalTestSetting testSetting = new DualIntervalTestSetting();
            
            // 测试配置的信息在 Setting 对象中
            testSetting.Setting.Type = (long)NodeType.Test;
            testSetting.Setting.ParentID = node.ParentID;          
            testSetting.Setting.ParentType = node.ParentType;          
            testSetting.Setting.DisplayName = "";
            testSetting.Setting.Name = node.Name;
            testSetting.Setting.CreateTime = DateTime.Now;
            testSetting.Setting.UpdateTime = DateTime.Now;
            // Owner and Tester come from the logged-in user held by the server data model.
            testSetting.Setting.OwnerID = dataModel.ServerDataModel.CurrentUser.ID;
            testSetting.Setting.Category = "";
            testSetting.Setting.ProductName = "";
            testSetting.Setting.ProductType = "";
            testSetting.Setting.ProductCategory = "";
            testSetting.Setting.SampleNo = "";
            testSetting.Setting.ProductNo = "";
            testSetting.Setting.FileNo = "";
            testSetting.Setting.ProjectNo = "";
            testSetting.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
            testSetting.Setting.Confirmor = "";
            testSetting.Setting.StartTime = DateTime.MinValue;
            testSetting.Setting.EndTime = DateTime.MinValue;
            testSetting.Setting.Comment = "";
            testSetting.Setting.Interval = SystemSetting.Setting.DefaultInterval;
            testSetting.Setting.Status = TestRunStatus.Created;
            testSetting.Setting.ClassName = "DualIntervalTestSetting";
            // Example: a split of ["P","x","y"] gives InnerName = Join(["x","y"]) and Ext05 = "P";
            // a split of only ["P"] gives an empty InnerName and Ext05 = "P".
            testSetting.Setting.InnerName = splitRst.Length>2 ? TestSetting.JoinSettingParam(new string[] { splitRst[1], splitRst[2] }) : "";
            testSetting.Setting.AccessableUserIDs.Add(User.AllUserID);
            testSetting.Setting.Ext05 = splitRst.Length == 0 ? "" : splitRst[0];
            // A new test gets exactly one group, which the loop below names 测量组1.
            testSetting.Setting.Groups.Add(new TestGroupSetting());
            

            for (int i = 0; i < testSetting.Setting.Groups.Count; i++)
                testSetting.Setting.Groups[i].Name = string.Format("测量组{0}", i + 1);

            // Metrics and parameters come from this config entry; if the entry or its init data is
            // missing, both lists stay as the constructor left them.
            JToken temp = TestConfigFile.GetTest("温升项目", "双周期采集试验");
            if (temp != null)
            {
                JToken initData = TestConfigFile.GetTestInitData(temp);
                if (initData != null)
                {
                    // Both the "指标" and "参数" keys are expected in initData; each entry becomes one
                    // metric or one parameter row, in file order.
                    JToken[] indexArray = initData["指标"].ToArray();
                    JToken[] paramArray = initData["参数"].ToArray();
                    for (int i = 0; i < indexArray.Count(); i ++)
                    {
                        JToken jItem = indexArray[i];
                        // The factory may return null, and then the metric gets an empty
                        // TestFormula and a null check condition.
                        IFormula formula = Logic.CustomFormula.FormulaFactory.CreateFormula(jItem);
                        List<string> paramNames = new List<string>();
                        // "参数初值" is optional; when it is absent the metric has an empty parameter
                        // name list, otherwise each element's string form is kept in order.
                        JToken temp2 = jItem["参数初值"];
                        if (temp2 != null)
                        {
                            JArray paramIndexArray = temp2.ToObject<JArray>();
                            foreach (var item in paramIndexArray)
                            {
                                paramNames.Add(item.ToString());
                            }
                        }
                        TestMetricItem jMetrixItem = new TestMetricItem()
                        {
                            Name = jItem["名字"].Value<string>(),
                            Comment = jItem["注释"].Value<string>(),
                            Unit = jItem["单位"].Value<string>(),
                            DeciPos = jItem["小数点"].Value<short>(),
                            MeasureValue = "",
                            FormulaParamNames = paramNames,
                            TestCheckCondition = formula,
                            TestFormula = formula != null ? formula.FormulaExpression : ""
                        };
                        // Metrics go to dataSource, while parameters go to paramSource, the list
                        // Open binds to the grid.
                        testSetting.dataSource.Add(jMetrixItem);
                    }
                    for (int i = 0; i < paramArray.Count(); i++)
                    {
                        JToken jItem = paramArray[i];
                        TestParamItem jParamItem = new TestParamItem
                        {
                            ParamName = jItem["名字"].Value<string>(),
                            ParamValue = jItem["值"].Value<string>(),
                            ParamUnit = jItem["单位"].Value<string>()
                        };
                        testSetting.paramSource.Add(jParamItem);
                    }
                }
            }
            // Every newly created test starts with this DualInterval value of 1.0.
            testSetting.DualInterval = 1.0;
            return testSetting;
        }

        //从数据库读取实验组配置信息, 返回读取结果
        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;

            // OpenTest fills setting through its out parameter inside the service call.
            ErrorCode error = TestServiceExecutor.Execute(client => client.OpenTest(testID, testType, out setting));

            // On failure the out value is null and an error dialog is shown, so the caller only
            // has to close the panel.
            if (error == ErrorCode.OK)
                testSetting = setting;
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, error);
            }

            return error == ErrorCode.OK;
        }

        //获取配置的设备ID列表
        private string MakeUsedDeviceIDStr(TestSetting setting)
        {
            List<long> usedDeviceIDs = new List<long>();
            string deviceUsedStr = "";

            // Collects distinct device IDs in first-seen order across all groups; a group whose
            // Channels is null or empty is skipped.
            foreach (TestGroupSetting gs in setting.Groups)
            {
                if (gs.Channels != null && gs.Channels.Count > 0)
                {
                    foreach (TestChannelSetting cs in gs.Channels)
                    {
                        if (!usedDeviceIDs.Contains(cs.DevID))
                            usedDeviceIDs.Add(cs.DevID);
                    }
                }
            }

            foreach (long id in usedDeviceIDs)
            {
                // Each ID is written with a leading space and a trailing comma, so IDs 3 and 7
                // give " 3, 7,", and no devices gives "".
                deviceUsedStr = deviceUsedStr + " " + id.ToString() + ",";
            }
            return deviceUsedStr;
        }

        //根据模式设置界面可编辑性
        private void SetFrameEnable(WorkPanelMode panelMode, TestSetting setting)
        {
            // Editing is allowed only in Create or Edit and only while the test is not finished,
            // so View mode and finished tests get a read-only grid.
            bool editable = (panelMode == WorkPanelMode.Create || panelMode == WorkPanelMode.Edit) && !TestRunnerStatusHelper.IsTestFinished(setting.Status);
            paramGrid.IsReadOnly = !editable;
        }

        //判断是否存在没有通道的试验组
        private bool IsEmptyGroupChannel(TestSetting setting)
        {
            // Returns true at the first group with no channels; a null setting, or a setting with
            // no groups, gives false.
            bool isEmptyGroup = false;
            if (setting != null)
            {
                foreach (TestGroupSetting gs in setting.Groups)
                {
                    if (gs.Channels.Count <= 0)
                    {
                        isEmptyGroup = true;
                        break;
                    }
                }
            }
            return isEmptyGroup;
        }
        #endregion

    }

    internal class WorkPanelDualIntervalTestDataModel : WorkPanelDataModel
    {
        /// <summary>
        /// Reads Node through an as cast, so it is null when the node is not a TestSetting.
        /// </summary>
        public TestSetting Setting { get { return Node as TestSetting; } }
        public string OwnerName { get; private set; }
        public WorkPanelDualIntervalTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            // The owner name is resolved by the panel's Setup and stored here for binding; node,
            // mode and server model go to the base class.
            OwnerName = ownerName;
        }
    }
}
