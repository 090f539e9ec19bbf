/*
 * Chooses, configures and displays the work panel for a selected node inside the control's dock
 * panel. The constructor finds every IWorkPanel type in this assembly and creates one instance of
 * each, and CreatePluginPanels appends panels from DLLs in a Panels folder. GetWorkPanel returns
 * the first registered panel that accepts the node type, mode and sub type, and otherwise builds a
 * test panel from the test configuration. ShowPanel closes the panel being shown, calls Setup on
 * the new one, puts it in the dock panel and then calls Open on it.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Log;
using MelviRix.Test.Logic;
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Controls;


namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelSelector.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WorkPanelSelector : UserControl
    {
        /// <summary>
        /// Registered panels are shared: each match returns the same instance, so a panel is set up
        /// again every time it is chosen. Built-in panels come first, which gives them precedence
        /// over plugin panels in the first-match search.
        /// </summary>
        private List<IWorkPanel> workPanelList = new List<IWorkPanel>();
        /// <summary>
        /// A blank control shown when no work panel matches or after a reset; it does not implement
        /// IWorkPanel, so Close is never called on it.
        /// </summary>
        private UserControl defaultPanel = new UserControl();
        /// <summary>
        /// Set after the first CreatePluginPanels call, even when the Panels folder is missing, so
        /// later calls load nothing.
        /// </summary>
        private bool isDllLoaded = false;

        public WorkPanelMode ActivePanelMode { get; private set; }
        public IWorkPanel ActivePanel { get; private set; }

        /// <summary>
        /// Passed to each panel in Setup, so assign it before showing panels; a later reassignment
        /// does not reach panels that are already set up.
        /// </summary>
        public PanelEventHandler PanelEvent;

        //------------------------------------------------------------------------------------------------------
        public WorkPanelSelector()
        {
            InitializeComponent();
            // Any exception thrown while a panel is constructed leaves this constructor, because
            // CreatePanels catches nothing.
            CreatePanels();
            ActivePanelMode = WorkPanelMode.None;
            ActivePanel = null;
        }
        //------------------------------------------------------------------------------------------------------
        public IWorkPanel ShowPanel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
        {
            UserControl selectedPanel = defaultPanel;
            TestNode testNode = node as TestNode;

            // Nodes that are not TestNode pass an empty sub type to the matcher.
            IWorkPanel workPanel = GetWorkPanel(node.Type, mode, testNode != null ? testNode.ClassName : "");

            if (dockPanel.Children != null && dockPanel.Children.Count > 0)
            {
                // Only the first child is checked because this control always keeps exactly one
                // child in the dock panel.
                IWorkPanel activePanel = dockPanel.Children[0] as IWorkPanel;

                if (activePanel != null)
                {
                    activePanel.Close();
                }
            }

            if (workPanel != null)
            {
                // Setup runs before the panel enters the visual tree, and Open runs only after it
                // has been added below.
                workPanel.Setup(serverDataModel, node, subNodes, mode, PanelEvent);
                ActivePanelMode = mode;
                ActivePanel = workPanel;
                selectedPanel = workPanel as UserControl;
            }
            else
            {
                // ActivePanelMode is left unchanged on this path.
                ActivePanel = null;
            }

            dockPanel.Children.Clear();
            dockPanel.Children.Add(selectedPanel);

            if (workPanel != null)
            {
                workPanel.Open();
            }

            return workPanel;
        }
        //------------------------------------------------------------------------------------------------------
        public void ResetPanel()
        {
            if (dockPanel.Children != null && dockPanel.Children.Count > 0)
            {
                IWorkPanel activePanel = dockPanel.Children[0] as IWorkPanel;

                if (activePanel != null)
                {
                    activePanel.Close();
                }
            }

            UserControl selectedPanel = defaultPanel;
            ActivePanelMode = WorkPanelMode.None;
            ActivePanel = null;

            dockPanel.Children.Clear();
            dockPanel.Children.Add(selectedPanel);
        }
        //------------------------------------------------------------------------------------------------------
        public IWorkPanel OpenPanel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
        {
            // Casts to TestSetting, whereas ShowPanel casts to TestNode, so ClassName is read only
            // from TestSetting nodes here.
            TestSetting testNode = node as TestSetting;

            IWorkPanel workPanel = GetWorkPanel(node.Type, mode, testNode != null ? testNode.ClassName : "");

            if (workPanel != null)
            {
                workPanel.Setup(serverDataModel, node, subNodes, mode, PanelEvent);
            }

            return workPanel;
        }
        //------------------------------------------------------------------------------------------------------
        private void CreatePanels()
        {
            Type[] typeList = Assembly.GetExecutingAssembly().GetTypes();

            for (int i = 0; i < typeList.Length; i++)
            {
                // Matches the interface by its name through reflection, and
                // Activator.CreateInstance needs a public parameterless constructor.
                if (typeList[i].GetInterface("IWorkPanel") != null)
                {
                    IWorkPanel panel = Activator.CreateInstance(typeList[i]) as IWorkPanel;

                    if (panel != null)
                    {
                        workPanelList.Add(panel);
                    }
                }
            }
        }
        //------------------------------------------------------------------------------------------------------
        public void CreatePluginPanels(ServerInfo serverInfo)
        {
            // The Panels folder sits next to the running executable, not the current working
            // directory.
            string panelFolderPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Panels";

            try
            {
                if (Directory.Exists(panelFolderPath) && !isDllLoaded)
                {
                    foreach (string dllFullPath in Directory.GetFiles(panelFolderPath, "*.dll"))
                    {
                        // Each DLL has its own try, so one assembly that fails to load or
                        // construct is logged and the rest still load.
                        try
                        {
                            Assembly loadedAssembly = Assembly.LoadFrom(dllFullPath);

                            if (loadedAssembly != null)
                            {
                                // Types are examined only in trial mode or when serverInfo accepts
                                // the loaded assembly; otherwise the DLL is logged as failed.
                                if (serverInfo.IsTrialVersion() || serverInfo.IsValidDLL(loadedAssembly))
                                {
                                    // GetTypes can throw ReflectionTypeLoadException before any
                                    // panel from this assembly is added, and the handler below
                                    // logs each loader exception.
                                    Type[] types = loadedAssembly.GetTypes();

                                    for (int i = 0; i < types.Length; i++)
                                    {
                                        if (types[i].GetInterface("IWorkPanel") != null)
                                        {
                                            IWorkPanel panel = Activator.CreateInstance(types[i]) as IWorkPanel;

                                            if (panel != null)
                                            {
                                                workPanelList.Add(panel);
                                                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("CreatePluginPanels ok. Load dll:{0}, FullName:{1}", dllFullPath, panel.GetType().FullName));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. DLLPath:{0}", dllFullPath));
                                }
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. DLLPath:{0}", dllFullPath));
                            }
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. DLLPath:{0}, ReflectionTypeLoadException:{1}", dllFullPath, ex.Message));
                            foreach (Exception ex2 in ex.LoaderExceptions)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("LoaderException:{0}", ex2.Message));
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. DLLPath:{0}, Exception:{1}", dllFullPath, ex.Message));
                        }
                    }
                }

                isDllLoaded = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. PanelPath:{0}, Exception:{1}", panelFolderPath, ex.Message));
            }
        }
        //------------------------------------------------------------------------------------------------------
        private IWorkPanel GetWorkPanel(long nodeType, WorkPanelMode mode, string subType)
        {
            // The first match in list order wins, so a panel that is broad in what it accepts
            // hides any panel registered after it.
            IWorkPanel panel = null;

            foreach (IWorkPanel iPanel in workPanelList)
            {
                if (iPanel.IsSupportedNodeType(nodeType) == true && iPanel.IsSupportedPanelMode(mode) == true && iPanel.IsSupportedSubType(subType) == true)
                {
                    panel = iPanel;
                    break;
                }
            }

            if (panel == null)
            {
                // Fallback when no registered panel matches: the device kinds of the configured
                // test pick a new panel. For example, a test with both low and high speed devices
                // gets WorkPanelLowHighSpeedTest, a test with only low speed devices gets
                // WorkPanelLowSpeedTest, and a test with neither gets WorkPanelManualTest.
                JToken testItem = TestConfigFile.FindTest(subType);

                if (testItem != null)
                {
                    bool isLow = TestConfigFile.IsTestHasLowSpeedDevice(testItem);
                    bool isHigh = TestConfigFile.IsTestHasHighSpeedDevice(testItem);
                    if (isLow && isHigh)
                    {
                        panel = new WorkPanelLowHighSpeedTest();
                    }
                    else if (isLow)
                    {
                        panel = new WorkPanelLowSpeedTest();
                    }
                    else if (isHigh)
                    {
                        panel = new WorkPanelHighSpeedTest();
                    }
                    else
                    {
                        panel = new WorkPanelManualTest();
                    }
                }
            }

            // Null only when nothing matches and the sub type is not a configured test.
            return panel;
        }
        //------------------------------------------------------------------------------------------------------
        public IWorkPanel FindWorkPanel(long nodeType, WorkPanelMode mode, string subType)
        {
            IWorkPanel panel = null;

            foreach (IWorkPanel iPanel in workPanelList)
            {
                if (iPanel.IsSupportedNodeType(nodeType) == true && iPanel.IsSupportedPanelMode(mode) == true && iPanel.IsSupportedSubType(subType) == true)
                {
                    panel = iPanel;
                    break;
                }
            }

            return panel;
        }
    }
}
