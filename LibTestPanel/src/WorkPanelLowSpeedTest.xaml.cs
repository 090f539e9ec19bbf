/*
 * Hosts the settings editor for one test, built from a basic settings panel and a channel settings
 * panel. Setup binds the server data model, node and mode. Open, called after Setup, fetches the
 * setting from the server and hands the same object to both panels, passing false as the basic
 * panel's fourth argument. On OK, both panels write back into that setting, and the test is then
 * added in Create mode or updated in Edit mode. Close and save results go to the host through the
 * panelEvent callback.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelLowSpeedTest.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WorkPanelLowSpeedTest : UserControl, IWorkPanel
    {
        
        private WorkPanelTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        private TestSetting setting;
        private TrendStatisticTestSetting tsSetting;

        public WorkPanelLowSpeedTest()
        {
            InitializeComponent();

            // OK is enabled or disabled as the basic panel reports the test name valid or not.
            this.basicSettingPanel.TestNameValidChangedEvent += (valid) =>
            {
                this.btnOK.IsEnabled = valid;
            };
        }

        public void Open()
        {
            // If loading fails, the host is told to close and Open stops before either panel is
            // set up. LoadSetting has already shown the error.
            if (this.LoadSetting(this.dataModel.Node.ID, this.dataModel.Node.Type, out this.setting) == false)
            {
                if (this.panelEvent != null)
                {
                    this.panelEvent(this, WorkPanelEventType.Close, null);
                }

                return;
            }

            ObservableCollection<TestParamItem> paramSource = null;
            // Only a ClassName of exactly "TrendStatisticTestSetting" is wrapped. The wrapper
            // supplies the parameter source, and its Setting replaces the loaded one for both
            // panels and for OnSave.
            if (this.setting.ClassName == "TrendStatisticTestSetting")
            {
                this.tsSetting = new TrendStatisticTestSetting(this.setting);
                paramSource = this.tsSetting.paramSource;
                this.setting = this.tsSetting.Setting;
            }

            this.basicSettingPanel.Setup(this.dataModel.ServerDataModel, this.setting, this.dataModel.PanelMode, false, paramSource);
            // The channel panel's count comes from setting.Groups.Count; with no groups this is 0.
            // An empty string goes in as the last argument.
            this.channelSettingPanel.Setup(
                this.setting.Groups.Count,
                this.dataModel.ServerDataModel,
                this.setting,
                this.dataModel.PanelMode,
                "");
        }

        public void Close()
        {
            // A panel in Create mode sends no CloseTest.
            if (this.dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute(client => client.CloseTest(this.dataModel.Node.ID));
            }
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Left empty when the node is not a TestNode; otherwise it is resolved from the node's
            // OwnerID.
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerID = (node as TestNode).OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }

            this.dataModel = new WorkPanelTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            this.panelEvent = panelEvent;
            this.DataContext = this.dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            // Only node type 17 is accepted.
            return nodeType == 17;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return (mode == WorkPanelMode.Create ||
                    mode == WorkPanelMode.Edit ||
                    mode == WorkPanelMode.View);
        }

        public bool IsSupportedSubType(string subType)
        {
            // No sub type is accepted.
            return false;
        }

        public bool CanClose()
        {
            return true;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (this.panelEvent != null)
            {
                this.panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Both panels write their input into setting before the wrapper stores its extra data,
            // so the saved object holds all of it.
            this.basicSettingPanel.Finish();
            this.channelSettingPanel.Finish();

            if (this.tsSetting != null)
            {
                this.tsSetting.StoreExtData();
            }

            // Remains -1 unless AddTest assigns an ID.
            long testID = -1;
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // The new ID is stored in the node at once inside the lambda, even before
                    // errorCode is checked.
                    client.AddTest(this.setting, out testID);

                    this.dataModel.Node.ID = testID;
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    // The results of AddTest and UpdateTest are ignored. Only the value Execute
                    // returns decides success.
                    client.UpdateTest(this.setting);
                }
            });

            if (errorCode == ErrorCode.SUCCESS)
            {
                if (this.panelEvent != null)
                {
                    // Create becomes CreateSave, and every other mode becomes EditSave, sent with
                    // the node.
                    this.panelEvent(
                        this,
                        this.dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave,
                        this.dataModel.Node);
                }
            }
            else
            {
                // The error is shown with this panel's Name.
                MessageDialog.ShowError(Application.Current.MainWindow, errorCode, this.Name);
            }
        }

        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;

            // An out parameter cannot be captured by a lambda, so the result lands in a local that
            // is assigned to testSetting on success. testSetting is set to null on failure, after
            // which false is returned.
            ErrorCode errorCode = TestServiceExecutor.Execute(client => client.OpenTest(testID, testType, out setting));
            if (errorCode == ErrorCode.SUCCESS)
            {
                testSetting = setting;
            }
            else
            {
                testSetting = null;
                MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
            }

            return errorCode == ErrorCode.SUCCESS;
        }
    }
}
