/*
 * Hosts the work panel for a manual test. Setup must run first: it builds the data model and wires
 * its callbacks. Open then opens the test and reads the test's configuration entry to load a XAML
 * panel, an optional compiled script, an auto-continue flag and a looping sound. Status changes
 * raised by the model drive UpdateTestStatus, which switches between the start and work views and,
 * once per start, defers filling the loaded panel from the stored setting. Start, Stop and Cancel
 * save or clear the edited frame through the test service and drive the model's test lifecycle.
 * ConvertDataToFrame and ConvertFrameToData copy values between the setting and the controls in
 * both directions.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Media;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Reflection;

using CE = CustomWindow;


namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for WorkPanelDORVOVIKTest.xaml
    /// </summary>
    public partial class WorkPanelDORVOVIKTest : UserControl, ITestRunner, IWorkPanel
    {
        /// <summary>
        /// Created in Setup and used by almost every other member, so Setup has to be called before
        /// Open or any runner method.
        /// </summary>
        private WorkPanelManualTestDataModel dataModel;
        /// <summary>
        /// Optional host callback used to ask for the panel to be closed, for example when opening
        /// the test fails.
        /// </summary>
        private PanelEventHandler panelEvent;

        /// <summary>
        /// Panel built from the configured XAML file; it stays null when the configuration names no
        /// panel or loading fails, which is why calls on it use the null-conditional operator.
        /// </summary>
        private DORVOVIKPanel panelDORVOVIK;
        /// <summary>
        /// Cleared by Open and Start so that the next non-created status runs the deferred panel
        /// setup exactly once.
        /// </summary>
        private bool panelDORVOVIKLoaded;

        /// <summary>
        /// Read from the configuration in Open; when true, an automatic stop also raises
        /// AutoStartNext.
        /// </summary>
        private bool autoStartNextTest;

        /// <summary>
        /// Last script message dialog shown, kept so that Stop and Cancel can hide it.
        /// </summary>
        private ScriptMessageDialog messageDialog = null;
        /// <summary>
        /// Non-null only while the configured sound is looping; Stop, Cancel and Close stop it and
        /// clear the field.
        /// </summary>
        private SoundPlayer soundPlayer = null;

        /// <summary>
        /// One collection shared as the item source of both the tester and confirmor combo boxes.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>();
        /// <summary>
        /// Incremented on each demo-data request, so repeated requests pass 0, 1, 2 and so on to
        /// the panel.
        /// </summary>
        private int demoNo;

        /// <summary>
        /// Sound location passed to SoundPlayer; an empty value means Start plays nothing.
        /// </summary>
        private string soundMessageFile = "";
        #region Open/Close

        public WorkPanelDORVOVIKTest()
        {
            InitializeComponent();
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Non-test nodes keep an empty owner name.
            string ownerName = "";
            // The owner name is looked up for test nodes only.
            if (node is TestNode)
            {
                ownerName = serverDataModel.GetUserName(((TestNode)node).OwnerID);
            }

            dataModel = new WorkPanelManualTestDataModel(serverDataModel, node, subNodes, mode, ownerName);
            // These callbacks route model events back to this panel; status changes also drive the
            // visible view through UpdateTestStatus.
            dataModel.OnStatusChanged = DataModel_AutoStatusChanged;
            dataModel.SettingChangeEvent = DataModel_SettingChanged;
            dataModel.OnScriptMessagEvent = DataModel_ScriptMessageEvent;
            dataModel.RunScriptErrorEvent = (sender, msg) => MessageDialog.ShowError(Application.Current.MainWindow, msg);
            this.panelEvent = panelEvent;
        }

        public void Open()
        {
            // If the test cannot be opened, the host is asked to close the panel and nothing else
            // is loaded.
            ErrorCode error = dataModel.OpenTest();
            if (error == ErrorCode.Success)
            {
                // Wraps the opened setting so that later code works through DORVOVIKSetting,
                // including its parameter data source and history.
                dataModel.DORVOVIKSetting = new DORVOVIKManualTestSetting(dataModel.Setting);
            }
            else
            {
                if (panelEvent != null) panelEvent(this, WorkPanelEventType.Close, null);
                return;
            }

            // The setting's inner name is split into two parts that select the test's entry in the
            // configuration file.
            string[] pname = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
            JToken obj_test = TestConfigFile.GetTest(pname[0], pname[1]);
            string panelFile = "";
            // When no configuration entry exists, the panel, script, auto-continue flag and sound
            // keep their previous values.
            if (obj_test != null)
            {
                string message = (string)obj_test["初始数据"]["提示信息"];
                msgPanel.TestDescription = message;

                if (obj_test["初始数据"]["试验面板"] != null)
                {
                    panelFile = (string)obj_test["初始数据"]["试验面板"];
                    // The panel file path is relative to the executable's directory; see
                    // LoadPanelScript.
                    panelDORVOVIK = LoadPanelScript(panelFile);
                    if (panelDORVOVIK != null)
                    {
                        panelDORVOVIK.Margin = new Thickness(5);
                        svPanel.Content = panelDORVOVIK;
                    }
                }

                if (obj_test["初始数据"]["脚本路径"] != null)
                {
                    string scriptPath = obj_test["初始数据"]["脚本路径"].Value<string>();
                    // A key that is present but empty leaves TestScript unchanged, while an absent
                    // key sets it to null.
                    if (!string.IsNullOrEmpty(scriptPath))
                    {
                        dataModel.TestScript = LoadTestScript(scriptPath);
                    }
                }
                else
                {
                    dataModel.TestScript = null;
                }

                if (obj_test["初始数据"]["继续下个试验"] != null)
                {
                    autoStartNextTest = obj_test["初始数据"]["继续下个试验"].Value<bool>();
                }
                else
                {
                    autoStartNextTest = false;
                }

                if (obj_test["初始数据"]["语音提示"] != null)
                {
                    soundMessageFile = obj_test["初始数据"]["语音提示"].Value<string>();
                }
                else
                {
                    soundMessageFile = "";
                }
            }

            // Forces the panel setup to run again on the next status update that shows the work
            // view.
            panelDORVOVIKLoaded = false;

            paramGrid.ItemsSource = dataModel.DORVOVIKSetting.dataSource;
            // The parameter grid is hidden when the setting has no parameter rows.
            paramGrid.Visibility = dataModel.DORVOVIKSetting.dataSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Set last, so bindings see the fully prepared model.
            DataContext = dataModel;
        }

        public void Close()
        {
            // In View mode the test was opened for viewing only, so no CloseTest call is made.
            if (dataModel.PanelMode != WorkPanelMode.View) dataModel.CloseTest();

            if (soundPlayer != null)
            {
                soundPlayer.Stop();
                soundPlayer = null;
            }
        }


        public bool CanClose()
        {
            return !dataModel.IsTestRunning();
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            bool supported = false;

            // Only node type 17 is accepted.
            if (nodeType == 17)
            {
                supported = true;
            }
            return supported;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            bool supported = false;
            switch (mode)
            {
                case WorkPanelMode.None:
                case WorkPanelMode.View:
                case WorkPanelMode.Work:
                    supported = true;
                    break;
            }

            return supported;
        }

        public bool IsSupportedSubType(string subType)
        {
            return (subType == "DORVOVIKManualTestSetting");
        }


        private DORVOVIKPanel LoadPanelScript(string panelFile)
        {
            DORVOVIKPanel panel = null;
            // Resolves the panel file against the directory of the running executable, not the
            // current working directory.
            string panelPath = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), panelFile);
            string basePath = Path.GetDirectoryName(panelPath);

            try
            {
                // A missing file returns null silently; only read or parse errors are reported.
                if (File.Exists(panelPath))
                {
                    string xaml = File.ReadAllText(panelPath);

                    // Rewrites image sources first and then forces a checkbox style, before
                    // parsing the text as XAML.
                    xaml = ModifyRelativePathInXaml(xaml);
                    xaml = AddPropertyToControl(xaml, "<CheckBox", "Style=\"{StaticResource BorderCheckBox}\" BorderThickness=\"0\" ");

                    // Load panel
                    using (MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(xaml)))
                    {
                        ParserContext context = new ParserContext();
                        // Relative URIs inside the loaded XAML are resolved against this base URI,
                        // which is built from the panel file's directory.
                        context.BaseUri = new Uri(basePath, UriKind.Absolute);
                        // A root element that is not a DORVOVIKPanel yields null rather than an
                        // exception; the caller then leaves svPanel empty.
                        panel = XamlReader.Load(memStream, context) as DORVOVIKPanel;
                    }
                }
            }
            catch (Exception ex)
            {
                panel = null;

                // The failure is both shown to the user and written to the log, and the method
                // returns null.
                MessageDialog.ShowError(Application.Current.MainWindow, string.Format("加载面板脚本失败。详细错误：{0}", ex.Message));
                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("加载面板脚本失败。详细错误：{0}", ex.Message));
            }

            return panel;
        }

        private void UpdateTestStatus(TestRunStatus status)
        {
            // A test that is only created shows the start view with editable results; every other
            // status shows the work view.
            if (TestRunnerStatusHelper.IsTestCreated(status))
            {
                startPanel.Visibility = Visibility.Visible;
                workPanel.Visibility = Visibility.Collapsed;
                dataModel.IsResultReadOnly = false;
            }
            else
            {
                startPanel.Visibility = Visibility.Collapsed;
                workPanel.Visibility = Visibility.Visible;

                if (!panelDORVOVIKLoaded)
                {
                    panelDORVOVIKLoaded = true;
                    // Setup is queued at ContextIdle priority, so it runs after the dispatcher has
                    // handled higher-priority work such as layout of the newly visible work view.
                    // The status is captured when the work is queued, so its finished flag decides
                    // whether the stored data is shown or the tester and date are stamped.
                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            panelDORVOVIK?.Setup(dataModel.DORVOVIKSetting);
                            ConvertDataToFrame(TestRunnerStatusHelper.IsTestFinished(status));
                        }),
                        System.Windows.Threading.DispatcherPriority.ContextIdle
                    );
                }

                if (TestRunnerStatusHelper.IsTestRunning(status))
                {
                    // While the test runs, results stay editable but saving and the confirmor
                    // field are hidden.
                    btnSave.Visibility = Visibility.Collapsed;
                    spConfirmor.Visibility = Visibility.Collapsed;
                    dataModel.IsResultReadOnly = false;
                }
                else if (TestRunnerStatusHelper.IsTestFinished(status))
                {
                    dataModel.IsResultReadOnly = true;
                    btnSave.Visibility = Visibility.Visible;
                    // The confirmor field appears only once a tester name is recorded.
                    spConfirmor.Visibility = (dataModel.Setting.Tester.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private void ConvertDataToFrame(bool finished)
        {
            // A finished test shows the stored data in the panel. An unfinished one instead stamps
            // the current user as tester and today's date as the sample date.
            if (finished)
            {
                panelDORVOVIK?.ConvertDataToFrame();
            }
            else
            {
                dataModel.Setting.Tester = dataModel.ServerDataModel.CurrentUser.Name;
                dataModel.Setting.SampleDate = DateTime.Now;
            }

            tbTemperature.Text = dataModel.Setting.AmbientTemperture;
            tbHumidity.Text = dataModel.Setting.AmbientHumidity;

            // DateTime.MinValue marks an unset date and is shown as blank text; ConvertFrameToData
            // writes MinValue back for an empty picker, so the two methods round-trip.
            if (dataModel.Setting.SampleDate != DateTime.MinValue)
            {
                tbTestDate.Text = dataModel.Setting.SampleDate.ToString("yyyy/MM/dd");
            }
            else
            {
                tbTestDate.Text = "";
            }
            if (dataModel.Setting.SampleGotDate != DateTime.MinValue)
            {
                tbCheckDate.Text = dataModel.Setting.SampleGotDate.ToString("yyyy/MM/dd");
            }
            else
            {
                tbCheckDate.Text = "";
            }

            // The list is rebuilt on each call: a blank entry with ID -1 comes first, then copies
            // of the server users, and the entry whose ID equals User.AllUserID is removed if
            // present.
            userList.Clear();
            userList.Add(new User() { ID = -1, Name = " " });
            foreach (User user in dataModel.ServerDataModel.UserList)
            {
                userList.Add(new User() { ID = user.ID, Name = user.Name });
            }
            userList.Remove(userList.Where(u => u.ID == User.AllUserID).FirstOrDefault());

            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;

            // Names are assigned as text after ItemsSource, so a name that is not in the list
            // still appears.
            cbTester.Text = dataModel.Setting.Tester;
            cbConfirmor.Text = dataModel.Setting.Confirmor;

        }

        private void ConvertFrameToData()
        {
            // The panel writes its own fields first; the shared tester, confirmor, ambient and
            // date fields are then taken from the controls here.
            panelDORVOVIK?.ConvertFrameToData();
            dataModel.Setting.Tester = cbTester.Text;
            dataModel.Setting.Confirmor = cbConfirmor.Text;

            dataModel.Setting.AmbientTemperture = tbTemperature.Text;
            dataModel.Setting.AmbientHumidity = tbHumidity.Text;

            if (tbTestDate.SelectedDate.HasValue)
            {
                dataModel.Setting.SampleDate = tbTestDate.SelectedDate.Value;
            }
            else
            {
                // An empty date picker is stored as DateTime.MinValue.
                dataModel.Setting.SampleDate = DateTime.MinValue;
            }

            if (tbCheckDate.SelectedDate.HasValue)
            {
                dataModel.Setting.SampleGotDate = tbCheckDate.SelectedDate.Value;
            }
            else
            {
                dataModel.Setting.SampleGotDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Fetches the server's current copy as the "old" state, commits the controls into the
        /// setting, and compares the two to build the change history. It then uploads the complete
        /// setting, but only if the first fetch succeeded. confirm is set when the confirmor name
        /// equals the current user.
        /// </summary>
        private ErrorCode SaveContent(bool includeChangeHistory, out bool confirm)
        {
            TestSetting oldTS = null;
            DORVOVIKManualTestSetting oldMTS = null;
            ErrorCode error = TestServiceExecutor.Execute((client) =>
            {
                client.GetProject(dataModel.Setting.ID, out oldTS);
            });
            if (error == ErrorCode.Success)
            {
                // A successful fetch that returns no project leaves oldMTS null for
                // MakeChangeHistory.
                if (oldTS != null) oldMTS = new DORVOVIKManualTestSetting(oldTS);
            }

            // Moving focus to the dummy box makes a control whose binding updates on lost focus,
            // the TextBox default, commit its value before the frame is read.
            tbDummy.Focus();
            ConvertFrameToData();
            DORVOVIKManualTestSetting newMTS = dataModel.DORVOVIKSetting;

            confirm = newMTS.Setting.Confirmor == dataModel.ServerDataModel.CurrentUser.Name;

            string changeHistory = DORVOVIKManualTestSetting.MakeChangeHistory(oldMTS, newMTS, dataModel.ServerDataModel.CurrentUser.Name, confirm);
            if (includeChangeHistory)
            {
                // A line break is added before the new entry only when existing history is
                // non-empty, does not already end in CRLF, and the new text lacks the confirmor
                // marker.
                if (dataModel.DORVOVIKSetting.History.Length > 0 && !dataModel.DORVOVIKSetting.History.EndsWith("\r\n") && changeHistory.IndexOf("校核人员：") < 0)
                    dataModel.DORVOVIKSetting.History += "\r\n";
                dataModel.DORVOVIKSetting.History += changeHistory;
            }

            // When the fetch failed, its error is returned and nothing is uploaded, although the
            // history text above may already have been appended locally.
            if (error == ErrorCode.Success)
            {
                error = TestServiceExecutor.Execute((client) =>
                {
                    client.UpdateTest(dataModel.DORVOVIKSetting.GetCompleteSetting());
                });
            }
            return error;
        }

        private void ClearContent()
        {
            // Resets the panel's fields and then uploads the setting through the silent update
            // call; the service result is not checked.
            panelDORVOVIK?.Initialize();

            TestServiceExecutor.Execute((client) =>
            {
                client.UpdateTestSilently(dataModel.DORVOVIKSetting.GetCompleteSetting());
            });
        }


        /// <summary>
        /// Runs the rewrite twice. For example, ` Source="a.png"` becomes ` Source="Script\a.png"`.
        /// ` ImageSource="b.png"` is rewritten by the first pass, and the second pass finds
        /// "Source=\"" inside it preceded by 'e', so it is left alone.
        /// </summary>
        private static string ModifyRelativePathInXaml(string xaml)
        {
            xaml = ModifyRelativePathInXaml(xaml, "ImageSource=\"");
            xaml = ModifyRelativePathInXaml(xaml, "Source=\"");

            return xaml;
        }

        private static string ModifyRelativePathInXaml(string xaml, string keyword)
        {
            string newCode = "";
            int pos = 0;
            int oldPos = 0;
            // Copies text between matches unchanged; when no further match is found the remainder
            // is appended and oldPos becomes -1, ending the loop.
            while (pos >= 0 && oldPos >= 0)
            {
                oldPos = xaml.IndexOf(keyword, pos, StringComparison.OrdinalIgnoreCase);
                // A match at index 0 does not take this branch.
                if (oldPos > 0)
                {
                    newCode += xaml.Substring(pos, oldPos - pos);

                    char c = xaml[oldPos - 1];
                    // Only a keyword preceded by whitespace is a standalone attribute and gets the
                    // Script\ prefix; otherwise the keyword is copied as it is.
                    if (c == ' ' || c == '\t' || c == '\n' || c == '\r')
                    {
                        newCode += keyword + "Script\\";
                    }
                    else
                    {
                        newCode += keyword;
                    }
                    pos = oldPos + keyword.Length;
                }
                else
                {
                    newCode += xaml.Substring(pos);
                }
            }

            return newCode;
        }

        /// <summary>
        /// Inserts the given attribute text right after each case-insensitive match of the control
        /// keyword. For example, `&lt;CheckBox Content="x"/&gt;` becomes `&lt;CheckBox Style=...
        /// BorderThickness="0"  Content="x"/&gt;`.
        /// </summary>
        private static string AddPropertyToControl(string xaml, string controlKeyword, string property)
        {
            string newCode = "";
            int pos = 0;
            int oldPos = 0;
            while (pos >= 0 && oldPos >= 0)
            {
                oldPos = xaml.IndexOf(controlKeyword, pos, StringComparison.OrdinalIgnoreCase);
                if (oldPos > 0)
                {
                    newCode += xaml.Substring(pos, oldPos - pos);

                    newCode += controlKeyword + " " + property + " ";

                    pos = oldPos + controlKeyword.Length;
                }
                else
                {
                    newCode += xaml.Substring(pos);
                }
            }

            return newCode;
        }

        private ITestScript LoadTestScript(string relativePath)
        {
            ITestScript script = null;
            string code = "";
            string code2 = "";
            // The script path is relative to the executable's directory, and a TestSystem.cs file
            // beside the script is compiled together with it when present.
            string scriptPath = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), relativePath);
            string scriptPath2 = Path.Combine(Path.GetDirectoryName(scriptPath), "TestSystem.cs");

            try
            {
                if (File.Exists(scriptPath))
                {
                    code = File.ReadAllText(scriptPath);
                }

                if (File.Exists(scriptPath2))
                {
                    code2 = File.ReadAllText(scriptPath2);
                }

                // Nothing is compiled if the main script is missing or empty; a missing
                // TestSystem.cs is passed as an empty string.
                if (code.Length > 0)
                {
                    Assembly asm = RunScriptTool.CompileCode(new string[] { code, code2 });
                    if (asm != null)
                    {
                        script = RunScriptTool.MakeTestScriptInterface(asm);
                    }
                }
            }
            catch (Exception ex)
            {
                // Compile or load errors are only logged, and the test then runs without a script.
                script = null;
                LogWriter.Instance.WriteToLog(ex);
            }

            return script;
        }

        #endregion

        #region Event Handle

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null) panelEvent(this, WorkPanelEventType.Close, null);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            bool confirm;

            ErrorCode error = SaveContent(true, out confirm);

            if (error == ErrorCode.Success)
            {
                if (!confirm)
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, "完成数据编辑。");
                }
                else
                {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, "完成数据校核。");
                }

                error = dataModel.LoadSetting();
                if (error == ErrorCode.Success)
                {
                    panelDORVOVIK?.ConvertDataToFrame();
                }
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, error, this.Name);
            }
        }

        private void OnHistory(object sender, RoutedEventArgs e)
        {
            // Holding left Ctrl and left Shift while clicking loads demo data into the panel
            // instead of opening the change history.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                var panelDORVOVIK = svPanel.Content as DORVOVIKPanel;
                if (panelDORVOVIK != null)
                {
                    panelDORVOVIK.SetDemoData(demoNo++);
                }
            }
            else
            {
                var dialog = new HistoryPanel() { };
                dialog.Setup(dataModel.DORVOVIKSetting.History);

                // Shows the accumulated history text in an 800 by 600 modal window.
                var window = new CE.CustomDialog(Application.Current.MainWindow, "变更履历", false, dialog) { Width = 800, Height = 600 };
                window.ShowDialog();
            }
        }
        #endregion

        #region Interface ITestRunner

        public TestRunStatus GetStatus()
        {
            return dataModel.TestStatus;
        }

        /// <summary>
        /// Raised after every model status change, once the view has been updated.
        /// </summary>
        public EventHandler StatusChanged { set; get; }

        /// <summary>
        /// When assigned before Start, it is raised after an automatic stop if the configuration
        /// allows continuing.
        /// </summary>
        public EventHandler AutoStartNext { set; get; }

        private void DataModel_AutoStatusChanged(object sender, TestRunStatus o, TestRunStatus n)
        {
            // The model's current status is used rather than the new status passed in.
            UpdateTestStatus(dataModel.TestStatus);

            if (StatusChanged != null)
                StatusChanged(this, null);
        }

        private void DataModel_SettingChanged(object sender, EventArgs e)
        {
            // Rebinds the grid and sets up the panel again after the model reports a setting
            // change.
            paramGrid.ItemsSource = dataModel.DORVOVIKSetting.dataSource;
            if (panelDORVOVIK != null)
            {
                panelDORVOVIK?.Setup(dataModel.DORVOVIKSetting);
            }
        }

        private void DataModel_ScriptMessageEvent(object sender, EventArgs e)
        {
            MelviRix.Test.Script.Message msg = dataModel.ScriptMessage;

            // Messages without the show flag are ignored; each shown message gets a new dialog
            // stored for later hiding.
            if (msg.showMessage)
            {
                messageDialog = new ScriptMessageDialog();
                messageDialog.ShowDialog(Application.Current.MainWindow, msg);
            }
        }

        public TestSetting GetTestSetting()
        {
            return dataModel.Setting;
        }

        /// <summary>
        /// 手动测试开始
        /// </summary>
        /// <returns></returns>
        public ErrorCode Start()
        {
            tbDummy.Focus();

            ErrorCode error = ErrorCode.Success;

            // The frame is saved before starting only when the setting has parameter rows, and no
            // history entry is recorded.
            if (dataModel.DORVOVIKSetting.dataSource.Count > 0)
            {
                bool confirm;
                error = SaveContent(false, out confirm);
            }

            panelDORVOVIKLoaded = false;

            if (error == ErrorCode.Success)
            {
                if (AutoStartNext != null)
                {
                    // The automatic stop first runs Stop, which saves and stops the test, and only
                    // then asks the host to start the next test.
                    dataModel.OnTestAutoStopEvent = (s, e) =>
                    {
                        Stop();
                        if (autoStartNextTest)
                        {
                            AutoStartNext(this, null);
                        }
                    };
                }
                else
                {
                    dataModel.OnTestAutoStopEvent = null;
                }
                error = dataModel.StartTest();
            }

            // The sound starts looping whenever a file is configured, independent of the start
            // result, and keeps playing until Stop, Cancel or Close.
            if (!string.IsNullOrEmpty(soundMessageFile))
            {
                soundPlayer = new SoundPlayer();
                soundPlayer.SoundLocation = soundMessageFile;
                soundPlayer.PlayLooping();
            }

            return error;
        }

        public ErrorCode Stop()
        {
            if (messageDialog != null)
                this.messageDialog.HideDialog();

            if (soundPlayer != null)
            {
                soundPlayer.Stop();
                soundPlayer = null;
            }

            bool confirm;
            // The frame is saved without a history entry before the test is stopped; the setting
            // is then reloaded so the panel shows the stored values.
            ErrorCode error = SaveContent(false, out confirm);
            if (error == ErrorCode.Success)
            {
                error = dataModel.StopTest();
            }

            if (error == ErrorCode.Success)
            {
                error = dataModel.LoadSetting();
                if (error == ErrorCode.Success)
                {
                    panelDORVOVIK?.ConvertDataToFrame();
                }
                // The completion message appears only when stopping succeeded, even if reloading
                // failed.
                MessageDialog.ShowMessage(Application.Current.MainWindow, "手动测试完成。");
            }

            return error;
        }

        public ErrorCode Cancel()
        {
            if (messageDialog != null)
                this.messageDialog.HideDialog();

            if (soundPlayer != null)
            {
                soundPlayer.Stop();
                soundPlayer = null;
            }

            // The panel is cleared and uploaded before the test is cancelled or reset; a running
            // test is cancelled, any other test is reset.
            ClearContent();

            ErrorCode error = ErrorCode.Success;
            if (dataModel.IsTestRunning())
            {
                error = dataModel.CancelTest();
            }
            else
            {
                error = dataModel.ResetTest();
            }

            return error;
        }

        public void ExportBinary(string path)
        {
            // ExportBinaryFiles reports failure with false, which is shown as a
            // CannotExportBinaryFile error.
            if (!dataModel.ExportBinaryFiles(path))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CannotExportBinaryFile);
            }
        }

        /// <summary>
        /// Does nothing; CanExportCSV returns false.
        /// </summary>
        public void ExportCSV(CSVExportSetting csvSetting)
        {
        }

        public void MakeStatistic()
        {
        }

        public void MakeReport()
        {
        }

        public bool CanMakeStatistic()
        {
            return false;
        }

        public bool CanExportCSV()
        {
            return false;
        }

        /// <summary>
        /// Binary export is the only export or report capability this panel reports as available.
        /// </summary>
        public bool CanExportBinary()
        {
            return true;
        }

        public bool CanMakeReport()
        {
            return false;
        }

        public DisplaySetting GetDispSetting()
        {
            return new DisplaySetting(50, 50);
        }

        public IDataProvider GetDataProvider()
        {
            // The panel offers no data provider.
            return null;
        }

        public string GetDataFolder()
        {
            // Plain string concatenation; no separator is inserted between the data folder and the
            // relative path.
            return SystemSetting.Setting.DataFolder + dataModel.Setting.MakeRelativeFilePath();
        }

        /// <summary>
        /// Does nothing; image export is not offered by this panel.
        /// </summary>
        public void ExportImage(string path = "")
        {
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
        }

        public void MakeRangeMath()
        {
        }


        /// <summary>
        /// Range math is not offered, matching the empty MakeRangeMath.
        /// </summary>
        public bool CanMakeRangeMath()
        {
            return false;
        }
        #endregion
    }

}
