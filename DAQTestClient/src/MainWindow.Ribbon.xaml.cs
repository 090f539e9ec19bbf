/*
 * Handles the main window's ribbon, menu and navigator context-menu actions: copy and paste gating
 * by user permission and node type, busy and progress overlays, hiding and restoring the navigator
 * column, account actions (manual, license, about, login, logout, password), offline data files,
 * refresh, and creating folders, sub-items and projects. Most handlers read the shared activeNode
 * field and the TestServerDataModel.DataModel singleton. New nodes go to
 * workPanelSelector.ShowPanel in Create mode, which shows the panel where they are edited. The
 * five busy and progress methods do nothing while the automation flag is set, and otherwise queue
 * their UI work on the window's dispatcher with BeginInvoke, so they return before that work runs.
 * Maximize and restore share the saved navigator widths, so a restore only gets real sizes back
 * after a maximize has stored them.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.ZentaNex;
using MelviRix.Test.Base;
using MelviRix.Test.Navigation;
using MelviRix.Test.Panel;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using Xceed.Wpf.Toolkit;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Resource = IxvoTro.Properties.Resources;

namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : EssentialWindow, IBusyIndicator
    {
        /// <summary>
        /// Enables Copy only when the clone helper allows copying the active node and the current
        /// user holds the permission for that node type: ManageFolder for a project sub-folder,
        /// ManageProject for a project, ManageTest for a test, or ManageProject together with a
        /// node handler that accepts NodeActionType.Copy for the node. For example, a user with
        /// only ManageTest on a Project node gets false.
        /// </summary>
        private void CopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // With no active node, e.CanExecute keeps WPF's default of false and the context-menu
            // visibility is left as it was.
            if (activeNode == null)
                return;

            INodeHandler handler = GetNodeHandler(activeNode.Type);
            if (cloneObj.CanCopyExecute(activeNode) &&
                ((TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder) && activeNode.Type == (long)NodeType.ProjectSubFolder) ||
                (TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject) && activeNode.Type == (long)NodeType.Project) ||
                (TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageTest) && activeNode.Type == (long)NodeType.Test) ||
                (TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject) && handler != null && handler.CanDoAction(activeNode, NodeActionType.Copy, null))) )
                e.CanExecute = true;
            else
                e.CanExecute = false;
            // Context-menu visibility is refreshed on every requery, whether or not Copy was
            // enabled.
            UpdateContextMenuVisibility((NodeType)activeNode.Type);
        }

        private void CopyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ExecuteCopy();
        }

        /// <summary>
        /// Follows the same permission table as CopyCanExecute, except that the last branch only
        /// needs a handler to exist for the node type and never asks it about a paste action.
        /// </summary>
        private void PasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (activeNode == null)
                return;

            INodeHandler handler = GetNodeHandler(activeNode.Type);
            if (cloneObj.CanPasteExecute(activeNode) &&
                ((TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder) && activeNode.Type == (long)NodeType.ProjectSubFolder) ||
                (TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject) && activeNode.Type == (long)NodeType.Project) ||
                (TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageTest) && activeNode.Type == (long)NodeType.Test) ||
                (TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageProject) && handler != null)))
                e.CanExecute = true;
            else
                e.CanExecute = false;
            // Refreshed on every requery, whatever the result above.
            UpdateContextMenuVisibility((NodeType)activeNode.Type);
        }

        private void PasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ExecutePaste();
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            ExecuteCopy();
        }

        private void OnPaste(object sender, RoutedEventArgs e)
        {
            ExecutePaste();
        }

        /// <summary>
        /// Switches the navigator to the search folder view, passing false for the flag that
        /// OnLogin and OnRefresh pass as true, with "Home" as the tip.
        /// </summary>
        private void OnTestSearch(object sender, RoutedEventArgs e)
        {
            string tip = "Home";
            this.navigator.UpdateDataModel((long)NodeType.SearchFolder, 5394084392306783923L, false, tip);
        }

        /// <summary>
        /// Dispatches on the routed command's Name, so only commands named Help, Refresh, Open,
        /// Save and Properties do anything here. Save maps to the binary export and Open to loading
        /// an offline data file.
        /// </summary>
        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string cmd = ((RoutedCommand)e.Command).Name;
            if (cmd.Equals("Help"))
                OnOpenIM(sender, e);
            else if (cmd.Equals("Refresh"))
                this.OnRefresh(sender, e);
            else if (cmd.Equals("Open"))
                this.OnOpenData(sender, e);
            else if (cmd.Equals("Save"))
                this.OnExportBinary(sender, e);
            else if (cmd.Equals("Properties"))
            {
                // The visible button tells which layout is current: if maximize is still offered,
                // the work area is maximized, otherwise it is restored.
                if (this.btnMaxWorkArea.Visibility == Visibility.Visible)
                    this.OnMaxWorkArea(sender, e);
                else
                    this.OnRestoreWorkArea(sender, e);
            }
        }

        /// <summary>
        /// Opens the active test's data folder in the system shell, and only when the active panel
        /// is a test runner and the data model reports local access.
        /// </summary>
        private void OnOpenDataFolder(object sender, RoutedEventArgs e)
        {
            if (this.workPanelSelector.ActivePanel == null || !(this.workPanelSelector.ActivePanel is ITestRunner)
                || !TestServerDataModel.DataModel.IsLocalAccess)
                return;

            ITestRunner testRunner = this.workPanelSelector.ActivePanel as ITestRunner;
            // Nothing happens while TestRunnerStatusHelper reports the runner's status as just
            // created.
            if (testRunner == null || TestRunnerStatusHelper.IsTestCreated(testRunner.GetStatus()))
                return;

            string path = "";
            // An offline node uses the offline data folder as is, while a server test appends the
            // test setting's relative path to the server data folder by plain string
            // concatenation.
            if (IsOfflineNodeSelected())
                path = OfflineDataModel.DataModel.SystemSetting.DataFolder;
            else
                path = TestServerDataModel.DataModel.SystemSetting.DataFolder + testRunner.GetTestSetting().MakeRelativeFilePath();
            // Launch failures are swallowed, so the command does nothing when the folder cannot be
            // opened.
            try
            {
                if (Directory.Exists(path))
                    Process.Start(path);
            }
            catch { }
        }

        /// <summary>
        /// Launches DataFileUtility.exe for an Ethernet device node with the device host and
        /// credentials, remote directory "/", an empty local directory and the application folder
        /// as root. Both branches of the local-access test build the same argument string with port
        /// 21.
        /// </summary>
        private void OnOpenDataFileTool(object sender, RoutedEventArgs e)
        {
            string host, userName, password, devTypeName;
            int port;
            if (!IsEthernetDevice(this.activeNode, out host, out port, out userName, out password, out devTypeName))
                return;
            
            // The tool must sit next to the running executable's main module; if it is missing the
            // command returns silently.
            string currentPath = Path.GetDirectoryName(
                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string exePath = Path.Combine(currentPath, "DataFileUtility.exe");
            if (!File.Exists(exePath))
                return;

            string parameter = "";
            if (TestServerDataModel.DataModel.IsLocalAccess)
                parameter = string.Format("/HOST={0} /PORT={1} /USER={2} /PWD={3} /RDIR=\"{4}\" /LDIR=\"{5}\" /ROOT=\"{6}\""
                    , host, 21, userName, password, "/", "", currentPath);
            else
                parameter = string.Format("/HOST={0} /PORT={1} /USER={2} /PWD={3} /RDIR=\"{4}\" /LDIR=\"{5}\" /ROOT=\"{6}\""
                    , host, 21, userName, password, "/", "", currentPath);
            Process.Start(exePath, parameter);
        }

        /// <summary>
        /// Launches DeviceRemoteController.exe for an Ethernet device node, passing the device type
        /// name, host and quoted user name and password. It does nothing if the node is not such a
        /// device or the tool is absent from the application folder.
        /// </summary>
        private void OnOpenDeviceCtrlTool(object sender, RoutedEventArgs e)
        {
            string host, userName, password, devTypeName;
            int port;
            if (!IsEthernetDevice(this.activeNode, out host, out port, out userName, out password, out devTypeName))
                return;

            string currentPath = Path.GetDirectoryName(
                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string exePath = Path.Combine(currentPath, "DeviceRemoteController.exe");
            if (!File.Exists(exePath))
                return;

            string parameter = string.Format("/TYPE={0} /HOST={1} /USER=\"{2}\" /PWD=\"{3}\"", devTypeName, host, userName, password);
            Process.Start(exePath, parameter);
        }

        /// <summary>
        /// Reports whether the node is a DeviceSetting whose address parses as an Ethernet address.
        /// Every out value is set to an empty string or 0 first, so callers get those defaults for
        /// other nodes. Host and port come from DeviceHelper.ParseAddress for any device, but user
        /// name and password are filled only for Ethernet ones. int.Parse throws if DeviceType is
        /// not numeric.
        /// </summary>
        private bool IsEthernetDevice(Node node, out string host, out int port, out string userName, out string password, out string devTypeName)
        {
            bool isEthernet = false;

            host = "";
            port = 0;
            userName = "";
            password = "";
            devTypeName = "";

            DeviceSetting dev = node as DeviceSetting;
            if (dev != null)
            {
                string addrType;
                DeviceHelper.ParseAddress(dev.Address, out addrType, out host, out port);
                int devType = int.Parse(dev.DeviceType);
                devTypeName = DeviceHelper.GetDeviceTypeName(devType, dev.Address);

                isEthernet = addrType == "Ethernet";
                if (isEthernet)
                {
                    userName = dev.UserName;
                    password = dev.Password;
                }
            }

            return isEthernet;
        }

        #region IBusyIndicator

        /// <summary>
        /// Any wait window still shown is stopped and dropped before a new one owned by this window
        /// is opened, so repeated calls leave one window. The whole main window is disabled until
        /// HideBusyIndicator runs.
        /// </summary>
        public void ShowBusyIndicator()
        {
            if (automation)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.loadingWaitWnd != null)
                {
                    this.loadingWaitWnd.Stop();
                    this.loadingWaitWnd.Hide();
                    this.loadingWaitWnd = null;
                }
                this.loadingWaitWnd = new LoadingWaitWindow();
                this.loadingWaitWnd.Owner = this;
                this.loadingWaitWnd.Show();
                this.loadingWaitWnd.Start();

                this.IsEnabled = false;
            }));
        }


        /// <summary>
        /// Re-enables, activates and focuses the window only if it is disabled, so a Hide with no
        /// prior Show does not steal activation.
        /// </summary>
        public void HideBusyIndicator()
        {
            if (automation)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.loadingWaitWnd != null)
                {
                    this.loadingWaitWnd.Stop();
                    this.loadingWaitWnd.Hide();
                    this.loadingWaitWnd = null;
                }

                if (!this.IsEnabled)
                {
                    this.IsEnabled = true;
                    Activate();
                    Focus();
                }
            }));
        }

        /// <summary>
        /// Replaces any previous progress window with a new owned one set up with the tip. For test
        /// nodes only the ribbon and splitter are disabled, so the test panel stays usable, and
        /// other node types disable the whole window. activeNode is read inside the queued action,
        /// so its value at run time decides.
        /// </summary>
        public void ShowProgressIndicator(string tip)
        {
            if (automation)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.loadingProgressWnd != null)
                {
                    this.loadingProgressWnd.Hide();
                    this.loadingProgressWnd = null;
                }
                this.loadingProgressWnd = new LoadingProgressWindow();
                this.loadingProgressWnd.Owner = this;
                this.loadingProgressWnd.Setup(tip);
                this.loadingProgressWnd.Show();
                if (IsTestNode((NodeType)activeNode.Type))
                {
                    this.Ribbon.IsEnabled = false;
                    this.splitter.IsEnabled = false;
                }
                else
                    this.IsEnabled = false;
            }));
        }

        /// <summary>
        /// Closes the progress window and enables the ribbon, splitter and window together,
        /// whichever of them ShowProgressIndicator disabled.
        /// </summary>
        public void HideProgressIndicator()
        {
            if (automation)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.loadingProgressWnd != null)
                    this.loadingProgressWnd.Close();
                this.loadingProgressWnd = null;

                this.Ribbon.IsEnabled = true;
                this.splitter.IsEnabled = true;
                this.IsEnabled = true;
                this.Activate();
                this.Focus();
            }));
        }

        /// <summary>
        /// Updates are dropped while no progress window exists. They are queued on the same
        /// dispatcher at the same priority as ShowProgressIndicator, so an update issued after Show
        /// runs after the window is created.
        /// </summary>
        public void UpdateProgressIndicator(int progress, string tip = "")
        {
            if (automation)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.loadingProgressWnd != null)
                    this.loadingProgressWnd.UpdateProgress(progress, tip);
            }));
        }

        #endregion

        #region Ribbon - Layout

        /// <summary>
        /// Saves the navigator column's minimum and current width before zeroing both, so
        /// OnRestoreWorkArea can put them back. It also hides the splitter, minimizes the ribbon
        /// and swaps the maximize and restore buttons.
        /// </summary>
        private void OnMaxWorkArea(object sender, RoutedEventArgs e)
        {
            btnMaxWorkArea.Visibility = System.Windows.Visibility.Collapsed;
            btnRestoreWorkArea.Visibility = System.Windows.Visibility.Visible;
            // The minimum width must be dropped to 0 too, otherwise the column could not shrink
            // below it.
            minNavigtorWidth = this.colNavigator.MinWidth;
            navigatorWidth = this.colNavigator.Width.Value;
            this.colNavigator.MinWidth = 0;
            this.colNavigator.Width = new GridLength(0);
            this.splitter.Visibility = System.Windows.Visibility.Collapsed;
            this.Ribbon.IsMinimized = true;
        }

        /// <summary>
        /// Restores the widths saved by OnMaxWorkArea as a pixel GridLength and shows the splitter
        /// and full ribbon again.
        /// </summary>
        private void OnRestoreWorkArea(object sender, RoutedEventArgs e)
        {
            btnMaxWorkArea.Visibility = System.Windows.Visibility.Visible;
            btnRestoreWorkArea.Visibility = System.Windows.Visibility.Collapsed;
            this.colNavigator.MinWidth = minNavigtorWidth;
            this.colNavigator.Width = new GridLength(navigatorWidth);
            this.splitter.Visibility = System.Windows.Visibility.Visible;
            this.Ribbon.IsMinimized = false;
        }
        #endregion

        #region Ribbon - Menu - Account

        /// <summary>
        /// Opens the Chinese manual by default and switches to the English one only when the system
        /// language is not Chinese and that file exists.
        /// </summary>
        private void OnOpenIM(object sender, RoutedEventArgs e)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "ManualC.pdf";
            if (MelviRix.Test.Base.SystemSetting.Setting.GetSystemLanguage() != SystemLanguage.Chinese)
            {
                string englishFile = AppDomain.CurrentDomain.BaseDirectory + "ManualE.pdf";
                if (File.Exists(englishFile))
                    path = englishFile;
            }
            // A failed start is caught and logged, or shows up as a null process; either way an
            // error dialog is shown.
            Process pro = null;
            bool isStart = false;
            try
            {
                pro = Process.Start(path);
                isStart = true;
            }
            catch (System.Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            if (!isStart || pro == null)
                MessageDialog.ShowError(this, ErrorCode.FAILED_TO_OPEN_PDF);
        }

        /// <summary>
        /// Shows the license dialog prefilled with the serial number from the soft-key checker. An
        /// accepted entry is stored only if it is exactly 36 or 44 characters long, for example a
        /// 40-character entry gets FAILED_TO_ADD_AUTH_LICENSE with the serial logged.
        /// </summary>
        private void OnOpenAuth(object sender, RoutedEventArgs e)
        {
            var panel = new LicenseInputPanel();
            var softkeyChecker = new SoftKeyChecker();

            string sn = "";
            softkeyChecker.GetSerialNo(out sn);
            panel.SerialNo = sn;
            panel.LicenseNo = "";
            CustomDialog dlg = new CustomDialog(
                Application.Current.MainWindow, Resource.IDS_Auth, true, panel)
            {
                Width = 520,
                Height = 140
            };
            if (dlg.ShowDialog() == true)
            {
                if (panel.LicenseNo.Length == 36 || panel.LicenseNo.Length == 44)
                {
                    // The license file lives under the machine-wide common application data
                    // folder, in DAQTest\DAQTestLicense.lic, and is written together with the
                    // serial it belongs to.
                    string licFile = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "DAQTest", "DAQTestLicense.lic");

                    string serial = sn;
                    string license = panel.LicenseNo;
                    // A successful write shows the DAQTESTAPP_LOGOUT_OK message and logs the
                    // serial; a failed write shows FAILED_TO_ADD_AUTH.
                    if (WriteLicenseFile(licFile, serial, license))
                    {
                        MessageDialog.ShowMessage(this, MessageCode.DAQTESTAPP_LOGOUT_OK);
                        LogWriter.Instance.WriteToLog(
                            MelviRix.Log.EventLogEntryType.Information, string.Format("Succeed to write license for serial No:{0}"
                            , serial));
                    }
                    else
                    {
                        MessageDialog.ShowError(this, ErrorCode.FAILED_TO_ADD_AUTH);
                        LogWriter.Instance.WriteToLog(
                            MelviRix.Log.EventLogEntryType.Error, string.Format("Failed to write license for serial No:{0}"
                            , serial));
                    }
                }
                else
                {
                    MessageDialog.ShowError(this, ErrorCode.FAILED_TO_ADD_AUTH_LICENSE);
                    LogWriter.Instance.WriteToLog(
                        MelviRix.Log.EventLogEntryType.Error, string.Format("Serial No:{0} is wrong.", sn));
                }
            }
        }

        /// <summary>
        /// Starts from the cached serverInfo and, when logged in, replaces it with a fresh copy
        /// from the server, keeping the cache if that call fails.
        /// </summary>
        private void OnAbout(object sender, RoutedEventArgs e)
        {
            ServerInfo serverInfo = this.serverInfo;
            if (this.logined)
            {
                ServerInfo info = default(ServerInfo);
                if (TestServiceExecutor.Execute((TestServiceClient client) =>
                {
                    info = client.GetServerInfo();
                }) == ErrorCode.SUCCESS)
                    serverInfo = info;
            }

            string title = Resource.IDS_About;
            AboutPanel panel = new AboutPanel();
            // A null end-user name gives an empty label and an empty name gives the trial label.
            // For the name "DebugUser" the client, test, running and online counts are not shown.
            // ProductInfo[0] feeds the client count and ProductInfo[1] the test count.
            if (serverInfo.EndUserName != null)
            {
                if (serverInfo.EndUserName.Length > 0)
                {
                    panel.EndUserName = serverInfo.EndUserName;
                    if (serverInfo.EndUserName != "DebugUser")
                    {
                        panel.ClientNum = serverInfo.ProductInfo[0];
                        panel.TestNum = serverInfo.ProductInfo[1];
                        panel.RunningTestNum = serverInfo.RunningTestNum;
                        panel.OnlineUserNum = serverInfo.OnlineClientNum;
                    }
                }
                else
                    panel.EndUserName = Resource.IDS_TrialVersion;
            }
            else
                panel.EndUserName = "";
            panel.IsDemoMode = TestServerDataModel.DataModel.IsDemoMode;

            // Holding both left Ctrl and left Shift opens the console message window instead of
            // the About dialog.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) || !Keyboard.IsKeyDown(Key.LeftShift))
            {
                CustomDialog dlg = new CustomDialog(this, title, false, panel)
                {
                    Width = 460,
                    Height = 200
                };
                // The English layout gets a wider dialog, 500 instead of 460.
                if (MelviRix.Test.Base.SystemSetting.Setting.GetSystemLanguage() == SystemLanguage.English)
                    dlg.Width = 500;
                dlg.ShowDialog();
            }
            else
                new ConsoleMessageWindow() { Owner=this }.Show();
        }

        /// <summary>
        /// After a successful Login, loads the navigator from the server root, builds the plugin
        /// panels from serverInfo and shows the trial notice when the end-user name is empty.
        /// </summary>
        private void OnLogin(object sender, RoutedEventArgs e)
        {
            if (Login())
            {
                this.logined = true;
                this.navigator.Root = TestServerDataModel.DataModel.NavigatorRoot;
                string tip = TestServerDataModel.DataModel.HostName;
                this.navigator.UpdateDataModel((long)NodeType.Root, 0, true, tip);
                this.workPanelSelector.CreatePluginPanels(serverInfo);
                if (serverInfo.EndUserName.Length <= 0)
                    MessageDialog.ShowMessage(this, MessageCode.DAQTESTAPP_TRIAL);

                // Restores the node selected when OnLogout last ran, looked up by RefID. Its ID is
                // set to that RefID before the tree is unfolded to it.
                if (TestServerDataModel.DataModel.AppSetting.SelectedNodeId > 0)
                {
                    Node node = null;
                    if (TestServiceExecutor.Execute((TestServiceClient client) =>
                    {
                        node = client.FindNodeByRefID(
                            TestServerDataModel.DataModel.AppSetting.SelectedNodeId, NodeType.None);
                    }) == ErrorCode.SUCCESS && node != null)
                    {
                        node.ID = node.RefID;
                        UnfoldTraversalNode(node);
                    }
                }

                UpdateCurrentUserInfo();
                UpdateServerStatus();
                // Only administrators see the mail-server settings button.
                if (TestServerDataModel.DataModel.CurrentUser.IsAdmin)
                    this.btnMailServerCfg.Visibility = System.Windows.Visibility.Visible;
                else
                    this.btnMailServerCfg.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saves the active node's RefID, or 0 with none, to the app settings file as Unicode
        /// before asking for confirmation, so it is kept even if logout is then cancelled. OnLogin
        /// reads this id back.
        /// </summary>
        private void OnLogout(object sender, RoutedEventArgs e)
        {
            if (this.activeNode != null)
                TestServerDataModel.DataModel.AppSetting.SelectedNodeId = this.activeNode.RefID;
            else
                TestServerDataModel.DataModel.AppSetting.SelectedNodeId = 0;
            TestServerDataModel.DataModel.AppSetting.Save(this.workFolder + "\\" + this.appSettingFile, Encoding.Unicode);

            if (MessageDialog.ShowMessageWithConfirm(this, MessageCode.DAQTESTAPP_LOGOUT))
            {
                Logout();
            }
        }

        /// <summary>
        /// Loads a binary test setting picked in a Windows Forms file dialog into the offline data
        /// model and points the offline data folder at that file's directory.
        /// </summary>
        private void OnOpenData(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = Resource.IDS_DAQTestFileFilter;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // The path is stored before loading, so it stays set even when loading fails
                    // and the catch below shows LOAD_TEST_SETTING_FAILED.
                    OfflineDataModel.DataModel.OfflineTestDataPath = dlg.FileName;
                    TestSetting setting = TestSetting.LoadFromBinaryFile(dlg.FileName);
                    OfflineDataModel.DataModel.OfflineTestSetting = setting;
                    OfflineDataModel.DataModel.SystemSetting.DataFolder = Path.GetDirectoryName(dlg.FileName);

                    // The second part of the split InnerName is used as the test sub-type; an
                    // InnerName with fewer than two parts throws and ends in the same error
                    // dialog.
                    var subnodes = MelviRix.Test.Base.TestSetting.SplitSettingParam(setting.InnerName);
                    navigator.SetOfflineDataTestType((NodeType)setting.Type, setting.ClassName, subnodes[1]);
                    navigator.UpdateDataModel(setting.Type, 8, false, "Home");
                    UpdateGroupTestOperation((NodeType)activeNode.Type);
                }
                catch (System.Exception ex)
                {
                    MessageDialog.ShowError(this, ErrorCode.LOAD_TEST_SETTING_FAILED);
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
        }

        /// <summary>
        /// Clears the offline test type and redraws the navigator with no type, the reverse of
        /// OnOpenData.
        /// </summary>
        private void OnCloseData(object sender, RoutedEventArgs e)
        {
            navigator.SetOfflineDataTestType(NodeType.None, "", "");
            navigator.UpdateDataModel((long)NodeType.None, 8, false, "Home");
        }

        /// <summary>
        /// Marks the event handled and does nothing when no user is logged in.
        /// </summary>
        private void OnChangePassword(object s, RoutedEventArgs e)
        {
            if (TestServerDataModel.DataModel.CurrentUser == null)
            {
                e.Handled = true;
                return;
            }

            ChangePasswordPanel panel = new ChangePasswordPanel();
            panel.OldPassword = "";
            CustomDialog dlg = new CustomDialog(
                this, Resource.IDS_ChangePassword, true, panel, (object sender) =>
                {
                    // The data model checks the old password and the confirmation. Only those two
                    // error codes get a dialog, and any other failure returns false without a
                    // message.
                    ErrorCode ret = TestServerDataModel.DataModel.ChangePassword(panel.OldPassword, panel.NewPassword, panel.ConfirmNewPassword);
                    if (ret == ErrorCode.OLD_PASSWORD_IS_INCORRECT)
                        MessageDialog.ShowError(this, ErrorCode.OLD_PASSWORD_IS_INCORRECT);
                    else if (ret == ErrorCode.NEW_PASSWORD_IS_NOT_CONSISTENT)
                        MessageDialog.ShowError(this, ErrorCode.NEW_PASSWORD_IS_NOT_CONSISTENT);
                    return ret == ErrorCode.SUCCESS;
                })
            {
                Width = 400,
                Height = 200
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Goes through the same path as the window's close button, with null event args.
        /// </summary>
        private void OnExit(object sender, RoutedEventArgs e)
        {
            OnButtonClose_Click(this, null);
        }
        #endregion

        #region Ribbon - Menu - Navigator

        /// <summary>
        /// Asks the server to refresh its database context, ignoring the result, then reloads
        /// benches, devices, users, roles and the navigation root.
        /// </summary>
        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            TestServiceExecutor.Execute((TestServiceClient client) => {
                client.RefreshDBContext();
            });

            TestServerDataModel.DataModel.LoadBenches();
            TestServerDataModel.DataModel.LoadDevices();
            TestServerDataModel.DataModel.LoadUsers();
            TestServerDataModel.DataModel.LoadRoles();
            TestServerDataModel.DataModel.LoadNavigationRootData();
            // Copies the active node's ID, type and parent fields into a new Node before
            // rebuilding the tree, then unfolds the navigator back to that node. activeNode must
            // not be null here.
            Node activeNode = new Node
            {
                ID = this.activeNode.ID,
                Type = this.activeNode.Type,
                ParentID = this.activeNode.ParentID,
                ParentType = this.activeNode.ParentType
            };
            this.navigator.UpdateDataModel((long)NodeType.Root, 0, true, "Home");
            UnfoldTraversalNode(activeNode);
        }
        #endregion

        #region Navigator - Context Menu

        /// <summary>
        /// Prepares a new project sub-folder under the active node, keyed by its RefID and owned by
        /// the current user, and opens it in a create panel.
        /// </summary>
        private void OnCreateDir(object sender, RoutedEventArgs e)
        {
            TestDirectory dir = new TestDirectory();
            dir.Type = (long)NodeType.ProjectSubFolder;
            dir.ParentID = activeNode.RefID;
            dir.ParentType = activeNode.Type;
            dir.DisplayName = "";
            dir.Name = "Folder";
            dir.CreateTime = System.DateTime.Now;
            dir.UpdateTime = System.DateTime.Now;
            dir.OwnerID = TestServerDataModel.DataModel.CurrentUser.ID;

            int defAuth = 0;
            int v = 0;
            // A missing or non-numeric DefaultAuth setting leaves defAuth at 0.
            if (int.TryParse(ConfigurationManager.AppSettings["DefaultAuth"], out v))
                defAuth = v;

            // With defAuth 0 the folder is open to all users. Any other value gives administrators
            // an empty access list and other users access for themselves only.
            if (defAuth == 0)
            {
                dir.AccessableUserIDs.Add(User.AllUserID);
            }
            else
            {
                if (TestServerDataModel.DataModel.CurrentUser.IsAdmin)
                    dir.AccessableUserIDs.Clear();
                else
                    dir.AccessableUserIDs.Add(TestServerDataModel.DataModel.CurrentUser.ID);
            }
            this.workPanelSelector.ShowPanel(TestServerDataModel.DataModel, dir, null, 
                WorkPanelMode.Create);
        }

        /// <summary>
        /// Uses the node handler's sub-node type and default name when a handler exists. Otherwise
        /// root and sub-folder nodes get a new project, projects a new test, and the bench, device,
        /// user and role folders a child with a default name. Other types do nothing.
        /// </summary>
        private void OnCreateSubItem(object sender, RoutedEventArgs e)
        {
            INodeHandler handler = GetNodeHandler(activeNode.Type);
            if (handler != null)
            {
                Node node = CreateSubNode(handler.GetSubNodeType(), handler.GetSubNodeDefaultName());
                if (node != null)
                {
                    this.workPanelSelector.ShowPanel(TestServerDataModel.DataModel, node, null,
                        WorkPanelMode.Create);
                }
            }
            else if (this.activeNode.Type == (long)NodeType.Root || this.activeNode.Type == (long)NodeType.ProjectSubFolder)
            {
                this.OnCreateProject(sender, e);
            }
            else if(this.activeNode.Type == (long)NodeType.Project)
            {
                this.OnCreateTest(sender, e);
            }
            else
            {
                Node node = null;
                if (this.activeNode.Type == (long)NodeType.BenchFolder)
                    node = CreateSubNode((long)NodeType.Bench, "Bench01");
                else if (this.activeNode.Type == (long)NodeType.DeviceFolder)
                    node = CreateSubNode((long)NodeType.Device, "Device01");
                else if (this.activeNode.Type == (long)NodeType.UserFolder)
                    node = CreateSubNode((long)NodeType.User, "User01");
                else if (this.activeNode.Type == (long)NodeType.RoleFolder)
                    node = CreateSubNode((long)NodeType.Role, "Role01");
                if (node != null)
                    this.workPanelSelector.ShowPanel(TestServerDataModel.DataModel, node, null, 
                        WorkPanelMode.Create);
            }
        }

        /// <summary>
        /// Reads the first project from the test configuration and decides whether to skip the
        /// selection dialog. It is skipped when that is the only project and its class is
        /// TempUpProjectSetting, or when the second key read below is present and false.
        /// </summary>
        private void OnCreateProject(object sender, RoutedEventArgs e)
        {
            int num = TestConfigFile.GetProjectNum();
            string testName = TestConfigFile.GetProjectName(0);
            string simpleName = string.Empty;
            string detailDescription = string.Empty;
            JToken projectInfo = TestConfigFile.GetProject(0);
            string className = projectInfo["类名"].ToString();
            bool bDefaultCreate = num == 1 && className == "TempUpProjectSetting";
            // The pattern matches any non-null token, and the key is consulted only when the
            // single-project rule has not already chosen default creation.
            if (projectInfo["项目选择"] is { } selectNode && !bDefaultCreate)
            {
                bDefaultCreate = !selectNode.Value<bool>();
            }
            // The panel stays null when creating by default, so later code must check it.
            ICreateProjectPanel panel = null;
            if (!bDefaultCreate)
                panel = new CreateProjectPanel();
            bool confirm = true;
            if (!bDefaultCreate)
            {
                CustomDialog dlg = new CustomDialog(
                this, Resource.IDS_NewProject, true, (System.Windows.Controls.UserControl)panel)
                {
                    Width = 650,
                    Height = 550
                };
                // Cancelling the dialog, or a panel that returns false from
                // GetSelectedProjectInfo, ends the command without creating anything.
                confirm = dlg.ShowDialog() == true;
                if (confirm)
                {
                    confirm = panel.GetSelectedProjectInfo(out testName, out simpleName,
                        out detailDescription, out projectInfo);
                }
            }
            if (confirm)
            {
                // The project node takes the chosen name as both of its first two name arguments
                // and has no parent id.
                Node node = CreateTestNode((long)NodeType.Project, testName, testName, className, simpleName, detailDescription, 0);
                IWorkPanel panel2 = this.workPanelSelector.ShowPanel(
                    TestServerDataModel.DataModel, node, null, WorkPanelMode.Create);
                // Selected tests are passed on only when the create panel is a statistic-project
                // panel and the selection dialog was shown.
                if (panel2 != null && !className.Equals("TempUpProjectSetting"))
                {
                    if (panel2 is WorkPanelStatisticProject project && panel != null)
                        project.SetSelectedTestItems((panel as CreateProjectPanel).SelectedTests);
                }
            }
        }
        #endregion
    }
}
