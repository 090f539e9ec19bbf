/*
 * Hosts one automated test run in a WPF panel, with a trend monitor, an optional graph monitor, a
 * script-loaded test panel and an optional executor plugin. The host calls Setup first, which
 * builds the data model and subscribes to its events, and then calls Open, which opens the test
 * and reads the test's entry under "初始数据" to decide what to load and how to behave. Start saves
 * the edited content, starts the test and can play a sound prompt. Stop saves, stops the test and
 * reloads the setting, while Cancel clears the content and cancels or resets the test. Status
 * changes from the data model go through UpdateTestStatus, which switches the visible areas for
 * the created, running and finished states. Data, mark, alarm and device events refresh whichever
 * views are visible, and the executor can ask for an automatic stop.
 */
using Newtonsoft.Json.Linq;
using MelviRix.WPF.Controls.Monitor;
using DeviceStatus = MelviRix.WPF.Controls.Monitor.DeviceStatus;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using CustomWindow;
using System.Collections.ObjectModel;
using System.Media;
using System.Windows.Threading;
using System.Collections.Generic;

using Keyboard = System.Windows.Input.Keyboard;
using System.Diagnostics;
using System.Reflection;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;
using System.Configuration;

namespace  MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDORVOVIKAutoTestRunner.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelDORVOVIKAutoTestRunner : UserControl, ITestRunner, IWorkPanel
    {
        /// <summary>
        /// Stays null until Setup runs, and almost every handler reads it, so Setup must come
        /// before Open and before any monitor or graph callback can fire.
        /// </summary>
        private WorkPanelDORVOVIKAutoTestRunnerDataModel dataModel = null;
        /// <summary>
        /// Host callback used to ask for this panel to be closed, either after a failed Open or
        /// from the close button. May be null.
        /// </summary>
        private PanelEventHandler panelEvent = null;
        /// <summary>
        /// Shared item source for both the tester and confirmor combo boxes. ConvertDataToFrame
        /// rebuilds it each time it runs.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>();
        /// <summary>
        /// Path of the sound prompt that Start plays. It is taken from the "语音提示" key and is empty
        /// when the key is absent.
        /// </summary>
        private string soundMessageFile = "";
        /// <summary>
        /// XAML panel loaded from the file named in the test config. It stays null when no panel is
        /// configured or loading fails, so every use of it is null-conditional.
        /// </summary>
        private DORVOVIKPanel panelDORVOVIK = null;
        /// <summary>
        /// Set once the deferred panel setup has been queued. Open and Start reset it so the next
        /// status update queues the setup again.
        /// </summary>
        private bool panelDORVOVIKLoaded = false;
        private bool hideDORVOVIKPanelOnRunning = false;
        /// <summary>
        /// Read from "继续下个试验". When true, an automatic stop also raises AutoStartNext.
        /// </summary>
        private bool autoStartNextTest;
        private ScriptMessageDialog messageDialog;
        private SoundPlayer soundPlayer = null;
        /// <summary>
        /// Plugin instance created from the DLL named in "测试执行器". It is null when none is
        /// configured or it cannot be loaded.
        /// </summary>
        private ITestExecutor testExecutor = null;
        /// <summary>
        /// Created on the first MakeRangeMath call and reused after that. Close only closes its
        /// dialog and does not drop the instance.
        /// </summary>
        private WDataStatisticsPanel statisticsPanel;
        /// <summary>
        /// Decides whether the running view shows graphPanel in place of monitorPanel. It is true
        /// only when the configured graph definition file exists.
        /// </summary>
        private bool graphMonitorExist = false;
        /// <summary>
        /// Counter passed to SetDemoData. It grows by one on each Ctrl+Shift click of the history
        /// button.
        /// </summary>
        private int demoNo = 0;
        /// <summary>
        /// Wires the monitor and graph callbacks to the data model. The handlers read dataModel
        /// when they fire, so they depend on Setup having been called first.
        /// </summary>
        public WorkPanelDORVOVIKAutoTestRunner()
        {
            InitializeComponent();
            monitorPanel.AppendMarkEvent = new AppendMarkEventHandler((s, monitorGroupNo, dataNo, groupMask, mark) =>
            {
                DataMark markData;
                // Any failure to add the mark is reported in a dialog. The mark is not drawn here,
                // because drawing happens through the model's mark update event.
                ErrorCode err = dataModel.AddMark(dataNo, mark, out markData, groupMask);
                if (err != ErrorCode.SUCCESS)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, err);
                }
            });
            monitorPanel.DeleteMarkEvent = new DeleteMarkEventHandler((s, monitorGroupNo, groupNo, start, end) =>
            {
                // Converts the group number into a one-bit mask. For example, groupNo 3 gives 1 <<
                // 3 = 8.
                Int64 groupMask = 1L << groupNo;
                // The mark is removed from the monitor only after the model confirms the removal,
                // so the display and the stored marks stay in step.
                if (dataModel.RemoveMark(groupMask, start, end) == ErrorCode.SUCCESS)
                {
                    monitorPanel.DeleteMark(monitorGroupNo, groupNo, start, end);
                }
            });
            monitorPanel.MarkValueChanged = new EventHandler((s, e) =>
            {
                MarkBase mark = s as MarkBase;
                if (mark != null)
                {
                    dataModel.UpdateMark(mark.GetDataMark());
                }
            });
            monitorPanel.AlarmAckEvent = new EventHandler((s, args) =>
            {
                // Users without the AckAlarm permission are ignored. When permitted, clearing
                // AlarmShowHold and calling OnAlarmStatusChanged disables the ack button and stops
                // the alarm sound.
                if (CanAckAlarm())
                {
                    dataModel.AckAlarm();
                    dataModel.AlarmShowHold = false;
                    OnAlarmStatusChanged(s, args);
                }
            });
            monitorPanel.EditDisplaySettingEvent = new EventHandler((s, args) =>
            {
                OnEditDisplaySetting(s, args);
            });
            monitorPanel.RangeChangedEvent = new ViewRangeChangedHandler((sender, rangeA, rangeB) =>
            {
                // Loads the data blocks for the new view range in the background. The trend is
                // redrawn only in the completion callback, once the data is available.
                dataModel.LoadDataBlockAsync(rangeA, rangeB, delegate()
                {
                    monitorPanel.DrawAlarmAndData((WTrendControl)sender, rangeA, rangeB);
                });
            });

            graphPanel.StopAction = () =>
            {
                Stop();
            };

            graphPanel.AppendMarkAction = (mark) =>
            {
                DataMark markData;
                IDataProvider dataProvider = dataModel.GetDataProvider();
                if (dataProvider != null)
                {
                    // Puts the mark on the newest data point, which is NextNo - 1. A group mask of
                    // -1 has every bit set.
                    ErrorCode err = dataModel.AddMark(dataProvider.NextNo - 1, mark, out markData, -1);
                    if (err != ErrorCode.SUCCESS)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, err);
                    }
                }
            };
            graphPanel.WriteConstAction = (tagNo, value) =>
            {
                // TagNo is 1-based while the server index is 0-based. With TagNum 4, tagNo 1 to 4
                // map to indexes 0 to 3, and any other value shows the "not found" error.
                int tagIndex = tagNo - 1;
                IDataProvider dataProvider = dataModel.GetDataProvider();
                if (dataProvider != null)
                {
                    if (tagIndex >= 0 && tagIndex < dataProvider.TagNum)
                    {
                        ErrorCode err = TestServiceExecutor.Execute((TestServiceClient client) =>
                        {
                            client.WriteTestData(dataModel.Setting.ID, tagIndex, value);
                        });
                        if (err != ErrorCode.SUCCESS)
                        {
                            MessageDialog.ShowError(Application.Current.MainWindow, err);
                        }
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, $"输出通道TagNo({tagNo})不存在，请确认配置是否正确。");
                    }
                }
            };
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Every data model callback is attached here, before Open, so events raised while the
            // test is opening already reach this panel.
            dataModel = new WorkPanelDORVOVIKAutoTestRunnerDataModel(serverDataModel, node, mode);
            dataModel.OnDataProviderReady += OnDataProviderReady;
            dataModel.OnDataUpdated += OnDataUpdated;
            dataModel.OnMarkUpdated += OnMarkUpdated;
            dataModel.OnDeviceStatusChanged += OnDeviceStatusChanged;
            dataModel.OnAlarmStatusChanged += OnAlarmStatusChanged;
            // These two are assigned rather than added, which replaces any handler that was set
            // before.
            dataModel.OnStatusChanged = OnStatusChanged;
            dataModel.SettingChangeEvent = OnSettingChanged;
            this.panelEvent = panelEvent;
        }

        public void Open()
        {
            ErrorCode err = dataModel.OpenTest();
            if (err == ErrorCode.SUCCESS)
            {
                // The DORVOVIK setting wrapper is built only after a successful open. On failure the
                // host gets Close and nothing else is loaded.
                dataModel.DORVOVIKSetting = new DORVOVIKAutoTestSetting(dataModel.Setting);
                SetupDeviceStatusList();
                monitorPanel.ClearTrendMonitor();
            }
            else
            {
                if (panelEvent != null)
                {
                    panelEvent.Invoke(this, WorkPanelEventType.Close, null);
                }
                return;
            }

            //读取CVC的XAML文件
            string[] testInfo = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
            // InnerName is split into two parts that select the test's entry in the config file.
            // If no entry is found, the panel, graph and executor settings keep their previous
            // values.
            JToken test = TestConfigFile.GetTest(testInfo[0], testInfo[1]);
            string panelFile = "";
            if (test != null)
            {
                // Both "初始数据" and "提示信息" are read without a null check, so any entry that is found
                // must contain them.
                string msg = (string)test["初始数据"]["提示信息"];
                msgPanel.TestDescription = msg;
                if (test["初始数据"]["试验面板"] != null)
                {
                    panelFile = (string)test["初始数据"]["试验面板"];
                    // Panel file paths in the config are relative to the directory of the running
                    // executable.
                    panelDORVOVIK = LoadPanelScript(panelFile);
                    if (panelDORVOVIK != null)
                    {
                        panelDORVOVIK.Margin = new Thickness(5);
                        svPanel.Content = panelDORVOVIK;                        
                    }
                }
                if (test["初始数据"]["监视面板"] != null)
                {
                    string graphMonitorPath = (string)test["初始数据"]["监视面板"];
                    // The graph definition path is also resolved against the executable's
                    // directory, and it is applied only if the file exists.
                    string graphPanelPath =Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), graphMonitorPath);
                    graphMonitorExist = File.Exists(graphPanelPath);
                    if (graphMonitorExist)
                    {
                        graphPanel.SetupDefineFile(graphPanelPath);                        
                    }
                }
                else
                    graphMonitorExist = false;
                if (test["初始数据"]["测试执行器"] != null)
                {
                    // An empty executor name leaves testExecutor unchanged, while a missing key
                    // clears it.
                    string executor = test["初始数据"]["测试执行器"].Value<string>();
                    if (!string.IsNullOrEmpty(executor))
                        testExecutor = LoadTestExecutor(executor);
                }
                else
                    testExecutor = null;
                if (test["初始数据"]["继续下个试验"] != null)
                {
                    autoStartNextTest = test["初始数据"]["继续下个试验"].Value<bool>();
                }
                else
                    autoStartNextTest = false;
                if (test["初始数据"]["语音提示"] != null)
                {
                    soundMessageFile = test["初始数据"]["语音提示"].Value<string>();
                }
                else
                    soundMessageFile = "";
                if (test["初始数据"]["执行时隐藏试验面板"] != null)
                {
                    hideDORVOVIKPanelOnRunning = test["初始数据"]["执行时隐藏试验面板"].Value<bool>();
                }
                else
                    hideDORVOVIKPanelOnRunning = false;
            }
            // Setting this to false makes the next UpdateTestStatus call queue the panel setup,
            // which fills the freshly loaded panel from the setting.
            panelDORVOVIKLoaded = false;
            // The executor receives the loaded panel and the setting wrapper. The panel may be
            // null here.
            testExecutor?.Initialize(this, panelDORVOVIK, dataModel.DORVOVIKSetting);
            // The XAML bindings use the data model, which is assigned only after everything above
            // is loaded.
            this.DataContext = dataModel;
        }

        public void Close()
        {
            monitorPanel.Stop();
            monitorPanel.Reset();
            dataModel.CloseTest();
            // Passing None falls into the running-state branch of UpdateTestStatus and can queue a
            // panel setup, since the loaded flag may still be false.
            UpdateTestStatus(TestRunStatus.None);
            soundPlayer?.Stop();
            soundPlayer = null;
            if (statisticsPanel != null)
            {
                statisticsPanel.CloseDialog();
            }
        }

        public bool CanClose()
        {
            // Closing is refused while a test is running.
            return !dataModel.IsTestRunning();
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            bool supported = false;
            if (nodeType == (long)NodeType.Test)
            {
                supported = true;
            }
            return supported;
        }
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Work;
        }

        public bool IsSupportedSubType(string subType)
        {
            return subType == "DORVOVIKAutoTestSetting";
        }

        private DORVOVIKPanel LoadPanelScript(string panelFile)
        {
            DORVOVIKPanel panelDORVOVIK = null;
            // The XAML's BaseUri is the directory of the panel file, so relative URIs inside the
            // XAML resolve against that folder.
            string windowsFormPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), panelFile);
            string windowsFormDir = Path.GetDirectoryName(windowsFormPath);
            try
            {
                // A missing file returns null with no message. Only parse or read exceptions are
                // shown and logged.
                if (File.Exists(windowsFormPath))
                {
                    string xaml = File.ReadAllText(windowsFormPath);
                    // Prefixes relative Source paths with Script\ and gives every CheckBox a style
                    // before the text is parsed.
                    xaml = ModifyRelativePathInXaml(xaml);
                    xaml = AddPropertyToControl(xaml, "<CheckBox", @"Style=""{StaticResource BorderCheckBox}"" BorderThickness=""0"" ");
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xaml)))
                    {
                        ParserContext parserContext = new ParserContext { BaseUri = new Uri(windowsFormDir, UriKind.Absolute) };
                        // The "as" cast returns null when the XAML root is not a DORVOVIKPanel.
                        panelDORVOVIK = XamlReader.Load(stream, parserContext) as DORVOVIKPanel;
                    }
                }
            }
            catch (Exception e)
            {
                panelDORVOVIK = null;
                MessageDialog.ShowError(Application.Current.MainWindow, $"加载测试执行器失败。详细错误：{e.Message}");
                Log.LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"加载测试执行器失败。详细错误：{e.Message}");
            }
            return panelDORVOVIK;
        }

        /// <summary>
        /// The first call after Open or Start queues the panel setup at ContextIdle, so the
        /// dynamically loaded panel is filled only after layout has settled. The panelDORVOVIKLoaded
        /// flag keeps later status changes from setting it up again.
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status)
        {
            // The queued action captures the status passed in now. At ContextIdle priority it runs
            // after layout and rendering work already waiting on the dispatcher.
            if (!panelDORVOVIKLoaded)
            {
                panelDORVOVIKLoaded = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    panelDORVOVIK?.Setup(dataModel.DORVOVIKSetting);
                    ConvertDataToFrame(status.IsTestFinished());
                }), DispatcherPriority.ContextIdle, null);
            }
            // Created state: only the start area shows, with the operation area and save button
            // hidden.
            if (status.IsTestCreated())
            {
                rdMiddle.Height = new GridLength(1, GridUnitType.Star);
                startPanel.Visibility = Visibility.Visible;
                runPanel.Visibility = Visibility.Collapsed;
                operationPanel.Visibility = Visibility.Collapsed;
                btnSave.Visibility = Visibility.Collapsed;
                testExecutor?.SetStatus(TestStatus.Created);
            }
            else if (status.IsTestFinished())
            {
                rdMiddle.Height = new GridLength(1, GridUnitType.Star);
                startPanel.Visibility = Visibility.Collapsed;
                runPanel.Visibility = Visibility.Visible;
                operationPanel.Visibility = Visibility.Visible;
                btnSave.Visibility = Visibility.Visible;
                // The confirmor area appears only once a tester name has been recorded.
                spConfirmor.Visibility = this.dataModel.Setting.Tester.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                bdMonitor.Visibility = Visibility.Visible;
                bdGraph.Visibility = Visibility.Collapsed;
                monitorPanel.SetMode(false);
                monitorPanel.SetAlarmAckEnable(false);
                monitorPanel.SetAppendMarkEnable(CanAppendMark());
                monitorPanel.SetDeleteMarkEnable(CanAppendMark());
                monitorPanel.UpdateData();
                testExecutor?.SetStatus(TestStatus.Finished);
            }
            else
            {
                if (graphMonitorExist)
                {
                    bdMonitor.Visibility = Visibility.Collapsed;
                    bdGraph.Visibility = Visibility.Visible;
                }
                else
                {
                    bdMonitor.Visibility = Visibility.Visible;
                    bdGraph.Visibility = Visibility.Collapsed;
                }
                if (hideDORVOVIKPanelOnRunning)
                {
                    rdMiddle.Height = new GridLength(0);
                }
                else
                {
                    rdMiddle.Height = new GridLength(1, GridUnitType.Star);
                }
                startPanel.Visibility = Visibility.Collapsed;
                runPanel.Visibility = Visibility.Visible;
                operationPanel.Visibility = Visibility.Collapsed;
                monitorPanel.SetMode(true);
                monitorPanel.SetAlarmAckEnable(false);
                monitorPanel.SetAppendMarkEnable(CanAppendMark());
                monitorPanel.SetDeleteMarkEnable(CanAppendMark());
                testExecutor?.SetStatus(TestStatus.Running);
            }
            monitorPanel.LayoutMonitorPanel();
        }

        /// <summary>
        /// For a finished test it fills the panel from stored data. Otherwise it stamps the current
        /// user as tester and today as the sample date. Either way it then refreshes the date
        /// fields and the user lists.
        /// </summary>
        private void ConvertDataToFrame(bool finished)
        {
            if (finished)
                //被测试数据信息
                panelDORVOVIK?.ConvertDataToFrame();
            else
            {
                dataModel.Setting.Tester = this.dataModel.ServerDataModel.CurrentUser.Name;
                dataModel.Setting.SampleDate = DateTime.Now;
            }
            // DateTime.MinValue marks a date as unset and is shown as an empty field.
            // ConvertFrameToData writes MinValue back for an empty picker.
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
            userList.Clear();
            // A blank entry with ID -1 lets the combo boxes show no user.
            userList.Add(new User() { ID = -1, Name = " " });
            foreach (User u in dataModel.ServerDataModel.UserList)
            {
                userList.Add(new User() { ID = u.ID, Name = u.Name });
            }

            // remove user "All"
            userList.Remove((from u in userList where u.ID == User.AllUserID select u).FirstOrDefault());

            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;
            // The combo text is set from the stored names, so a name missing from the list still
            // shows.
            cbTester.Text = this.dataModel.Setting.Tester;
            cbConfirmor.Text = this.dataModel.Setting.Confirmor;
        }

        /// <summary>
        /// Copies the panel and header fields back into the setting, which is the reverse of
        /// ConvertDataToFrame.
        /// </summary>
        private void ConvertFrameToData()
        {
            //载荷测试数据
            panelDORVOVIK?.ConvertFrameToData();
            //被测试数据信息
            dataModel.Setting.Tester = cbTester.Text;
            dataModel.Setting.Confirmor = cbConfirmor.Text;
            if (tbTestDate.SelectedDate != null)
            {
                dataModel.Setting.SampleDate = tbTestDate.SelectedDate.Value;
            }
            else
            {
                dataModel.Setting.SampleDate = DateTime.MinValue;
            }
            if (tbCheckDate.SelectedDate != null)
            {
                dataModel.Setting.SampleGotDate = tbCheckDate.SelectedDate.Value;
            }
            else
            {
                dataModel.Setting.SampleGotDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Fetches the stored project as the old version to diff against, copies the UI into the
        /// setting, optionally appends the change history, and then writes the complete setting.
        /// The write is skipped when the fetch failed, and that error is returned.
        /// </summary>
        private ErrorCode SaveContent(bool includeChangeHistory, out bool confirm)
        {
            TestSetting oldTS = null;
            DORVOVIKAutoTestSetting oldSetting = null;
            ErrorCode err = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                client.GetProject(dataModel.Setting.ID, out oldTS);
            });
            if (err == ErrorCode.SUCCESS && oldTS != null)
            {
                // oldSetting stays null when the fetch fails or returns nothing, and it is passed
                // to MakeChangeHistory as it is.
                oldSetting = new DORVOVIKAutoTestSetting(oldTS);
            }
            // Focus is moved to a dummy control before the input controls are read.
            tbDummy.Focus();
            ConvertFrameToData();
            var newSetting = dataModel.DORVOVIKSetting;
            // Counts as a confirmation when the confirmor name equals the current user's name.
            // OnSave uses this to choose its message.
            confirm = newSetting.Setting.Confirmor == dataModel.ServerDataModel.CurrentUser.Name;
            String chg = DORVOVIKManualTestSetting.MakeChangeHistory(oldSetting, newSetting, this.dataModel.ServerDataModel.CurrentUser.Name, confirm);
            if (includeChangeHistory)
            {
                // Adds a line break between existing history and the new entry, unless the history
                // is empty, already ends with one, or the new entry contains "校核人员：".
                if (dataModel.DORVOVIKSetting.History.Length > 0 && !dataModel.DORVOVIKSetting.History.EndsWith(Environment.NewLine) && chg.IndexOf("校核人员：") < 0)
                {
                    dataModel.DORVOVIKSetting.History += Environment.NewLine;
                }
                dataModel.DORVOVIKSetting.History += chg;
            }
            if (err == ErrorCode.SUCCESS)
            {
                err = TestServiceExecutor.Execute((TestServiceClient client) =>
                {
                    client.UpdateTest(dataModel.DORVOVIKSetting.GetCompleteSetting());
                });
            }
            return err;
        }

        private void ClearContent()
        {
            // Resets the panel and pushes the resulting setting with the silent update. The
            // ErrorCode from that call is not checked.
            panelDORVOVIK?.Initialize();

            TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                client.UpdateTestSilently(dataModel.DORVOVIKSetting.GetCompleteSetting());
            });
        }

        private static string ModifyRelativePathInXaml(string xaml)
        {
            // Runs the ImageSource pass first. In the second pass, the Source=" inside
            // ImageSource=" is preceded by 'e', not whitespace, so it is not prefixed a second
            // time.
            xaml = ModifyRelativePathInXaml(xaml, @"ImageSource=""");
            xaml = ModifyRelativePathInXaml(xaml, @"Source=""");
            return xaml;
        }

        /// <summary>
        /// Copies xaml chunk by chunk and adds Script\ after each keyword that follows a space, tab
        /// or line break. For example, &lt;Image Source="a.png"/&gt; becomes &lt;Image
        /// Source="Script\a.png"/&gt;. Matching ignores case, but the keyword is always written
        /// back as given.
        /// </summary>
        private static string ModifyRelativePathInXaml(string xaml, string keyword)
        {
            string result = "";
            int pos = 0;
            int relativeImageSourcePos = 0;
            // The loop ends once IndexOf returns -1, after the remaining tail has been appended.
            while (pos >= 0 && relativeImageSourcePos >= 0)
            {
                relativeImageSourcePos = xaml.IndexOf(keyword, pos, StringComparison.OrdinalIgnoreCase);
                if (relativeImageSourcePos > 0)
                {
                    result += xaml.Substring(pos, relativeImageSourcePos - pos);
                    // The whitespace check keeps longer attribute names that end in the keyword
                    // from being changed.
                    if (xaml[relativeImageSourcePos - 1] == ' ' || xaml[relativeImageSourcePos - 1] == '\t' || xaml[relativeImageSourcePos - 1] == '\n' || xaml[relativeImageSourcePos - 1] == '\r')
                    {
                        result += keyword + @"Script\";
                    }
                    else
                    {
                        result += keyword;
                    }
                    pos = relativeImageSourcePos + keyword.Length;
                }
                else
                {
                    result += xaml.Substring(pos);
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts the property text right after each case-insensitive match of the keyword. For
        /// example, &lt;CheckBox Content="A"/&gt; becomes &lt;CheckBox Style="{StaticResource
        /// BorderCheckBox}" BorderThickness="0"  Content="A"/&gt;.
        /// </summary>
        private static string AddPropertyToControl(string xaml, string controlKeyword, string property)
        {
            string result = "";
            int pos = 0;
            int controlPos = 0;
            while (pos >= 0 && controlPos >= 0)
            {
                controlPos = xaml.IndexOf(controlKeyword, pos, StringComparison.OrdinalIgnoreCase);
                if (controlPos > 0)
                {
                    result += xaml.Substring(pos, controlPos - pos);

                    // The keyword is written back as given, followed by the property and a
                    // trailing space that separates it from the attributes already there.
                    result += controlKeyword + " " + property + " ";

                    pos = controlPos + controlKeyword.Length;
                }
                else
                {
                    result += xaml.Substring(pos);
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the DLL from a path relative to the executable and creates an instance of the
        /// first exported type that implements an interface named ITestExecutor. It returns null
        /// when the file is missing, no type matches, or loading throws, and only the failure cases
        /// are logged.
        /// </summary>
        private ITestExecutor LoadTestExecutor(string relativePath)
        {
            ITestExecutor testExecutor = null;
            string dllPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), relativePath);
            if (File.Exists(dllPath))
            {
                try
                {
                    Assembly library = Assembly.LoadFrom(dllPath);
                    if (library != null)
                    {
                        Type[] types = library.GetTypes();
                        for (int i = 0; i < types.Length; i++)
                        {
                            // The interface is matched by name, so a type counts even when its
                            // ITestExecutor comes from a different assembly.
                            if (types[i].GetInterface("ITestExecutor") != null)
                            {
                                // Activator.CreateInstance needs a public parameterless
                                // constructor. If the created object does not cast to this
                                // ITestExecutor, the result is null.
                                testExecutor = Activator.CreateInstance(types[i]) as ITestExecutor;
                                break;
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"WorkPanelDORVOVIKAutoTestRunner.LoadTestExecutor failed. DLLPath:{dllPath}");
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, $"WorkPanelDORVOVIKAutoTestRunner.LoadTestExecutor failed. DLLPath:{dllPath}, Exception:{e.Message}");
                }
            }
            return testExecutor;
        }

        /// <summary>
        /// Returns true when there is no setting or when every group has zero channels. Start
        /// refuses to run in that case and reports NoMeasuredChannel.
        /// </summary>
        private Boolean IsEmptyGroupChannel()
        {
            bool empty = true;
            if (dataModel != null && dataModel.Setting != null)
            {
                foreach (TestGroupSetting g in dataModel.Setting.Groups)
                {
                    if (g.Channels.Count != 0)
                    {
                        empty = false;
                        break;
                    }
                }
            }
            return empty;
        }

        private bool CanAppendMark()
        {
            bool canAppend = false;
            // With no logged-in user, both permission checks return false.
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                canAppend = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AddMark);
            }
            return canAppend;
        }
        private bool CanAckAlarm()
        {
            bool canAck = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                canAck = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AckAlarm);
            }
            return canAck;
        }

        private void SetupDeviceStatusList()
        {
            List<DeviceSetting> deviceMetas = dataModel.GetDeviceInfo();
            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> statusList = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();
            foreach (DeviceSetting device in deviceMetas)
            {
                int type = 0;
                // A DeviceType that does not parse leaves type at 0.
                int.TryParse(device.DeviceType, out type);
                string typeName = DeviceHelper.GetDeviceTypeName(type, device.Address);
                string addr = DeviceHelper.MakeShortAdress(type, device.Address);
                // Each device starts as NORMAL. Later changes arrive through
                // OnDeviceStatusChanged.
                statusList.Add(new MelviRix.WPF.Controls.Monitor.DeviceInfo() { Name = device.Name, DevType = typeName, Address = addr, Status = DeviceStatus.NORMAL });
            }
            monitorPanel.SetupDeviceStatus(statusList);
        }

        /// <summary>
        /// Runs once the model's data source exists. It hides the main window's busy indicator and
        /// binds the monitor, the visible graph and the executor to the provider, starting with
        /// monitor group 0.
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            IBusyIndicator busyIndicatorHost = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicatorHost != null)
            {
                busyIndicatorHost.HideProgressIndicator();
            }
            DisplaySetting dispSetting = dataModel.GetDisplaySetting();
            IDataProvider dataProvider = dataModel.GetDataProvider();
            monitorPanel.Setup(dataProvider, dispSetting, 0, dataModel.IsTestRunning(), dataModel.IsTestFinished());
            monitorPanel.Start();
            monitorPanel.LayoutMonitorPanel();
            if (!dataModel.IsTestFinished())
            {
                // TOTAL update mode is set only for a test that is not yet finished.
                monitorPanel.SetUpdateMode(UpdateMode.TOTAL);
            }
            // graphPanel is set up only if UpdateTestStatus has already made it visible.
            if (bdGraph.Visibility == Visibility.Visible)
            {
                graphPanel.Setup(dataProvider, dispSetting, 0);
            }
            if (testExecutor != null)
            {
                testExecutor.Setup(dataProvider, dispSetting);
                // The executor starts here, once data exists, not in Start.
                testExecutor.Start();
            }
        }
        /// <summary>
        /// Refreshes only the views that are visible. The executor's UpdateData returning true
        /// counts as a request to stop, which is passed to the auto-stop callback that Start
        /// installed.
        /// </summary>
        private void OnDataUpdated(object sender, EventArgs e)
        {
            if (bdMonitor.Visibility == Visibility.Visible)
            {
                monitorPanel.UpdateData();
            }
            if (bdGraph.Visibility == Visibility.Visible)
            {
                graphPanel.UpdateData(true);
            }
            if (testExecutor != null)
            {
                if (testExecutor.UpdateData(true))
                {
                    if (dataModel.OnTestAutoStopEvent != null)
                        dataModel.OnTestAutoStopEvent(this, null);
                }
            }
        }
        void OnMarkUpdated(object sender, int startIndex, int endIndex)
        {
            // The range is inclusive. For example, 2 to 4 reads marks 2, 3 and 4, and any mark the
            // provider cannot return is skipped.
            for (int i = startIndex; i <= endIndex; i++)
            {
                DataMark mark = new DataMark();
                if (dataModel.GetDataProvider().GetMark(i, ref mark))
                    monitorPanel.AppendMark(mark);
            }
        }

        private void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            List<DeviceCommStatus> statusList = dataModel.GetDeviceStatus();
            List<MelviRix.WPF.Controls.Monitor.DeviceStatus> newStatus = new List<MelviRix.WPF.Controls.Monitor.DeviceStatus>();
            foreach (DeviceCommStatus status in statusList)
            {
                // Each communication status is cast directly to the monitor's DeviceStatus type,
                // and the list order is kept.
                newStatus.Add((DeviceStatus)status);
            }
            monitorPanel.UpdateDeviceStatus(newStatus);
        }

        private void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            // The ack button is enabled only while an alarm is held. The sound plays only when the
            // app setting AlarmSound also allows it.
            monitorPanel.SetAlarmAckEnable(dataModel.AlarmShowHold);
            if (dataModel.AlarmShowHold && dataModel.ServerDataModel.AppSetting.AlarmSound)
            {
                monitorPanel.PlayAlarmSound();
            }
            else
            {
                monitorPanel.StopAlarmSound();
            }
        }
        private void OnEditDisplaySetting(object sender, EventArgs e)
        {
            IDataProvider dataProvider = dataModel.GetDataProvider();
            DisplaySetting dispSetting = dataModel.GetDisplaySetting();
            if (dataProvider != null && dispSetting != null)
            {
                int monitorGroupNo = 0;
                // The dialog edits a clone, so cancelling leaves the active display setting
                // untouched.
                DisplaySetting newDispSetting = DisplaySettingHelper.Clone(dispSetting);
                DisplaySettingPanel panel = new DisplaySettingPanel(DataSourceType.WORK_DISPLAY_SETTING, 1000, 1);
                List<IDataProvider> dataProviders = new List<IDataProvider>() { dataProvider };
                panel.Setup(dataProviders, newDispSetting, dispSetting.labelMode, monitorGroupNo, false);
                CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, panel, (s) => true)
                {
                    Width = 1000,
                    Height = 530
                };
                bool?result = dialog.ShowDialog();
                if (result != null && result.Value)
                {
                    monitorGroupNo = panel.ActiveGroupNo;
                    dispSetting = newDispSetting;
                    dataModel.SetDisplaySetting(dispSetting);

                    // After the monitor is set up again with the chosen group, all marks are
                    // re-added from 0 to MarkNum - 1. With MarkNum 0 the range is 0 to -1 and
                    // nothing is added.
                    monitorPanel.Setup(dataProvider, dispSetting, monitorGroupNo, dataModel.IsTestRunning(), dataModel.IsTestFinished());
                    OnMarkUpdated(this, 0, dataProvider.MarkNum - 1);
                }
            }
        }
        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                panelEvent.Invoke(this, WorkPanelEventType.Close, null);
            }
        }
        private void OnSave(object sender, RoutedEventArgs e)
        {
            bool confirm = false;
            // Saving here includes the change history, unlike the saves in Start and Stop.
            ErrorCode err = SaveContent(true, out confirm);
            if (err == ErrorCode.SUCCESS)
            {
                if (!confirm)
                    MessageDialog.ShowMessage(Application.Current.MainWindow, "完成数据编辑。");
                else
                    MessageDialog.ShowMessage(Application.Current.MainWindow, "完成数据校核。");
                // The setting is reloaded from the model after saving, and the panel is refilled
                // only if that reload succeeds.
                err = dataModel.LoadSetting();
                if (err == ErrorCode.SUCCESS)
                {
                    panelDORVOVIK?.ConvertDataToFrame();
                }                
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, err, this.Name);
            }
        }
        void OnStatusChanged(object o, TestRunStatus oldStatus, TestRunStatus newStatus)
        {
            // The event arguments are ignored, and the model's current status is used instead.
            UpdateTestStatus(dataModel.TestStatus);
            if (StatusChanged != null)
                StatusChanged(this, null);
        }
        private void OnHistory(object sender, RoutedEventArgs e)
        {
            // Holding left Ctrl and left Shift fills the panel with demo data numbered by demoNo
            // instead of opening the history dialog.
            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
            {
                DORVOVIKPanel panel = svPanel.Content as DORVOVIKPanel;
                if (panel != null)
                    panel.SetDemoData(demoNo++);
            }
            else
            {
                HistoryPanel panel = new HistoryPanel();
                panel.Setup(dataModel.DORVOVIKSetting.History);
                CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, "变更履历", false, panel)
                {
                    Width = 800,
                    Height = 600
                };
                dialog.ShowDialog();
            }
        }
        private void OnSettingChanged(object sender, EventArgs args)
        {
            panelDORVOVIK?.Setup(dataModel.DORVOVIKSetting);
        }
        private void OnTestInterrupted(object s, EventArgs e)
        {
            // When the user declines to continue after a communication error, the test is
            // cancelled.
            if (!MessageDialog.ShowWarning(Application.Current.MainWindow, @"试验连接的仪表中有通信错误，是否继续测试？"))
            {
                Cancel();
            }
        }
        public TestRunStatus GetStatus()
        {
            return dataModel.TestStatus;
        }

        public EventHandler StatusChanged { get; set; }
        public EventHandler AutoStartNext { get; set; }
        public TestSetting GetTestSetting()
        {
            return dataModel.Setting;
        }

        /// <summary>
        /// Saves the content first, but only when the data source list is not empty. It then
        /// installs the auto-stop callback and starts the test if at least one group has channels.
        /// </summary>
        public ErrorCode Start()
        {
            tbDummy.Focus();
            ErrorCode err = ErrorCode.SUCCESS;
            bool confirm = false;
            if (dataModel.DORVOVIKSetting.dataSource.Count > 0)
            {
                err = SaveContent(false, out confirm);
            }
            // Resetting this makes the next status update queue a fresh panel setup.
            panelDORVOVIKLoaded = false;
            if (err == ErrorCode.SUCCESS)
            {
                if (AutoStartNext != null)
                {
                    // The auto-stop callback exists only when the host set AutoStartNext. It stops
                    // the test and then raises AutoStartNext if "继续下个试验" was true.
                    dataModel.OnTestAutoStopEvent = (s, e) => { 
                        Stop(); 
                        if (autoStartNextTest)
                            AutoStartNext(this, null);
                    };
                }
                else
                    dataModel.OnTestAutoStopEvent = null;
                if (!IsEmptyGroupChannel())
                {
                    err = dataModel.StartTest();
                }
                else
                {
                    err = ErrorCode.NoMeasuredChannel;
                }
                // Display min and max are reset only when the app setting RealtimeTrendShareY is
                // "1" and the start succeeded.
                string shareY = ConfigurationManager.AppSettings["RealtimeTrendShareY"];
                if (err == ErrorCode.SUCCESS && shareY == "1")
                {
                    dataModel.ResetDisplayMinMax();
                }
            }

            if (!string.IsNullOrEmpty(soundMessageFile))
            {
                // A new player is created for each Start. Stop, Cancel and Close stop it and drop
                // it.
                soundPlayer = new SoundPlayer();
                soundPlayer.SoundLocation = soundMessageFile;
                soundPlayer.Play();
            }

            return err;
        }
        /// <summary>
        /// The steps run in order: stop the executor, hide the dialog, stop the sound, save without
        /// history, stop the test, reload the setting and refill the panel. Each model step runs
        /// only if the one before it succeeded.
        /// </summary>
        public ErrorCode Stop()
        {
            testExecutor?.Stop();
            
            if (messageDialog != null) { messageDialog.HideDialog(); }
            soundPlayer?.Stop();
            soundPlayer = null;
            
            bool confirm = false;
            ErrorCode err = SaveContent(false, out confirm);
            if (err == ErrorCode.SUCCESS)
            {
                err = dataModel.StopTest();
            }
            if (err == ErrorCode.SUCCESS)
            {
                err = dataModel.LoadSetting();

                if (err == ErrorCode.SUCCESS)
                {
                    panelDORVOVIK?.ConvertDataToFrame();
                }                 
            }
            monitorPanel.StopAlarmSound();

            monitorPanel.SetMaxScale(10000);
            return err;
        }

        /// <summary>
        /// Unlike Stop, this discards the panel content instead of saving it. It cancels a running
        /// test and resets one that is not running.
        /// </summary>
        public ErrorCode Cancel()
        {
            if (messageDialog != null) { messageDialog.HideDialog(); }
            soundPlayer?.Stop();
            soundPlayer = null;

            ClearContent();
            ErrorCode err = ErrorCode.SUCCESS;
            if (dataModel.IsTestRunning())
            {
                err = dataModel.CancelTest();
            }
            else
            {
                err = dataModel.ResetTest();
            }
            monitorPanel.StopAlarmSound();
            return err;
        }

        public void ExportBinary(string path)
        {
            if (!dataModel.ExportBinaryFiles(path))
            {
                MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.ExportBinFail);
            }            
        }
        public void ExportCSV(CSVExportSetting csvSetting)
        {
            long start, end;
            monitorPanel.GetCursor(out start, out end);
            // Cursors can be placed in either order, so they are swapped first. For example, 500
            // and 200 export the range 200 to 500.
            if (start > end)
            {
                long temp = start;
                start = end;
                end = temp;
            }

            dataModel.ExportCSV(csvSetting, start, end, csvSetting.skipDataNum, csvSetting.stepDataNum);
        }

        public void MakeStatistic()
        {
        }
        public bool CanMakeStatistic()
        {
            return false;
        }

        public bool CanExportCSV()
        {
            return true;
        }
        public bool CanExportBinary()
        {
            return true;
        }

        public DisplaySetting GetDispSetting()
        {
            return dataModel.GetDisplaySetting();
        }
        public IDataProvider GetDataProvider()
        {
            return dataModel.GetDataProvider();
        }
        public string GetDataFolder()
        {
            return dataModel.WorkFolder;
        }
        /// <summary>
        /// With no path given, the image is written to the work folder under the name the setting
        /// generates.
        /// </summary>
        public void ExportImage(string path = "")
        {
            if (path == "")
            {
                path = Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
            }
            // All data blocks are loaded first so the saved images cover the whole test.
            dataModel.LoadAllDataBlock(null);
            // The shared static channel label converter is swapped out while the images are saved
            // and restored afterwards, so other users of it keep their own labels.
            ChannelNoConvertHandler olConvertor = TagInfoUtility.ChannelNoConvertor;
            var devices = dataModel.GetDeviceInfo();
            TagInfoUtility.ChannelNoConvertor = (tag) => 
            {
                int index = tag.devIndex;
                string devName = "";
                if (index >= 0 && index < devices.Count)
                {
                    devName = devices[index].Name;
                }
                // Uses the device channel number when it is positive and the channel info number
                // otherwise. The label is prefixed with the device name when the device index is
                // in range, for example "DevA" plus " " plus the channel label.
                string chName = ChannelLabelMaker.MakeDevChannelLabel((uint)(tag.devChNo > 0 ? tag.devChNo : tag.channelInfo.no));
                string chLabel = "";
                if (!string.IsNullOrEmpty(devName))
                {
                    chLabel = devName + " " + chName;
                }
                else
                {
                    chLabel = chName;
                }
                return chLabel;
            };
            monitorPanel.SaveTrendImages(path, 1280, 768);
            TagInfoUtility.ChannelNoConvertor = olConvertor;
        }
        public void MakeReportData(JToken obj, SystemData sysData)
        {
            dataModel.GenerateReport(sysData, obj);
        }

        public void MakeRangeMath()
        {
            if (statisticsPanel == null)
            {
                // Passes whether ProductMode equals "ToiletCover" to the statistics panel
                // constructor.
                statisticsPanel = new WDataStatisticsPanel(dataModel.ServerDataModel.ProductMode == "ToiletCover");
                // The handler is attached only once, when the panel is created. It disables the
                // panel during the asynchronous calculation and enables it again in the callback.
                statisticsPanel.ReCalculateEvent += (object sender, EventArgs args) =>
                {
                    long rangeStart, rangeEnd;
                    monitorPanel.GetCursor(out rangeStart, out rangeEnd);
                    int focusTrendIndex = monitorPanel.FocusTrendIndex;
                    statisticsPanel.IsEnabled = false;
                    dataModel.GenerateStatisticAysnc(focusTrendIndex, rangeStart, rangeEnd, (List<StatisticResult> results) =>
                    {
                        DisplaySetting disp = dataModel.GetDisplaySetting();
                        statisticsPanel.Setup(results, disp.labelMode, disp.timeMode);
                        statisticsPanel.IsEnabled = true;
                    });
                };
            }
            // When the panel is hidden, it computes over the current cursor range and the focused
            // trend, then opens a dialog 580 wide per valid result. When it is already shown, the
            // panel is recalculated instead.
            if (!statisticsPanel.IsVisible)
            {
                long rangeStart, rangeEnd;
                monitorPanel.GetCursor(out rangeStart, out rangeEnd);
                int focusTrendIndex = monitorPanel.FocusTrendIndex;
                dataModel.GenerateStatisticAysnc(focusTrendIndex, rangeStart, rangeEnd, (List<StatisticResult> results) =>
                {
                    CustomResizableDialog dialog = new CustomResizableDialog(Application.Current.MainWindow, "区间数据统计", false, statisticsPanel)
                    {
                        Width = 580 * MultiIntervalStatisticPanel.CalcValidResultNum(results),
                        Height = 400,
                        CloseButtonVisible = Visibility.Collapsed
                    };
                    statisticsPanel.Dialog = dialog;
                    dialog.Show();
                    DisplaySetting disp = dataModel.GetDisplaySetting();
                    statisticsPanel.Setup(results, disp.labelMode, disp.timeMode);
                });
            }
            else
            {
                statisticsPanel.Calculate();
            }
            // Dialog is assigned inside the asynchronous callback, so on the first call it may
            // still be null and the panel is not brought to the front.
            if (statisticsPanel.Dialog != null)
            {
                statisticsPanel.BringToFront();
            }
        }
        public bool CanMakeRangeMath()
        {
            return true;
        }

        public bool CanMakeReport()
        {
            return true;
        }
    }
}
