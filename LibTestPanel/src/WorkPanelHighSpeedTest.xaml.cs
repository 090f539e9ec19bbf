/*
 * Hosts the settings editor for one test. Setup stores the server data model, node and mode and
 * binds them as the DataContext. Open then fetches the test's setting from the server and hands it
 * to the basic settings panel, and the OK and close buttons lead to OnSave or OnClose. Setup must
 * run before Open, because Open reads the node and mode from dataModel. Results reach the host
 * only through the panelEvent callback, and Close releases the server-side test unless the panel
 * is in Create mode.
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
    /// WorkPanelHighSpeedTest.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WorkPanelHighSpeedTest : UserControl, IWorkPanel
    {
        ObservableCollection<User> userList = new ObservableCollection<User>();

        private WorkPanelTestDataModel dataModel;
        private PanelEventHandler panelEvent;
        private TestSetting setting;
        private TrendWaveStatisticTestSetting twSetting;

        public WorkPanelHighSpeedTest()
        {
            InitializeComponent();

            // The OK button follows the validity of the test name, so OK is disabled whenever the
            // basic panel reports the name as invalid.
            this.basicSettingPanel.TestNameValidChangedEvent += (valid) =>
            {
                this.btnOK.IsEnabled = valid;
            };
        }

        public void Open()
        {
            // If the setting cannot be loaded, the host is asked to close the panel and nothing
            // else is set up; LoadSetting has already shown the error.
            if (this.LoadSetting(this.dataModel.Node.ID, this.dataModel.Node.Type, out this.setting) == false)
            {
                if (this.panelEvent != null)
                {
                    this.panelEvent(this, WorkPanelEventType.Close, null);
                }

                return;
            }

            // Each Open starts on the first tab.
            this.tabCtrlItem.SelectedIndex = 0;

            ObservableCollection<TestParamItem> paramSource = null;
            // A setting whose ClassName is exactly "TrendWaveStatisticTestSetting" is wrapped to
            // get a parameter source. The wrapper's Setting then replaces the loaded one, so both
            // the panel and OnSave work on that object. Any other class passes a null paramSource.
            if (this.setting.ClassName == "TrendWaveStatisticTestSetting")
            {
                this.twSetting = new TrendWaveStatisticTestSetting(this.setting);
                paramSource = this.twSetting.paramSource;
                this.setting = this.twSetting.Setting;
            }

            this.basicSettingPanel.Setup(this.dataModel.ServerDataModel, this.setting, this.dataModel.PanelMode, true, paramSource);
        }

        public void Close()
        {
            // CloseTest is sent in Edit and View modes; a panel in Create mode skips it.
            if (this.dataModel.PanelMode != WorkPanelMode.Create)
            {
                TestServiceExecutor.Execute(client => client.CloseTest(this.dataModel.Node.ID));
            }
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // The owner name stays empty unless the node is a TestNode, in which case the server
            // data model resolves its OwnerID.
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
            // Pending input is pushed into the setting first, and then the wrapper's extra data,
            // so the object sent to the server carries both.
            this.basicSettingPanel.Finish();
            if (this.twSetting != null)
            {
                this.twSetting.StoreExtData();
            }

            ErrorCode errorCode = ErrorCode.SUCCESS;
            // errorCode ends up as the value Execute returns, which replaces anything the lambda
            // assigned. Only Edit mode sends UpdateTest.
            errorCode = TestServiceExecutor.Execute(client =>
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    errorCode = client.UpdateTest(this.setting);
                }
            });

            if (errorCode == ErrorCode.SUCCESS)
            {
                if (this.panelEvent != null)
                {
                    // Any mode other than Create, View included, is reported as EditSave, with the
                    // node passed along.
                    this.panelEvent(
                        this,
                        this.dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.CreateSave : WorkPanelEventType.EditSave,
                        this.dataModel.Node);
                }
            }
            else
            {
                // The panel's Name is passed along with the error code.
                MessageDialog.ShowError(Application.Current.MainWindow, errorCode, this.Name);
            }
        }

        private bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            TestSetting setting = null;

            // An out parameter cannot be used inside a lambda, so the server's result goes into a
            // local first and is assigned to testSetting afterwards.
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
