/*
 * Edits the settings of a DORVOVIK trend test in a panel that a host drives through IWorkPanel.
 * Setup must run before Open, because it builds the data model that Open, OnSave and Close read.
 * Open fetches the test setting from the test service. When the class name matches, it wraps the
 * setting in DORVOVIKTrendTestSetting, then hands the setting to the basic and channel setting
 * panels. OnSave lets those panels finish writing into that shared setting object, then adds or
 * updates it on the server depending on the mode. A failed load asks the host to close the panel;
 * a failed save shows an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for WorkPanelDORVOVIKTrendTest.xaml
    /// </summary>
    public partial class WorkPanelDORVOVIKTrendTest : UserControl, IWorkPanel
    {
        private WorkPanelDORVOVIKTrendTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        /// <summary>
        /// This is the setting object shared with both child panels and sent to the server on save.
        /// </summary>
        private TestSetting setting;
        /// <summary>
        /// Stays null unless the loaded setting's class is DORVOVIKTrendTestSetting.
        /// </summary>
        private DORVOVIKTrendTestSetting tsSetting;

        public WorkPanelDORVOVIKTrendTest()
        {
            InitializeComponent();
            // The OK button is enabled only while the basic panel reports a valid test name.
            basicSettingPanel.TestNameValidChangedEvent += new ValidChangedEventHandler((valid) => btnOK.IsEnabled = valid);
        }

        #region - IWorkPanel -

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Stays empty for any node that is not a TestNode.
            string ownerName = "";
            // The owner name is looked up for test nodes only.
            if (node is TestNode)
            {
                ownerName = serverDataModel.GetUserName(((TestNode)node).OwnerID);
            }

            dataModel = new WorkPanelDORVOVIKTrendTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
        }

        /// <summary>
        /// 开始引导, 初始化
        /// </summary>
        public void Open()
        {
            // LoadSetting has already shown the error. The panel asks its host to close and sets
            // up neither child panel.
            if (!LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting))
            {
                if (panelEvent != null) panelEvent(this, WorkPanelEventType.Close, null);
                return;
            }

            ObservableCollection<TestParamItem> paramSource = null;
            // Only the DORVOVIK trend subclass has extra parameters. For any other class paramSource
            // stays null.
            if (setting.ClassName == "DORVOVIKTrendTestSetting")
            {
                tsSetting = new DORVOVIKTrendTestSetting(setting);
                paramSource = tsSetting.paramSource;
                // setting is replaced by the wrapper's Setting, so the child panels and OnSave
                // work on the object the wrapper holds.
                setting = tsSetting.Setting;
            }

            // 设置基本信息和参数调整界面
            basicSettingPanel.Setup(dataModel.ServerDataModel, setting, dataModel.PanelMode, false, paramSource);

            // 设置通道配置界面
            channelSettingPanel.Setup(setting.Groups.Count, dataModel.ServerDataModel, setting, dataModel.PanelMode, "");
        }

        /// <summary>
        /// 结束引导
        /// </summary>
        public void Close()
        {
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                // Only Edit and View modes send CloseTest; Create mode skips the server call.
                TestServiceExecutor.Execute((client) => client.CloseTest(dataModel.Node.ID));
            }
        }

        /// <summary>
        /// 判断节点类型是否被支持
        /// </summary>
        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == (long)NodeType.Test;
        }

        /// <summary>
        /// 判断工作模式是否被支持
        /// </summary>
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Create ||
                mode == WorkPanelMode.Edit ||
                mode == WorkPanelMode.View;
        }

        /// <summary>
        /// 判断测试子类型是否被支持
        /// </summary>
        public bool IsSupportedSubType(string subType)
        {
            // This is the same class name that Open checks before building the trend wrapper.
            return subType == "DORVOVIKTrendTestSetting";
        }

        public bool CanClose()
        {
            return true;
        }

        #endregion

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null) panelEvent(this, WorkPanelEventType.Close, null);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Both child panels finish before the extra data is stored and before setting is sent.
            // Open gave them this same setting object.
            basicSettingPanel.Finish();
			channelSettingPanel.Finish();

            if (tsSetting != null) tsSetting.StoreExtData();

            // In Create mode, AddTest's out value replaces -1 and becomes the node's ID, so the
            // host receives the new ID with CreateSave.
            long testID = -1;
            ErrorCode error = TestServiceExecutor.Execute((client) =>
            {
                // View mode matches no case, so the lambda makes no server call.
                switch (dataModel.PanelMode)
                {
                    case WorkPanelMode.Create:
                        client.AddTest(setting, out testID);
                        dataModel.Node.ID = testID;
                        break;
                    case WorkPanelMode.Edit:
                        client.UpdateTest(setting);
                        break;
                }
            });

            if (error == ErrorCode.SUCCESS)
            {
                if (panelEvent != null) panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
            }
            else
                MessageDialog.ShowError(Application.Current.MainWindow, error, Name);
        }

        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;
            ErrorCode error = TestServiceExecutor.Execute((client) =>
            {
                // The result goes into a local because a lambda cannot capture the out parameter
                // testSetting.
                client.OpenTest(testID, testType, out setting);
            });

            if (error == ErrorCode.SUCCESS)
            {
                testSetting = setting;
            }
            else
            {
                // On failure the caller receives null and false, and the error dialog has already
                // been shown.
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, error);
            }

            return error == ErrorCode.SUCCESS;
        }
    }

    class WorkPanelDORVOVIKTrendTestDataModel : WorkPanelDataModel
    {
        public TestSetting Setting
        {
            get
            {
                // Returns null when the node is not a TestSetting.
                return Node as TestSetting;
            }
        }

        public string OwnerName { get; private set; }

        public WorkPanelDORVOVIKTrendTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            // ownerName is empty when Setup received a node that was not a TestNode.
            OwnerName = ownerName;
        }
    }
}
