/*
 * Main window of the test client: it wires the navigator tree, the work panel selector, the
 * message manager, the timers and the server data model together. The constructor applies skin and
 * language, builds the UI, loads settings and logging, and hooks navigator and panel events. On
 * Loaded the window shows the offline tree and then opens the login unless command-line automation
 * handled startup. Tree selections and panel events set activeNode, activeSubNodes and
 * selectedNodes, which the toolbar and later panel events read back; panel saves and creations
 * then refresh the affected tree nodes. A one-second timer polls messages and server status while
 * logged in, and the close button saves the selected node before asking to quit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Configuration;
using Microsoft.Win32;
using System.Windows.Controls.Ribbon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using MelviRix.TestServer;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using MelviRix.Test.Navigation;
using MelviRix.Test.Logic;
using MelviRix.Test.Condition;
using MelviRix.Test.Script;
using MelviRix.Message;
using MelviRix.FileService;
using MelviRix.Data.Core;
using MelviRix.ZENTATIX.LibAlarm;



using MelviRix.Log;

using CustomWindow;
using MelviRix.Monitor;


namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : EssentialWindow, IBusyIndicator
    {
        #region 変数宣言

        /// <summary>
        /// Win32 import that sets the calling thread's user-interface language ID and returns that
        /// ID, or 0 on failure.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern ushort SetThreadUILanguage(ushort _languageId);

        /// <summary>
        /// Win32 pair that finds the monitor holding a window and fills a MONITORINFO with its
        /// bounds and work area.
        /// </summary>
        [DllImport("user32")]
        internal static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

        [DllImport("User32")]
        internal static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        /// <summary>
        /// Node that toolbar and panel actions act on; set by tree selection and by SelectNode
        /// panel events, and read back when panels report saves.
        /// </summary>
        private Node activeNode;
        private List<Node> activeSubNodes;
        /// <summary>
        /// Multi-selection reported by a panel as a node list; every tree selection resets it to
        /// null.
        /// </summary>
        private List<Node> selectedNodes;
        /// <summary>
        /// While false, the timer skips message and server polling, and close and auto-exit skip
        /// Logout.
        /// </summary>
        private bool logined;
        /// <summary>
        /// Base folder for local files; on close the app settings are written to workFolder + "\\"
        /// + appSettingFile in Unicode.
        /// </summary>
        private string workFolder = @"c:\DAQTestClient_Data";
        private string appSettingFile = "AppSetting.ini";
        private string waveMonitorViewSettingFile = "WaveMonitorViewSetting.ini";
        private string trendMonitorViewSettingFile = "TrendMonitorViewSetting.ini";
        private string logPicFile = "logoPicture.jpg";
        private TimeSpan serverTimeDiff;
        private InstantMessageManager messageManager;
        private System.Windows.Forms.Timer autoTestTimer;
        /// <summary>
        /// Seconds handed to the waiting message built in the constructor; autoTestTimer ticks once
        /// a second but is not started here.
        /// </summary>
        private int autoTestWaitTimeSec = 10;
        private int autoTestWaitingSec;
        private Message autoTestWaitingMsg;
        private CloneObject cloneObj = new CloneObject();
        
        private System.Windows.Forms.Timer execTimer;
        /// <summary>
        /// Tick count of execTimer; it is 0 on the first tick, so both polling branches run then:
        /// messages on ticks 0, 2, 4 and server status on ticks 0, 60, 120.
        /// </summary>
        private long execTimerCounter;

        /// <summary>
        /// The same list instance is given to NodeHandlerFactory, so entries added to either are
        /// seen by both.
        /// </summary>
        private List<INodeHandler> nodeHandlers = new List<INodeHandler>();

        private ServerInfo serverInfo;

        /// <summary>
        /// Created in the Loaded handler with this window as owner, so they stay above it and close
        /// with it.
        /// </summary>
        private LoadingWaitWindow loadingWaitWnd = null;
        private LoadingProgressWindow loadingProgressWnd = null;

        private ITestServicePlugin testServicePlugin = null;

        private AlarmLight alarmLight = new AlarmLight();

        /// <summary>
        /// Result of HandleCommandLine; when true the automatic login prompt on Loaded is skipped.
        /// </summary>
        private bool automation;
        private bool mouseDoubleClick;
        private Point _mouseStartPosition;
        private Point _windowStartPosition;
        private Size _windowStartSize;
        private int ThumbThickness = 3;

        /// <summary>
        /// Auto-exit fires 30 minutes after this moment; the MaxValue default makes DateTime.Now
        /// minus it negative, so it never fires until a real time is assigned.
        /// </summary>
        private DateTime overdueLoginTime = DateTime.MaxValue;

        #endregion

        #region 构造函数

        /// <summary>
        /// Skin and language are applied before InitializeComponent, so the XAML elements are
        /// created after both are set.
        /// </summary>
        public MainWindow()
        {
            InitSkin();
            InitLanguage();

            InitializeComponent();

            TestServiceClient tsClient = new TestServiceClient();
            FileServiceClient fsClient = new FileServiceClient();

            LoadAppConfig();

            InitializeWorkFolder();
            InitializeLogSystem();

            InitializeGroupMonitorViewSetting();

            // When an OEM name is configured, the title becomes that name followed by the
            // IDS_ManageSoft resource text in both the custom title bar and the window title.
            string OEMName = ConfigurationManager.AppSettings["OEMName"];
            if (OEMName.Length > 0)
            {
                title.Content.ToString();
                title.Content = OEMName + Resource.IDS_ManageSoft;
                this.Title = OEMName + Resource.IDS_ManageSoft;
            }

            serverTimeDiff = TimeSpan.Zero;

            // The message manager writes into messageBox and drives alarmLight; its test status
            // event refreshes the matching test node in the tree.
            messageManager = new InstantMessageManager(messageBox, alarmLight);
            messageManager.TestStatusChangedEvent += OnTestStatusChanged;

            // When a logo file exists under the image folder it takes the header slot in place of
            // the message box.
            String fullPathLogoPic = GetLogoPicFullPath(logPicFile);
            if (File.Exists(fullPathLogoPic))
            {
                messageBox.Visibility = Visibility.Hidden;
                logoPic.Visibility = Visibility.Visible;
                logoPic.Source = new BitmapImage(new Uri(fullPathLogoPic)); 
            }
            else
            {
                messageBox.Visibility = Visibility.Visible;
                logoPic.Visibility = Visibility.Hidden; 
            }

            // WinForms timer at 1000 ms; its Tick arrives through the UI thread's message loop, so
            // the handler can touch WPF controls directly.
            execTimer = new System.Windows.Forms.Timer();
            execTimer.Interval = 1000;
            execTimer.Tick += execTimer_Tick;
            execTimer.Start();
            execTimerCounter = 0;

            this.autoTestTimer = new System.Windows.Forms.Timer();
            this.autoTestTimer.Interval = 1000;
            this.autoTestTimer.Tick += autoTestTimer_Tick;
            // The waiting message is built once and reused, with autoTestWaitTimeSec among its
            // arguments.
            this.autoTestWaitingMsg = new Message("等待下一个测试开始", true, MessageType.Summary, true, false, this.autoTestWaitTimeSec, false, false, false, false);

            this.navigator.SelectedNodeChanged += OnSelectNode;
            this.navigator.CanChangeNode += OnCanChangeNode;
            this.navigator.DropNodeEvent += OnDropNode;
            this.navigator.CanDropNodeEvent += OnCanDropNode;
            this.workPanelSelector.PanelEvent += OnPanelEvent;

            LoadPlugin();

            NodeHandlerFactory.NodeHandlerList = nodeHandlers;

            // Channel labels use the device channel number when it is positive and otherwise the
            // channel's own number; for example devChNo 0 and channelInfo.no 5 give the label for
            // 5.
            TagInfoUtility.ChannelNoConvertor = delegate(TagInfo tag)
            {
                return ChannelLabelMaker.MakeDevChannelLabel((uint)(tag.devChNo > 0 ? tag.devChNo : tag.channelInfo.no));
            };

            ReportMakerBase.ServerDataModel = TestServerDataModel.DataModel;

            // The monitor-aware maximize hook is attached only when the setting is exactly "1".
            string showTaskbarOnMax = ConfigurationManager.AppSettings["ShowTaskbarOnMax"];
            if (!string.IsNullOrEmpty(showTaskbarOnMax) && showTaskbarOnMax == "1")
            {
                this.SourceInitialized += new EventHandler(win_SourceInitialized);
            }
        }

        /// <summary>
        /// Built from the process's current directory at call time, so a changed working directory
        /// changes where the logo is looked for.
        /// </summary>
        private string GetLogoPicFullPath(String logPicFile)
        {
            return System.Environment.CurrentDirectory + "\\image\\" + logPicFile;
        }

        private void EssentialWindow_Loaded(object sender, RoutedEventArgs e)
        {
            loadingWaitWnd = new LoadingWaitWindow();
            loadingWaitWnd.Owner = this;

            loadingProgressWnd = new LoadingProgressWindow();
            loadingProgressWnd.Owner = this;

            // Ribbon.IsMinimized is watched through a property descriptor; each change re-checks
            // the logo file and hides the logo, or spInfo when there is no logo, while the ribbon
            // is minimized.
            DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(Ribbon.IsMinimizedProperty, typeof(Ribbon));

            dpd.AddValueChanged(this.Ribbon, delegate (object o, EventArgs args)
            {
                if (File.Exists(GetLogoPicFullPath(logPicFile)))
                {
                    if (this.Ribbon.IsMinimized)
                    {
                        this.logoPic.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else
                    {
                        this.logoPic.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    if (this.Ribbon.IsMinimized)
                    {
                        this.spInfo.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else
                    {
                        this.spInfo.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            });

            // The offline tree is shown first, so the window has content before any login.
            OnOffline();

            automation = HandleCommandLine();
            if (!automation)
            {
                // ContextIdle delays the login prompt until the window has rendered and the
                // dispatcher is idle.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                    {
                        OnLogin(this, null);
                        this.Focus();
                    }
                    ));
            }
        }

        private void EssentialWindow_StateChanged(object sender, EventArgs e)
        {
            // Resize thumbs are shown only in the Normal state, not when maximized or minimized.
            ShowWindowThumb(this.WindowState == WindowState.Normal);
        }

        protected override void OnButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // The selected node is saved before any confirmation, so it is written even when
            // closing is then refused or cancelled.
            if (activeNode != null)
            {
                TestServerDataModel.DataModel.AppSetting.SelectedNodeId = activeNode.RefID;
            }
            else
            {
                TestServerDataModel.DataModel.AppSetting.SelectedNodeId = 0;
            }

            TestServerDataModel.DataModel.AppSetting.Save(workFolder + "\\" + appSettingFile, Encoding.Unicode);

            bool ret = true;
            // A panel with unsaved edits blocks closing: the user gets a message and every later
            // step is skipped.
            if (workPanelSelector.ActivePanel != null)
            {
                ret = workPanelSelector.ActivePanel.CanClose();
            }

            if (!ret)
            {
                MessageDialog.ShowMessage(this, MessageCode.IDS_PanelModifyConfirm);
            }

            int OEMTestCount = 0;

            // For an OEM build the server's active test count is fetched; on a non-zero error code
            // or null list the count stays 0 and the plain close confirmation is used.
            if (ConfigurationManager.AppSettings["OEMName"].Length > 0 && ret)
            {
                List<long> testIDList = null;

                ErrorCode ret2 = TestServiceExecutor.Execute(tsClient =>
                {
                    int errorCode = tsClient.GetActveTestIDList(out testIDList);
                });

                if (ret2 == 0 && testIDList != null)
                {
                    OEMTestCount = testIDList.Count;
                }
            }

            if (ret)
            {
                // Exactly one dialog is shown: a running-test warning when the count is above 0,
                // otherwise the close confirmation; logout, close, log shutdown and view-setting
                // save run only when it is accepted.
                if ((OEMTestCount > 0 && MessageDialog.ShowWarning(this, WarningCode.IDS_OEMRunningTest, OEMTestCount) ||
                    (OEMTestCount == 0 && MessageDialog.ShowMessageWithConfirm(this, MessageCode.IDS_ConfirmCloseApp))))
                {
                    if (logined)
                    {
                        Logout();
                    }

                    this.Close();

                    FinalizeLogSystem();

                    SaveMonitorViewSetting();
                }
            }
        }
        #endregion

        #region 定时器

        private void execTimer_Tick(object sender, EventArgs e)
        {
            // A failed message update sets success false, which skips the server status poll in
            // the same tick.
            bool success = true;

            if (success && logined && execTimerCounter % 2 == 0)
            {
                long testID = GetActiveTestID();
                success = messageManager.UpdateData(testID);
            }

            if (success && logined && execTimerCounter % 60 == 0)
            {
                UpdateServerStatus();
            }

            this.lableTime.Content = DateTime.Now.ToString(Resource.IDS_TimeLongFmt);

            // Once 30 minutes have passed since overdueLoginTime, the user is logged out, the
            // window closes, the event is logged and logging is shut down.
            if (DateTime.Now-this.overdueLoginTime >= TimeSpan.FromMinutes(30))
            {
                if (logined)
                {
                    Logout();
                }

                this.Close();

                LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, "试用期结束后，登录超过30分钟程序自动退出。");

                FinalizeLogSystem();
            }

            execTimerCounter++;
        }

        private void UpdateServerStatus()
        {
            // Free space starts at 0 and is shown only when the server call returns code 0.
            ServerStatus status = new ServerStatus{HardDiskFreeSpace = 0};

            ErrorCode ret = TestServiceExecutor.Execute(tsClient =>
            {
                int errorCode = tsClient.QueryServerStatus(out status);
            });

            if (ret == 0)
            {
                UpdateHardDiskFreeSpaceInfo(status.HardDiskFreeSpace);
            }
        }

        #endregion

        #region 选择动作

        /// <summary>
        /// A newly selected node replaces the active node and reloads the panel; reselecting the
        /// same node only refreshes the active fields and the toolbar without reloading the panel.
        /// </summary>
        private void OnSelectNode(Node node, List<Node> subNodes, Node preSelectedNode)
        {
            if (node != null && node != preSelectedNode)
            {
                Node oldActiveNode = this.activeNode;
                activeNode = node;
                activeSubNodes = subNodes;

                TestServerDataModel.DataModel.SelectedNodeName = node.Name;

                if (navigator.SelectedItem != null && navigator.SelectedItem.Parent != null)
                {
                    TestServerDataModel.DataModel.SelectedParentNodeName = navigator.SelectedItem.Parent.Name;
                }

                // Test nodes under the offline branch get the offline data model; everything else
                // uses the server model.
                if (IsTestNode((NodeType)activeNode.Type) && IsOfflineNodeSelected())
                {
                    workPanelSelector.ShowPanel(OfflineDataModel.DataModel, node, subNodes, WorkPanelMode.Work);
                }
                else
                {
                    workPanelSelector.ShowPanel(TestServerDataModel.DataModel, node, subNodes, WorkPanelMode.Work);
                }

                if (IsTestNode((NodeType)activeNode.Type))
                {
                    TabTest.IsSelected = true;
                }

                // The handler reads activeNode when the event fires, so it updates for whichever
                // node is active at that time, not the one selected here.
                if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
                {
                    (workPanelSelector.ActivePanel as ITestRunner).StatusChanged = delegate(object a, EventArgs b) {
                        UpdateGroupTestOperation((NodeType)activeNode.Type);
                        UpdateContextMenuVisibility((NodeType)activeNode.Type);
                    };
                }

                if (activeNode.Type == (long)NodeType.SearchFolder) 
                {
                    CreateSubNode((long)NodeType.SearchFolder, "Search001");
                    // The search panel is shown a second time, replacing the panel from the
                    // call above, in View: it takes no Work mode and edits nothing.
                    workPanelSelector.ShowPanel(TestServerDataModel.DataModel, node, null, WorkPanelMode.View);

                }

                UpdateToolBar();

                // The alarm light is told about the change only when the previous node was a test,
                // the alarm indicator is visible, the alarm port is open and the user is not an
                // admin.
                if (oldActiveNode != null)
                {
                    if (IsTestNode((NodeType)oldActiveNode.Type) && 
                        dataAlarm.Visibility == Visibility.Visible && 
                        AlarmDevManager.Instance.Port != null && 
                        AlarmDevManager.Instance.Port.IsOpen &&
                        !TestServerDataModel.DataModel.CurrentUser.IsAdmin)
                    {
                        alarmLight.OnActiveTestIDChanged();
                    }
                }
            }
            else if (node != null && node == preSelectedNode)
            {
                activeNode = node;
                activeSubNodes = subNodes;

                UpdateToolBar();
            }

            // Runs on every call, including a null node, so a tree selection always ends any panel
            // multi-selection.
            selectedNodes = null;
        }

        private bool OnCanDropNode(Node node)
        {
            // Dragging in the tree is allowed only for users with folder management permission.
            return TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageFolder);
        }

        private void OnDropNode(Node srcNode, Node srcParentNode, Node dstNode, Node dstParentNode, ItemDropActions action)
        {
            // Reorders and project moves go through MoveNode; the tree is refreshed only when the
            // server reports a change, source parent first and then the node itself.
            if (action == ItemDropActions.ChangeOrder || action == ItemDropActions.ChangeProjectParent)
            {
                Node src = srcNode;
                Node dst = dstNode;

                bool updated = false;

                ErrorCode errorCode = TestServiceExecutor.Execute(tsClient =>
                {
                    int ec = tsClient.MoveNode(src, dst, out updated);
                });

                if (errorCode == 0 && updated)
                {
                    this.navigator.UpdateDataModel(srcParentNode.Type, srcParentNode.ID, true);
                    this.navigator.UpdateDataModel(srcNode.Type, srcNode.ID, false);
                }                
            }
            else if (action == ItemDropActions.Copy)
            {
                // A copy refreshes the source parent and the destination with the flag set, then
                // the source node without it.
                Node src = srcNode;
                Node dst = dstNode;

                ErrorCode errorCode = TestServiceExecutor.Execute(tsClient =>
                {
                    int ec = tsClient.CopyNode((NodeType)src.Type, src.ID, (NodeType)dst.Type, dst.ID);
                });

                if (errorCode == 0)
                {
                    this.navigator.UpdateDataModel(srcParentNode.Type, srcParentNode.ID, true);
                    this.navigator.UpdateDataModel(dstNode.Type, dstNode.ID, true);
                    this.navigator.UpdateDataModel(srcNode.Type, srcNode.ID, false);
                }
            }
        }

        private bool OnCanChangeNode(Node node)
        {
            // Returning false keeps the current tree selection while the active panel has edits it
            // will not discard.
            bool ret = true;

            if (workPanelSelector.ActivePanel != null)
            {
                ret = workPanelSelector.ActivePanel.CanClose();
            }

            if (!ret)
            {
                MessageDialog.ShowMessage(this, MessageCode.IDS_PanelModifyConfirm);
            }

            return ret;
        }

        /// <summary>
        /// Maps panel notifications onto tree refreshes and active-node changes; most branches read
        /// activeNode, so a panel event must follow a selection.
        /// </summary>
        private void OnPanelEvent(object sender, WorkPanelEventType eventType, object param)
        {
            if (eventType == WorkPanelEventType.EditSave)
            {
                navigator.UpdateDataModel(activeNode.Type, activeNode.ID, false);
            }
            else if (eventType == WorkPanelEventType.CreateSave)
            {
                // Type and ID are captured before LoadNewestData, which may reload data, so the
                // refresh after the parent's uses the node as it was when saved.
                long oldType = activeNode.Type;
                long oldId = activeNode.ID;

                LoadNewestData((NodeType)activeNode.Type);

                navigator.UpdateDataModel(activeNode.ParentType, activeNode.ParentID, true);
                navigator.UpdateDataModel(oldType, oldId, false);

                if (IsTestNode((NodeType)activeNode.Type))
                {
                    TabTest.IsSelected = true;
                }
            }
            else if(eventType == WorkPanelEventType.CloneCreated)
            {
                // With a clone node the active node is fully reloaded and the clone refreshed;
                // without one the active node is refreshed with the flag set.
                Node node = param as Node;

                if (node != null)
                {
                    LoadNewestData((NodeType)activeNode.Type);                    
                    navigator.ReloadDataModel(activeNode.Type, activeNode.ID);
                    navigator.UpdateDataModel(node.Type, node.ID, false);
                }
                else
                {
                    navigator.UpdateDataModel(activeNode.Type, activeNode.ID, true);
                }
            }
            else if (eventType == WorkPanelEventType.SubDataCreated)
            {
                Node newNode = param as Node;

                if (newNode != null)
                {
                    navigator.UpdateDataModel(newNode.Type, newNode.ID, false);
                }

                if (IsTestNode((NodeType)newNode.Type))
                {
                    TabTest.IsSelected = true;
                }
            }
            else if (eventType == WorkPanelEventType.SelectNode)
            {
                if (param is Node)
                {
                    Node node = param as Node;
                    if (node != null)
                    {
                        activeNode = node;
                        activeSubNodes = null;
                    }

                    selectedNodes = null;                    
                }
                else if (param is List<Node>)
                {
                    // The first node in the list becomes active; an empty list clears the
                    // multi-selection and leaves activeNode unchanged.
                    List<Node> nodes = param as List<Node>;
                    if (nodes.Count > 0)
                    {
                        activeNode = nodes[0];
                        activeSubNodes = null;
                        selectedNodes = nodes;
                    }
                    else
                    {
                        selectedNodes = null;
                    }
                }

                UpdateToolBar();
            }
            else if (eventType == WorkPanelEventType.TraversalNode)
            {
                if (param != null)
                {
                    Node node = param as Node;

                    UnfoldTraversalNode(node);
                }
            }
            else if (eventType == WorkPanelEventType.UpdateData)
            {
                // Only a TestMetricItem collection triggers the project test parameter update; any
                // other payload is ignored.
                if (param != null && param is System.Collections.ObjectModel.ObservableCollection<TestMetricItem>)
                {
                    UpdateProjectTestParam();
                }
            }
            else if (eventType == WorkPanelEventType.TestResultReady)
            {
                if (param != null && param is JToken)
                {
                    GetTestResult((JToken)param);
                }
            }
        }

        private void OnTestStatusChanged(object sender, long testID)
        {
            // The test node is reloaded in the tree, and the test list panel, when active, updates
            // that test's row.
            this.navigator.ReloadDataModel((long)NodeType.Test, testID);

            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is WorkPanelTestList)
            {
                (workPanelSelector.ActivePanel as WorkPanelTestList).UpdateTestStatus(testID);
            }
        }

        #endregion

        #region DataModel

        /// <summary>
        /// Reloads the cached collection for device, bench, user and role types; project, test,
        /// view setting and permit folder types, and any type not listed, load nothing.
        /// </summary>
        private void LoadNewestData(NodeType type)
        {
            switch (type)
            {
                case NodeType.Project:
                case NodeType.Test:
                case NodeType.MONITOR_SETTING:
                case NodeType.TREND_VIEW_SETTING:
                case NodeType.WAVE_VIEW_SETTING:
                case NodeType.DIGITAL_VIEW_SETTING:
                case NodeType.PermitFolder:
                    break;
                case NodeType.DeviceFolder:
                case NodeType.Device:
                    TestServerDataModel.DataModel.LoadDevices();
                    break;
                case NodeType.BenchFolder:
                case NodeType.Bench:
                    TestServerDataModel.DataModel.LoadBenches();
                    break;
                case NodeType.UserFolder:
                case NodeType.User:
                    TestServerDataModel.DataModel.LoadUsers();
                    break;
                case NodeType.RoleFolder:
                case NodeType.Role:
                    TestServerDataModel.DataModel.LoadRoles();
                    break;
            }
        }

        #endregion DataModel
        
        #region 展开树（类型：线程集合、跳转线程）

        /// <summary>
        /// Collects the path from the node up to its root into a stack and pops it so the tree is
        /// refreshed top-down, outermost ancestor first.
        /// </summary>
        private void UnfoldTraversalNode(Node node)
        {
            Stack<Node> stack = new Stack<Node>();

            // A test under a thread is retyped to UNIT on the caller's node object itself, which
            // sends it to the last branch below.
            if (node.Type == (long)NodeType.Test && node.ParentType == (long)NodeType.THREAD)
            {
                node.Type = (long)NodeType.UNIT;
            }

            if ((node.Type == (long)NodeType.Test && node.ParentType != (long)NodeType.THREAD) || node.Type == (long)NodeType.ProjectSubFolder ||
                node.Type == (long)NodeType.Project)
            {
                while (node.Type != (long)NodeType.ProjectFolder || node.Type != (long)NodeType.ProjectSubFolder)
                {
                    // Pushes the current node, then climbs while the server returns a parent whose
                    // type matches the node's ParentType; the loop ends only through its break.
                    stack.Push(node);

                    Node foundNode = null;

                    ErrorCode ret = TestServiceExecutor.Execute(tsClient =>
                    {
                        int errorCode;
                        errorCode = tsClient.GetParentNode(node, out foundNode);
                    });

                    if (ret != ErrorCode.IDS_SUCCEED || foundNode == null || node.ParentType != foundNode.Type)
                    {
                        break;
                    }

                    node = foundNode;
                    // The parent's ID is replaced with its RefID before the next lookup and before
                    // it is refreshed in the tree.
                    node.ID = foundNode.RefID;
                }

                // Continues climbing until a project folder, pushing each parent found; a failed
                // lookup or null parent stops early with the path gathered so far.
                while (node.Type != (long)NodeType.ProjectFolder)
                {
                    Node foundNode = null;

                    ErrorCode ret = TestServiceExecutor.Execute(tsClient =>
                    {
                        int errorCode;
                        errorCode = tsClient.GetParentNode(node, out foundNode);
                    });

                    if (ret != ErrorCode.IDS_SUCCEED || foundNode == null)
                    {
                        break;
                    }

                    node = foundNode;
                    node.ID = foundNode.RefID;

                    stack.Push(node);
                }
            }
            else if (node.Type == (long)NodeType.User || node.Type == (long)NodeType.Role)
            {
                // Users and roles unfold through their parent folder and a fixed permit folder
                // node, pushed last so it is refreshed first.
                stack.Push(node);
                stack.Push(new Node { Type = node.ParentType, ID = node.ParentID });
                stack.Push(new Node { Type = (long)NodeType.PermitFolder, ID = 5117951380561823377 });
            }
            else if (node.Type == (long)NodeType.Bench || node.Type == (long)NodeType.Device ||
                node.Type == (long)NodeType.UserFolder || node.Type == (long)NodeType.RoleFolder)
            {
                stack.Push(node);
                stack.Push(new Node { Type = node.ParentType, ID = node.ParentID });
            }
            else
            {
                stack.Push(node);
            }

            // For a device with parent folder F, F is popped and refreshed before the device.
            while (stack.Count > 0)
            {
                Node node1 = stack.Pop();

                this.navigator.UpdateDataModel(node1.Type, node1.ID, true);
            }
        }
        #endregion

        private void OnOffline()
        {
            // Points the tree at the offline data model and refreshes its root for "localhost";
            // free disk space reads 0 until the server reports it.
            navigator.Root = OfflineDataModel.DataModel.NavigatorRoot;
            navigator.UpdateDataModel(1, 0, false, "localhost");

            UpdateCurrentUserInfo();
            UpdateHardDiskFreeSpaceInfo(0);
        }
    }
}
