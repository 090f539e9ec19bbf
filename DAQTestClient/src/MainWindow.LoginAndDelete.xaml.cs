/*
 * Sets up the main window at startup and handles the session and the server-side tree. It picks
 * the UI language and culture, creates the work folders and the log, and reads App.config into the
 * two data models. It also runs the login dialog and logout, and deletes or creates tree nodes
 * through the test service, refreshing the navigator afterwards. Reports are built on a worker
 * thread. LoadAppConfig is the only shown writer of workFolder, so it has to run before the
 * folder, log and setting-file methods that build paths from it. Most node operations read
 * activeNode, the navigator's current selection, as their input.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Configuration;
using Microsoft.Win32;
using System.Windows.Threading;
using System.ComponentModel;
using System.Threading;
using System.Management;
using System.Net.Sockets;
using CustomWindow;
using MelviRix.Test.Panel;
using MelviRix.Test.Base;
using MelviRix.Message;
using MelviRix.Log;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using MelviRix.Platform;
using MelviRix.Graph.Trend;

namespace IxvoTro {
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : EssentialWindow, IBusyIndicator {
        /// <summary>
        /// Maps the stored system language to a culture name and drawing/UI fonts. Any value other
        /// than English gets the same settings as Chinese. Both culture properties of the calling
        /// thread are then set to that culture.
        /// </summary>
        void InitLanguage() {
            SystemLanguage language = SystemSetting.Setting.GetSystemLanguage();
            string culture = "zh-CN";
            switch (language) {
                case SystemLanguage.Chinese:
                    culture = "zh-CN";
                    DrawSetting.fontName = "宋体";
                    FontFamily = new FontFamily("Microsoft YaHei");
                    break;
                case SystemLanguage.English:
                    culture = "en-US";
                    DrawSetting.fontName = "Arial";
                    FontFamily = new FontFamily("Arial");
                    break;
                default:
                    culture = "zh-CN";
                    DrawSetting.fontName = "宋体";
                    FontFamily = new FontFamily("Microsoft YaHei");
                    break;
            }
            CultureInfo customCulture = new CultureInfo(culture);

            Thread.CurrentThread.CurrentUICulture = customCulture;
            Thread.CurrentThread.CurrentCulture = customCulture;

            // Also sets the Win32 thread UI language from the culture's LCID, so native resources
            // follow the same language. The LCIDs of the two cultures used here fit in 16 bits.
            SetThreadUILanguage((UInt16)Thread.CurrentThread.CurrentUICulture.LCID);
        }

        /// <summary>
        /// A failure to create any folder shows an error but does not stop the remaining folders
        /// from being created.
        /// </summary>
        void InitializeWorkFolder() {
            if (CreateFolder(workFolder) == false) {
                MessageDialog.ShowError(this, ErrorCode.CreateDataBaseFolderFailed);
            }
            if (CreateFolder(workFolder + "\\Message") == false) {
                MessageDialog.ShowError(this, ErrorCode.CreateDataBaseFolderFailed);
            }
            // The work data folder is emptied on every start, but only when CreateFolder reports
            // success for it.
            if (CreateFolder(TestServerDataModel.DataModel.GetWorkDataFolder())) {
                CleanFolder(TestServerDataModel.DataModel.GetWorkDataFolder());
            }
            else {
                MessageDialog.ShowError(this, ErrorCode.CreateDataBaseFolderFailed);
            }
            if (CreateFolder(workFolder + "\\Report") == false) {
                MessageDialog.ShowError(this, ErrorCode.CreateDataBaseFolderFailed);
            }
        }

        /// <summary>
        /// The log lives in a "log" subfolder of workFolder. The result of CreateFolder is ignored,
        /// so log setup continues even if that call fails.
        /// </summary>
        void InitializeLogSystem() {
            string logFolder = workFolder + "\\log\\";

            CreateFolder(logFolder);

            LogWriter.SetSoftwareName("DAQTestClient");
            LogWriter.SetPath(logFolder, "Log.txt");
            LogWriter.LogAppendedEvent += (Log log) => { };
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start DAQTestClient.");
        }

        /// <summary>
        /// The stop entry is written before FinalizeLog so that it is still part of the log being
        /// closed.
        /// </summary>
        private void FinalizeLogSystem() {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Stop DAQTestClient.");
            LogWriter.Instance.FinalizeLog();
        }

        /// <summary>
        /// Copies the App.config settings into both TestServerDataModel and OfflineDataModel, so
        /// the two models share the same work folder, block size and demo flag.
        /// </summary>
        private void LoadAppConfig() {
            workFolder = ConfigurationManager.AppSettings["WorkFolder"];
            bool isDemoMode = false;
            // DemoMode falls back to false when missing or invalid, and DataBlockSize keeps the
            // 50000 initial value when missing or invalid.
            bool.TryParse(ConfigurationManager.AppSettings["DemoMode"], out isDemoMode);
            int dataBlockSize = 50000;
            int parsedBlockSize;
            // For example, DataBlockSize="abc" or a missing key leaves dataBlockSize at 50000,
            // while "20000" replaces it.
            if (int.TryParse(ConfigurationManager.AppSettings["DataBlockSize"], out parsedBlockSize))
                dataBlockSize = parsedBlockSize;

            TestServerDataModel.DataModel.WorkFolder = workFolder;
            TestServerDataModel.DataModel.DataBlockSize = dataBlockSize;
            // The setting file is loaded with Unicode encoding from the same path and encoding
            // that Login uses to save it, so the two calls must stay in step.
            TestServerDataModel.DataModel.AppSetting.Load(workFolder + "\\" + appSettingFile, Encoding.Unicode);
            TestServerDataModel.DataModel.IsDemoMode = isDemoMode;
            TestServerDataModel.DataModel.ProductMode = ConfigurationManager.AppSettings["ProductMode"];

            OfflineDataModel.DataModel.WorkFolder = workFolder;
            OfflineDataModel.DataModel.DataBlockSize = dataBlockSize;
            OfflineDataModel.DataModel.IsDemoMode = isDemoMode;

            // int.TryParse sets its output to 0 when the key is missing or invalid, so both report
            // flags count as 0 in that case.
            int projectReportMode = 0;
            int.TryParse(ConfigurationManager.AppSettings["ProjectReportMode"], out projectReportMode);

            int dsiableReport = 0;
            int.TryParse(ConfigurationManager.AppSettings["DisableReport"], out dsiableReport);

            // The report button is visible only when both flags are 0. For example,
            // DisableReport=1 collapses it.
            ButtonReport.Visibility = (projectReportMode == 0 && dsiableReport == 0) ? Visibility.Visible : Visibility.Collapsed;

            int autoTestWaitTime = 10;
            // autoTestWaitTimeSec is assigned only when the setting parses; otherwise the field
            // keeps whatever value it already had.
            if (int.TryParse(ConfigurationManager.AppSettings["AutoTestWaitTime"], out autoTestWaitTime)) {
                autoTestWaitTimeSec = autoTestWaitTime;
            }

            // The ProductMode comparison is exact and case-sensitive. "UL" relabels the
            // record/report menu items as English/Chinese report and turns off detailed trend
            // cursor printing.
            if (TestServerDataModel.DataModel.ProductMode == "UL") {
                ButtonTestRecord.Header = Resource.IDS_EnglishReport;
                ButtonTestReport.Header = Resource.IDS_ChineseReport;
                TrendCursor.PrintDetail = false;
            }
        }

        /// <summary>
        /// Shows the modal login dialog, prefilled with the last saved host and user and an empty
        /// password. The callback passed to CustomDialog performs the actual server login and
        /// returns whether it succeeded.
        /// </summary>
        private bool Login() {
            LoginPanel loginPanel = new LoginPanel();
            loginPanel.HostName = TestServerDataModel.DataModel.AppSetting.LoginHost;
            loginPanel.UserName = TestServerDataModel.DataModel.AppSetting.LoginUser;
            loginPanel.Password = "";

            CustomDialog customDialog = new CustomDialog(this, Resource.IDS_LoginDlgTitle, true, loginPanel, (object sender) => {
                TimeSpan serverTimeDiff = TimeSpan.Zero;
                // localTime is captured once and passed to both the server login and
                // messageManager.Setup, so both work from the same reference time together with
                // serverTimeDiff.
                DateTime localTime = DateTime.Now;
                Version svrVersion = null;
                Version cltVersion = null;
                ErrorCode result = TestServerDataModel.DataModel.Login(loginPanel.HostName, loginPanel.UserName, loginPanel.Password, localTime, out serverInfo, out svrVersion, out cltVersion, out serverTimeDiff);
                if (result == ErrorCode.NoError) {
                    InitializeAlarmLight();

                    this.serverTimeDiff = serverTimeDiff;
                    // The last argument is true for non-admin users.
                    this.messageManager.Setup(localTime, serverTimeDiff, !TestServerDataModel.DataModel.CurrentUser.IsAdmin);
                    if (testServicePlugin != null) {
                        testServicePlugin.Open(loginPanel.HostName);
                        testServicePlugin.SetCurrentUser(TestServerDataModel.DataModel.CurrentUser.ID, TestServerDataModel.DataModel.CurrentUser.Name);
                    }
                    TestServerDataModel.DataModel.SvrInfo = serverInfo;
                    // An overdue trial records the time and shows an error, but the login still
                    // counts as successful because result stays NoError.
                    if (serverInfo.TrialOverdueStatus) {
                        overdueLoginTime = DateTime.Now;
                        MessageDialog.ShowError(this, ErrorCode.TrialOverdue);
                    }
                }
                else if (result == ErrorCode.InValidSWVersion) {
                    // Versions are formatted as R{major}.{minor with two digits}. For example, a
                    // version with Major 3 and Minor 5 shows as "R3.05".
                    MessageDialog.ShowError(this, result, String.Format("R{0}.{1:00}", svrVersion.Major, svrVersion.Minor),
                       String.Format("R{0}.{1:00}", cltVersion.Major, cltVersion.Minor));
                }
                else if (result == ErrorCode.InvalidAddressOrPortDAQ) {
                    MessageDialog.ShowError(this, result, new object[0]);
                }
                else if (result == ErrorCode.DifferentLangBetweenClientAndServer) {
                    MessageDialog.ShowError(this, result, new object[0]);
                }
                else if (result != ErrorCode.NoError) {
                    MessageDialog.ShowError(this, ErrorCode.LoginFailed);
                }
                // Usage warnings compare ProductInfo[0] with the online client count and
                // ProductInfo[1] with the running test count. They are only checked when the limit
                // is above 20.
                if (result == ErrorCode.NoError && serverInfo.ProductInfo != null) {
                    int pdNum = serverInfo.ProductInfo[0];
                    int maxTestCnt = serverInfo.ProductInfo[1];

                    if (pdNum > 20) {
                        // Multiplying by 100.0 keeps the percentage in floating point. Thresholds
                        // are checked from highest to lowest: at least 95% shows red, at least 90%
                        // orange, at least 80% the default colour. For example, 46 of 50 is 92%,
                        // which shows orange.
                        if (serverInfo.OnlineClientNum * 100.0 / pdNum >= 95) {
                            MessageDialog.ShowMessage(this, MessageCode.FullLicense, Brushes.Red, serverInfo.OnlineClientNum, pdNum);
                        }
                        else if (serverInfo.OnlineClientNum * 100.0 / pdNum >= 90) {
                            MessageDialog.ShowMessage(this, MessageCode.FullLicense, new SolidColorBrush(Color.FromRgb(255, 127, 39)),
                                serverInfo.OnlineClientNum, pdNum);
                        }
                        else if (serverInfo.OnlineClientNum * 100.0 / pdNum >= 80) {
                            MessageDialog.ShowMessage(this, MessageCode.FullLicense, serverInfo.OnlineClientNum, pdNum);
                        }
                    }
                    if (maxTestCnt > 20) {
                        if (serverInfo.RunningTestNum * 100.0 / maxTestCnt >= 95) {
                            MessageDialog.ShowMessage(this, MessageCode.FullLicenseForTest, Brushes.Red, serverInfo.RunningTestNum, maxTestCnt);
                        }
                        else if (serverInfo.RunningTestNum * 100.0 / maxTestCnt >= 90) {
                            MessageDialog.ShowMessage(this, MessageCode.FullLicenseForTest,
                                new SolidColorBrush(Color.FromRgb(255, 127, 39)), serverInfo.RunningTestNum, maxTestCnt);
                        }
                        else if (serverInfo.RunningTestNum * 100.0 / maxTestCnt >= 80) {
                            MessageDialog.ShowMessage(this, MessageCode.FullLicenseForTest, serverInfo.RunningTestNum, maxTestCnt);
                        }
                    }
                    // The menu item shown here is collapsed again in Logout.
                    if (TestServerDataModel.DataModel.IsLocalAccess == true) {
                        MenuItemOpenAuth.Visibility = Visibility.Visible;
                    }
                }
                return result == ErrorCode.NoError;
            }) { Width = 400, Height = 200 };

            // Lets the login panel enable or disable the dialog's OK button.
            loginPanel.CanClickOk = customDialog.SetEnable;

            bool? dialogResult = customDialog.ShowDialog();
            // A null dialog result, such as closing the window, is treated the same as cancel.
            bool ok = dialogResult.HasValue && dialogResult.Value;
            if (ok == true) {
                // The fatal-error handler is assigned with "=", replacing any earlier handler, and
                // only after a successful login.
                TestServerDataModel.DataModel.TestServerFatalErrorEvent =
                    (object sender, EventArgs e) => {
                        OnTestServerFatalError();
                    };
                // Only the host and user name are saved for the next prefill; the password is not
                // stored.
                TestServerDataModel.DataModel.AppSetting.LoginHost = loginPanel.HostName;
                TestServerDataModel.DataModel.AppSetting.LoginUser = loginPanel.UserName;
                TestServerDataModel.DataModel.AppSetting.Save(workFolder + "\\" + appSettingFile, Encoding.Unicode);
            }
            return ok;
        }

        /// <summary>
        /// Undoes the login state. The work panel is pointed at an empty Node in edit mode before
        /// the data model logs out. After that the plugin is closed and OnOffline runs.
        /// </summary>
        private void Logout() {
            MenuItemOpenAuth.Visibility = Visibility.Collapsed;
            FinalizeAlarmLight();

            logined = false;
            serverInfo = new ServerInfo();
            workPanelSelector.ShowPanel(TestServerDataModel.DataModel, new Node(), null, WorkPanelMode.Edit);
            TestServerDataModel.DataModel.Logout();
            if (testServicePlugin != null) {
                testServicePlugin.Close();
            }
            OnOffline();
        }

        /// <summary>
        /// Deletes the selected directory only if the service reports no children. The children are
        /// queried by RefID, while the delete itself uses ID.
        /// </summary>
        private void DeleteDir() {
            List<Node> childNodes = null;
            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.GetSubNodes(this.activeNode.RefID, out childNodes);
            });
            // childNodes is read only after the first call succeeded, because on failure it may
            // still be null.
            if (result == ErrorCode.NoError) {
                if (childNodes.Count > 0)
                    result = ErrorCode.DirectoryIsNotEmpty;
                if (result == ErrorCode.NoError) {
                    result = TestServiceExecutor.Execute((TestServiceClient client) => {
                        client.DeleteDirectory(this.activeNode.ID);
                    });
                }
                // On success the parent entry is refreshed. On NodeNotFound the node's own type
                // and ID are refreshed instead, and the error is still shown below because result
                // is not NoError.
                if (result == ErrorCode.NoError)
                    navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
                else if (result == ErrorCode.NodeNotFound) {
                    navigator.UpdateDataModel(this.activeNode.Type, this.activeNode.ID, true);
                }
            }
            if (result != ErrorCode.NoError)
                MessageDialog.ShowError(this, result, this.activeNode.Name);
        }

        /// <summary>
        /// Works like DeleteDir but without the empty-children check. NodeNotFound both refreshes
        /// the node's own entry and shows the error.
        /// </summary>
        private void DeleteProject() {
            long parentID = this.activeNode.ParentID;
            long parentType = this.activeNode.ParentType;

            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.DeleteProject(this.activeNode.ID);
            });
            if (result == ErrorCode.NoError)
                navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
            else if (result == ErrorCode.NodeNotFound) {
                navigator.UpdateDataModel(this.activeNode.Type, this.activeNode.ID, true);
            }
            if (result != ErrorCode.NoError)
                MessageDialog.ShowError(this, result, this.activeNode.Name);
        }
        /// <summary>
        /// Any failure, including NodeNotFound, only shows the error with the node name; the
        /// navigator is refreshed only on success.
        /// </summary>
        private void DeleteTest() {
            long parentID = this.activeNode.ParentID;
            long parentType = this.activeNode.ParentType;

            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.DeleteTest(this.activeNode.ID);
            });
            if (result == ErrorCode.NoError)
                navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
            else {
                MessageDialog.ShowError(this, result, this.activeNode.Name);
            }
        }
        /// <summary>
        /// Follows the same success/failure handling as DeleteTest.
        /// </summary>
        private void DeleteDevice() {
            long parentID = this.activeNode.ParentID;
            long parentType = this.activeNode.ParentType;

            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.DeleteDevice(this.activeNode.ID);
            });
            if (result == ErrorCode.NoError) {
                navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
            }
            else {
                MessageDialog.ShowError(this, result, this.activeNode.Name);
            }
        }
        /// <summary>
        /// Follows the same success/failure handling as DeleteTest.
        /// </summary>
        private void DeleteBench() {
            long parentID = this.activeNode.ParentID;
            long parentType = this.activeNode.ParentType;

            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.DeleteBench(this.activeNode.ID);
            });
            if (result == ErrorCode.NoError) {
                navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
            }
            else {
                MessageDialog.ShowError(this, result, this.activeNode.Name);
            }
        }
        /// <summary>
        /// Same pattern as DeleteTest, but the error message gets no node name argument.
        /// </summary>
        private void DeleteUser() {
            long parentID = this.activeNode.ParentID;
            long parentType = this.activeNode.ParentType;

            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.DeleteUser(this.activeNode.ID);
            });
            if (result == ErrorCode.NoError) {
                navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
            }
            else {
                MessageDialog.ShowError(this, result);
            }
        }
        /// <summary>
        /// Refreshes the parent on success. A failure leaves the navigator unchanged and shows no
        /// message.
        /// </summary>
        private void DeleteRole() {
            long parentID = this.activeNode.ParentID;
            long parentType = this.activeNode.ParentType;

            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.DeleteRole(this.activeNode.ID);
            });
            if (result == ErrorCode.NoError) {
                navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
            }
        }
        /// <summary>
        /// Delegates to the handler registered for the node's type. With no handler nothing
        /// happens. A false return from the handler shows UnknownError.
        /// </summary>
        void DeleteCustomItem() {
            long parentID = this.activeNode.ParentID;
            long parentType = this.activeNode.ParentType;

            INodeHandler nodeHandler = GetNodeHandler(this.activeNode.Type);
            if (nodeHandler != null) {
                if (nodeHandler.DeleteNode(this.activeNode.ID) == true) {
                    navigator.UpdateDataModel(this.activeNode.ParentType, this.activeNode.ParentID, true);
                }
                else
                    MessageDialog.ShowError(this, ErrorCode.UnknownError);
            }
        }

        /// <summary>
        /// Builds an unsaved child of the selected node with ID -1 and the current user as owner.
        /// ParentID takes activeNode.RefID, the same key DeleteDir uses to list children.
        /// </summary>
        Node CreateSubNode(long nodeType, string name) {
            return new Node() {
                ID = -1,
                Type = nodeType,
                ParentID = this.activeNode.RefID,
                ParentType = this.activeNode.Type,
                DisplayName = "",
                Name = name,
                CreateTime = DateTime.Now,
                UpdateTime = DateTime.Now,
                OwnerID = TestServerDataModel.DataModel.CurrentUser.ID
            };
        }

        /// <summary>
        /// Same as CreateSubNode, but for test nodes. extData becomes InnerName, which
        /// MakeTestReport later splits into the two parts that identify the test definition.
        /// </summary>
        TestNode CreateTestNode(long nodeType, string name, string extData, string className, string testCategory = "", string testRule = "", long orderNo = 0) {
            return new TestNode() {
                ID = -1,
                Type = nodeType,
                ParentID = this.activeNode.RefID,
                ParentType = this.activeNode.Type,
                DisplayName = "",
                Name = name,
                TestCategory = testCategory,
                TestRule = testRule,
                CreateTime = DateTime.Now,
                UpdateTime = DateTime.Now,
                OwnerID = TestServerDataModel.DataModel.CurrentUser.ID,
                ClassName = className,
                InnerName = extData,
                OrderNo = orderNo
            };
        }

        /// <summary>
        /// activeNode is cast to TestNode, which gives null if the selection is another kind of
        /// node. The project setting is wrapped only to pass its paramSource on.
        /// </summary>
        bool CreateTestSetting(Node node, Newtonsoft.Json.Linq.JToken testJObject, TestSetting projectSetting, out TestSetting setting) {
            setting = null;
            TestNode testNode = this.activeNode as TestNode;

            StatisticProjectSetting projectSetting2 = new StatisticProjectSetting(projectSetting);
            return TestConfigFile.CreateTestSetting(TestServerDataModel.DataModel, testNode, node, testJObject, 0, projectSetting2.paramSource, out setting);
        }

        /// <summary>
        /// setting is null when the call fails or when the service returns no project. The return
        /// value reflects only the call's result, so true can come with a null setting.
        /// </summary>
        bool LoadTestSetting(long id, out TestSetting setting) {
            TestSetting pjtSetting = null;
            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.GetProject(id, out pjtSetting);
            });
            if (result == ErrorCode.NoError && pjtSetting != null) {
                setting = pjtSetting;
            }
            else
                setting = null;

            return result == ErrorCode.NoError;
        }
        /// <summary>
        /// addedID stays -1 unless the service call succeeds, in which case it is the id the
        /// service returned.
        /// </summary>
        bool SaveTestSetting(TestSetting setting, out long addedID) {
            long id = -1;

            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.SetProject(setting, out id);
            });
            addedID = -1;
            if (result == ErrorCode.NoError)
                addedID = id;
            return result == ErrorCode.NoError;
        }

        /// <summary>
        /// New items go 1000 after the last node's OrderNo, or 0 for an empty list. This assumes
        /// the last element has the highest order. A name clash adds a three-digit suffix "_001" to
        /// "_999" and places the item just after the node it clashed with.
        /// </summary>
        private void GenerateUniqueName(string name, List<Node> nodes, out string uniqueName, out long orderNo) {
            if (nodes.Count > 0)
                orderNo = nodes[nodes.Count - 1].OrderNo + 1000;
            else
                orderNo = 0;
            string uname = name;
            int index = 1;
            long order = orderNo;
            // Trace: nodes "A"(0) and "A_001"(1000), with name "A", start at order 2000. "A"
            // clashes, giving "A_001" and order 1. "A_001" clashes, giving "A_002" and order 1001.
            // "A_002" is free, so the loop stops.
            do {
                Node sameName = nodes.Find((Node node) => { return node.Name == uname; });
                if (sameName == null)
                    break;
                uname = name + "_" + string.Format("{0:000}", index++);
                order = sameName.OrderNo + 1;
            } while (index < 1000);
            // Then steps the order up by one until no node uses it, with order capped below
            // 100000. In the example, 1001 is free, so the result is "A_002" with order 1001.
            do {
                Node sameOrder = nodes.Find((Node node) => { return node.OrderNo == order; });
                if (sameOrder == null)
                    break;
                order++;
            } while (order < 100000);
            uniqueName = uname;
            orderNo = order;
        }

        /// <summary>
        /// Posts to the UI dispatcher at Background priority, so worker threads can call it. It
        /// shows the indicator before updating it, whereas InvokeUpdateProgressBar only updates an
        /// indicator that is expected to be visible already.
        /// </summary>
        void InvokeShowUpdateProgressBar(int progress, string tip = "") {
            Dispatcher.BeginInvoke(new Action(() => {
                IBusyIndicator main = Application.Current.MainWindow as IBusyIndicator;
                main.ShowProgressIndicator(tip);
                main.UpdateProgressIndicator(progress, tip);
            }), DispatcherPriority.Background);
        }
        void InvokeUpdateProgressBar(int progress, string tip = "") {
            Dispatcher.BeginInvoke(new Action(() => {
                (Application.Current.MainWindow as IBusyIndicator).UpdateProgressIndicator(progress, tip);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs MakeTestReport on a new STA thread. The apartment state must be set before Start.
        /// Both culture properties come from the UI culture so resources and formatting match the
        /// window. When the work ends, the dispatcher hides the indicator and shows any error.
        /// </summary>
        void MakeTestReportAsync(ITestRunner runner, TemplateKind tempKind, string projectName, string reportFilePath, string reportTempPath, DocKind docKind = DocKind.Word) {
            Thread thd = new Thread(delegate() {
                ErrorCode result = MakeTestReport(runner, tempKind, projectName, reportFilePath, reportTempPath, docKind);
                Dispatcher.BeginInvoke(new Action(() => {
                    HideProgressIndicator();
                    if (result != ErrorCode.NoError)
                        MessageDialog.ShowError(Application.Current.MainWindow, result);
                }), DispatcherPriority.Background);
            });
            thd.SetApartmentState(ApartmentState.STA);
            thd.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
            thd.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;

            // This runs on the UI thread, so the hide posted by the worker cannot run until after
            // the ShowProgressIndicator call below has completed.
            thd.Start();
            (Application.Current.MainWindow as IBusyIndicator).ShowProgressIndicator(Resource.IDS_MakeReport);
        }

        /// <summary>
        /// Runs on the worker thread. It loads the selected project, builds a JSON section tree
        /// filled by the test setting and the runner, then runs the maker's pre, exec and post
        /// stages. Progress is reported as 10, 20, 30, 80 and 100 along the way. Each stage runs
        /// only if the previous one returned NoError.
        /// </summary>
        ErrorCode MakeTestReport(ITestRunner runner, TemplateKind tempKind, string projectName, string reportFilePath, string reportTempPath, DocKind docKind = DocKind.Word) {
            Node projectNode = this.activeNode;

            TestSetting testSetting = null;
            ErrorCode result = TestServiceExecutor.Execute((TestServiceClient client) => {
                client.GetProject(activeNode.ID, out testSetting);
            });
            InvokeUpdateProgressBar(10);
            if (result == ErrorCode.NoError) {
                // InnerName is split into a pair: the first part and the second part are both used
                // to look up the test definition, and the second part also names the inner
                // section.
                string[] nms = TestSetting.SplitSettingParam(testSetting.InnerName);
                Newtonsoft.Json.Linq.JToken testNode = TestConfigFile.GetTest(nms[0], nms[1]);

                ITestExtendable test = TestSettingFactory.CreateTestSetting(testSetting);
                ReportMakerBase maker = IxvoTro.Report.ReportMakerFactory.CreateReportMaker(testNode, tempKind);
                if (test != null && maker != null) {
                    if (!string.IsNullOrEmpty(reportTempPath))
                        maker.SetReportTempPath(reportTempPath);
                    maker.SetReportFilePath(reportFilePath);

                    // The DLL directory is set before the report wrapper is initialized.
                    // RTFinialize is reached on every path that called RTInitialize, whatever
                    // result the stages produced.
                    App.SetCallDllDirectory();
                    MelviRix.ReportWrapper.ReportWrapper.RTInitialize(false, false);

                    // The nesting is sections, then a fixed top-level key, then the test's second
                    // name part, then section2. Both the test setting and the runner write their
                    // report data into section2.
                    Newtonsoft.Json.Linq.JObject sections = new Newtonsoft.Json.Linq.JObject();
                    Newtonsoft.Json.Linq.JObject section1 = new Newtonsoft.Json.Linq.JObject();
                    sections["试验"] = section1;
                    Newtonsoft.Json.Linq.JObject section2 = new Newtonsoft.Json.Linq.JObject();
                    section1[nms[1]] = section2;

                    SystemData sysData = MakeSystemData(TestServerDataModel.DataModel, projectName);
                    string dataFolder = runner.GetDataFolder();
                    runner.ExportImage("");

                    bool rst = test.MakeReportData(dataFolder, section2, sysData);

                    runner.MakeReportData(section2, sysData);
                    InvokeUpdateProgressBar(20);
                    // If the test setting's report data fails, the template stages are skipped and
                    // TestRecordVerifyError is returned.
                    if (rst) {
                        result = maker.PreMakeReport(testSetting, sections, nms[0]);
                    }
                    else {
                        result = ErrorCode.TestRecordVerifyError;
                    }
                    InvokeUpdateProgressBar(30);
                    if (result == ErrorCode.NoError) {
                        result = maker.ExecMakeReport(dataFolder);
                    }
                    InvokeUpdateProgressBar(80);

                    if (result == ErrorCode.NoError) {
                        result = maker.PostMakeReport(dataFolder, docKind, true);
                    }
                    MelviRix.ReportWrapper.ReportWrapper.RTFinialize();
                    InvokeUpdateProgressBar(100);
                }
                else {
                    result = ErrorCode.TestRecordVerifyError;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same threading and progress handling as MakeTestReportAsync. The difference is
        /// that the caller passes the TestSetting in directly instead of it being loaded from the
        /// service.
        /// </summary>
        void MakeOfflineTestReportAsync(ITestRunner runner, TestSetting testSetting,
            TemplateKind tempKind, string projectName, string reportFilePath, string reportTempPath, DocKind docKind = DocKind.Word) {
            Thread thd = new Thread(delegate() {
                ErrorCode result = MakeOfflineTestReport(runner, testSetting, tempKind, projectName, reportFilePath, reportTempPath, docKind);
                Dispatcher.BeginInvoke(new Action(() => {
                    HideProgressIndicator();
                    if (result != ErrorCode.NoError)
                        MessageDialog.ShowError(Application.Current.MainWindow, result);
                }), DispatcherPriority.Background);
            });
            thd.SetApartmentState(ApartmentState.STA);
            thd.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
            thd.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;

            thd.Start();
            (Application.Current.MainWindow as IBusyIndicator).ShowProgressIndicator(Resource.IDS_MakeReport);
        }
    }
}
