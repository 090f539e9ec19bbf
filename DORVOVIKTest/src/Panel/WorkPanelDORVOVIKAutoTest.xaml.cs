/*
 * A WPF panel that creates, edits or views one test's settings. Setup stores the server model,
 * node, mode and event callback, and must run before Open, which reads them. Open loads the
 * setting from the test service and, when its class name matches, wraps it to get a parameter
 * source before setting up the basic and channel sub-panels. Saving flushes both sub-panels and
 * any wrapped extra data into the shared setting object, then adds or updates the test and reports
 * the result through the callback.
 */
using MelviRix.Message;
using MelviRix.Test.Logic;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDORVOVIKAutoTest.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WorkPanelDORVOVIKAutoTest : UserControl, IWorkPanel
    {
        private WorkPanelDORVOVIKAutoTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        private MelviRix.Test.Base.TestSetting setting;
        /// <summary>
        /// Stays null unless the loaded setting's class name matches, so OnSave checks it before
        /// storing extra data.
        /// </summary>
        private DORVOVIKAutoTestSetting tsSetting;

        public WorkPanelDORVOVIKAutoTest()
        {
            InitializeComponent();

            // The OK button is enabled only while the basic panel reports a valid test name.
            basicSettingPanel.TestNameValidChangedEvent += (valid) => { btnOK.IsEnabled = valid; };
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            string ownerName = "";
            // The owner name is looked up for test nodes only.
            if (node is TestNode)
            {
                // The cast holds because the type was checked just above; other node types keep an
                // empty owner name.
                ownerName = serverDataModel.GetUserName(((TestNode)node).OwnerID);
            }

            dataModel = new WorkPanelDORVOVIKAutoTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
        }

        // 패널 Open/Close
        public void Open()
        {
            // 데이터 로딩 
            if (!LoadSetting(dataModel.Node.ID, dataModel.Node.Type, out setting))
            {
                // 로딩 실패시 패널 닫기
                if (panelEvent != null)
                    panelEvent(this, WorkPanelEventType.Close, null);

                // The setting is null here, so the sub-panels are never set up.
                return;
            }

            ObservableCollection<TestParamItem> source = null;
            if (setting.ClassName == "DORVOVIKAutoTestSetting")
            {
                tsSetting = new DORVOVIKAutoTestSetting(setting);
                source = tsSetting.paramSource;
                // The field is replaced by the wrapper's setting, so the sub-panels and the later
                // save work on the object the wrapper stores its data into.
                setting = tsSetting.Setting;
            }

            // TaskPanel 초기화
            basicSettingPanel.Setup(dataModel.ServerDataModel, setting, dataModel.PanelMode, false, source);
            ((TestChannelSettingPanel)channelSettingPanel).Setup(setting.Groups.Count, dataModel.ServerDataModel, setting, dataModel.PanelMode, "");
        }

        public void Close()
        {
            // 열어본 경우 데이터 File 닫기
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                // In create mode no existing test was opened, so there is nothing to close.
                TestServiceExecutor.Execute(client => client.CloseTest(dataModel.Node.ID));
            }
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return nodeType == 17L;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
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
            return subType == "DORVOVIKAutoTestSetting"; 
        }

        public bool CanClose()
        {
            // Always false, whatever the panel's state.
            return false;
        }

        // Close
        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
                panelEvent(this, WorkPanelEventType.Close, null);
        }

        // Save
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Both sub-panels must write their edits into the setting before it is sent, or the
            // save would miss them.
            basicSettingPanel.Finish();
            ((TestChannelSettingPanel)channelSettingPanel).Finish();

            if (tsSetting != null)
                tsSetting.StoreExtData();

            // Keeps -1 unless AddTest assigns a new ID through its out parameter.
            long testID = -1;

            // 신규 저장 
            var result = TestServiceExecutor.Execute(client =>
                {
                    if (dataModel.PanelMode == WorkPanelMode.Create)
                    {
                        client.AddTest(setting, out testID);
                        // The new ID is written back so the CreateSave event carries the node with
                        // its server ID.
                        dataModel.Node.ID = testID;
                    }
                    else if (dataModel.PanelMode == WorkPanelMode.Edit)
                    {
                        client.UpdateTest(setting);
                    }
                });

            if (result == ErrorCode.OK)
            {
                if (panelEvent != null)
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave, dataModel.Node);
            }
            else
            {
                // On failure the error is shown and the panel stays open.
                MessageDialog.ShowError(Application.Current.MainWindow, result, Name);
            }
        }

        private bool LoadSetting(long testID, long testType, out MelviRix.Test.Base.TestSetting testSetting)
        {
            // A local is needed because a lambda cannot capture the out parameter; on failure the
            // caller gets null and the error is shown.
            MelviRix.Test.Base.TestSetting setting = null;
            var result = TestServiceExecutor.Execute(client => client.OpenTest(testID, testType, out setting));
            if (result == ErrorCode.OK)
            {
                testSetting = setting;
            }
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, result);
            }

            return result == ErrorCode.OK;
        }
    }
}
