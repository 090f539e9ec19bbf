/*
 * Hosts the settings editor for one test, split into a basic settings panel and a channel settings
 * panel. Setup stores the server data model, node and mode and binds them. Open, which must come
 * after Setup, loads the test's setting from the server and passes the same setting object to both
 * panels. OnSave has both panels write back their input and then either adds the test or updates
 * it, depending on the mode. The outcome reaches the host only through the panelEvent callback.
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
    /// WorkPanelLowHighSpeedTest.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WorkPanelLowHighSpeedTest : UserControl, IWorkPanel
    {
        
        private WorkPanelTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        private TestSetting setting;
        private TrendWaveStatisticTestSetting twSetting;

        public WorkPanelLowHighSpeedTest()
        {
            InitializeComponent();

            // OK stays enabled only while the basic panel reports a valid test name.
            this.basicSettingPanel.TestNameValidChangedEvent += (valid) =>
            {
                this.btnOK.IsEnabled = valid;
            };
        }

        public void Open()
        {
            // On a failed load the host is asked to close the panel. LoadSetting has already shown
            // the error, and neither panel is set up.
            if (this.LoadSetting(this.dataModel.Node.ID, this.dataModel.Node.Type, out this.setting) == false)
            {
                if (this.panelEvent != null)
                {
                    this.panelEvent(this, WorkPanelEventType.Close, null);
                }

                return;
            }

            ObservableCollection<TestParamItem> paramSource = null;
            // A "TrendWaveStatisticTestSetting" is wrapped, and its wrapper's Setting replaces the
            // loaded one before either panel sees it. That way the channel panel and the later
            // save share the wrapped object. Other classes give a null paramSource.
            if (this.setting.ClassName == "TrendWaveStatisticTestSetting")
            {
                this.twSetting = new TrendWaveStatisticTestSetting(this.setting);
                paramSource = this.twSetting.paramSource;
                this.setting = this.twSetting.Setting;
            }

            this.basicSettingPanel.Setup(this.dataModel.ServerDataModel, this.setting, this.dataModel.PanelMode, true, paramSource);
            // The channel panel gets its count from setting.Groups.Count, so a setting with no
            // groups gives a count of 0. It also receives an empty string as its last argument.
            this.channelSettingPanel.Setup(
                this.setting.Groups.Count,
                this.dataModel.ServerDataModel,
                this.setting,
                this.dataModel.PanelMode,
                "");
        }

        public void Close()
        {
            // No CloseTest is sent for a panel in Create mode.
            if (this.dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute(client => client.CloseTest(this.dataModel.Node.ID));
            }
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Stays empty for nodes that are not a TestNode.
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
            // Both panels finish before the wrapper stores its extra data, so everything the user
            // entered is in setting when it is sent.
            this.basicSettingPanel.Finish();
            this.channelSettingPanel.Finish();

            if (this.twSetting != null)
            {
                this.twSetting.StoreExtData();
            }

            // testID keeps -1 unless AddTest assigns it.
            long testID = -1;
            ErrorCode errorCode = TestServiceExecutor.Execute(client =>
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // The new ID from AddTest is written into the node inside the lambda, before
                    // the result is checked, so the node carries it even if Execute then reports
                    // an error.
                    client.AddTest(this.setting, out testID);

                    this.dataModel.Node.ID = testID;
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    // The return values of AddTest and UpdateTest are not kept. errorCode is the
                    // value Execute returns.
                    client.UpdateTest(this.setting);
                }
            });

            if (errorCode == ErrorCode.SUCCESS)
            {
                if (this.panelEvent != null)
                {
                    // Create is reported as CreateSave, and every other mode as EditSave, with the
                    // node and its ID passed to the host.
                    this.panelEvent(
                        this,
                        this.dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave,
                        this.dataModel.Node);
                }
            }
            else
            {
                // The panel's Name accompanies the error code.
                MessageDialog.ShowError(Application.Current.MainWindow, errorCode, this.Name);
            }
        }

        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;

            // The lambda fills a local because an out parameter cannot be captured. testSetting is
            // set from it, or set to null on failure.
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
