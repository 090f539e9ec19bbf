/*
 * A panel for choosing which test type to create under a project, in one of two modes. In
 * create-new mode a combo lists those of the project's test templates that allow creation and have
 * a Create work panel; the choice is read through SelectedTestIndex. In create-from mode a
 * navigator tree shows existing tests, and the selected test node supplies the template, found by
 * its class name, and its ID. On load the navigator is rooted at a home user node and expanded
 * along the directories above projectNode. Edit and delete buttons follow each template's flags,
 * and after either the config is reloaded and the earlier choice restored if it still exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Navigation;
using MelviRix.TestServer;

using Newtonsoft.Json.Linq;
using MelviRix.Test.Panel;
using MelviRix.Test.Logic;
using MelviRix.Test.Editor;

using CustomWindow;

namespace IxvoTro
{
    /// <summary>
    /// CreateTestPanel.xaml 的交互逻辑
    /// </summary>
    public partial class CreateTestPanel : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every instance; LoadTestList clears it, and each new panel
        /// replaces the previous list.
        /// </summary>
        public static List<NameValueItem> TestItems { get; set; } = new List<NameValueItem>();

        /// <summary>
        /// Used as the test's index in the project config, matching NameValueItem.Value, not its
        /// position in TestItems.
        /// </summary>
        public int SelectedTestIndex { get; set; }

        public int TestTypeNum { get; private set; }

        private Node projectNode;

        private string projectCategory = "";
        private bool createFrom;

        private WorkPanelSelector workPanelSelector;

        /// <summary>
        /// Raised with the navigator's newly selected node as sender and null args.
        /// </summary>
        public EventHandler SelectedNodeChanged;

        /// <param name="projectCategory">项目名称</param>
        /// <param name="projectNode">项目根节点</param>
        public CreateTestPanel(string projectCategory, Node projectNode, bool createFrom, WorkPanelSelector panelSelector)
        {
            workPanelSelector = panelSelector;
            this.projectCategory = projectCategory;

            SelectedTestIndex = 0;
            TestTypeNum = 0;

            this.projectNode = projectNode;

            InitializeComponent();

            this.DataContext = this;

            // Needs projectCategory and workPanelSelector set beforehand, because both are read
            // while the list is built.
            LoadTestList();

            cbTestType.SelectedIndex = 0;

            this.createFrom = createFrom;
            // Only one row is visible at a time: 33 pixels for the create-new combo, 563 for the
            // create-from tree, and 0 hides a row.
            rowCreateNew.Height = createFrom ? new GridLength(0, GridUnitType.Pixel) : new GridLength(33, GridUnitType.Pixel);
            rowCreateFrom.Height = createFrom ? new GridLength(563, GridUnitType.Pixel) : new GridLength(0, GridUnitType.Pixel);
        }

        /// <summary>
        /// Returns true only when a template JSON is found. selectedTestId stays -1 except in
        /// create-from mode with a test node selected, where the ID is set even if no template
        /// matches.
        /// </summary>
        public bool GetSelectedTestInfo(out string name, out JToken testJObject, out long selectedTestId)
        {
            bool result = false;
            name = "";
            testJObject = null;
            selectedTestId = -1;

            if (!createFrom)
            {
                JToken projectJObject = GetProject();
                if (projectJObject != null)
                {
                    testJObject = TestConfigFile.GetTest(projectJObject, SelectedTestIndex);
                    if (testJObject != null)
                    {
                        name = testJObject["名称"].ToString();
                        result = true;
                    }
                }
            }
            else
            {
                if (navigator.SelectedItem != null &&
                      navigator.SelectedItem.Node.Type == (long)NodeType.Test)
                {
                    TestNode node = navigator.SelectedItem.Node as TestNode;
                    // Create-from mode finds the template by the node's class name instead of by
                    // index.
                    testJObject = TestConfigFile.FindTest(node.ClassName);
                    if (testJObject != null)
                    {
                        name = testJObject["名称"].ToString();
                        result = true;
                    }

                    selectedTestId = navigator.SelectedItem.Node.ID;
                }                
            }

            return result;
        }

        /// <summary>
        /// Returns the selected test node's ID, or -1 when nothing is selected or the selection is
        /// not a test.
        /// </summary>
        public long GetSelectedTestID()
        {
            long selectedTestId = -1;
            if (navigator.SelectedItem != null &&
                      navigator.SelectedItem.Node.Type == (long)NodeType.Test)
            {
                selectedTestId = navigator.SelectedItem.Node.ID;
            }

            return selectedTestId;
        }
        void LoadTestList()
        {
            TestItems.Clear();

            JToken projectJObject = GetProject();
            if (projectJObject != null)
            {         
                int testNum = TestConfigFile.GetTestNum(projectJObject);
                for (int i = 0; i < testNum; i++)
                {
                    JToken testObj = TestConfigFile.GetTest(projectJObject, i);
                    // Value is the index within the project config. If tests 0, 1 and 2 exist and
                    // 1 is excluded, the items carry values 0 and 2.
                    NameValueItem nameValueItem = new NameValueItem(testObj["名称"].ToString(), i);

                    bool canCreate = true;
                    // A missing flag means the test can be created.
                    JToken allowCreate = testObj["允许创建"];;
                    if (allowCreate != null)
                        canCreate = allowCreate.Value<bool>();

                    string typeClassName = testObj["类名"].Value<string>();                    

                    // A creatable test must also have a work panel registered for Create mode
                    // under its class name.
                    if (canCreate)
                        canCreate = workPanelSelector.FindWorkPanel((long)NodeType.Test, WorkPanelMode.Create, typeClassName) != null;

                    if (canCreate)
                        TestItems.Add(nameValueItem);
                }

                // Updated only when the project is found; otherwise the previous count stays.
                TestTypeNum = TestItems.Count;
            }
        }

        /// <summary>
        /// Finds the project whose name equals projectCategory, taking the first match. Returns
        /// null when there is none.
        /// </summary>
        JToken GetProject()
        {
            int num = TestConfigFile.GetProjectNum();

            JToken jObj = null;
            for (int i = 0; i < num && jObj == null; i++)
            {
                if (projectCategory == TestConfigFile.GetProjectName(i))
                {
                    jObj = TestConfigFile.GetProject(i);
                }
            }

            return jObj;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The root is rebuilt on every load; its constructor already fetches the top-level
            // directories.
            TestRootItemDataModel rootDataModel = new TestRootItemDataModel("home", TestServerDataModel.DataModel.CurrentUser);
            navigator.Root = rootDataModel;
            
            // Ancestor directories are expanded before projectNode itself is updated in the tree.
            UnfoldTraversalNode(this.projectNode);
            navigator.UpdateDataModel(projectNode.Type, projectNode.ID, true, TestServerDataModel.DataModel.HostName);
            navigator.SelectedNodeChanged += (Node node, List<Node> subNodes, Node preSelectedNode) =>
            {
                SelectedNodeChanged?.Invoke(node, null);
            };
        }

        /// <summary>
        /// Walks up from the node to the Projects folder through the server, then expands the directories
        /// top-down; a failed call or a missing parent stops the walk early.
        /// </summary>
        void UnfoldTraversalNode(Node node)
        {
            Stack<Node> stackNode = new Stack<Node>();

            // Walks up one parent per server call until it reaches a project folder. Each parent
            // is pushed, but the starting node is not. If the start is already a project folder,
            // nothing is pushed.
            while (node.Type != (long)NodeType.ProjectFolder)
            {
                TestDirectory dir = null;
                if (TestServiceExecutor.Execute((client) =>
                {
                    client.GetDirectoryByNodeID(node.ParentID, ref dir);
                }) == ErrorCode.Success)
                {
                    if (dir != null)
                    {
                        node = dir;
                        stackNode.Push(node);
                    } 
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            // Popping reverses the walk, so the outermost directory is updated first and the
            // nearest parent last.
            while (stackNode.Count > 0)
            {
                Node n = stackNode.Pop();
                navigator.UpdateDataModel(n.Type, n.ID, false, "Home");
            }
        }

        private void OnTestSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            string name = "";
            JToken testJObject = null;
            long selectedTestId = -1;

            GetSelectedTestInfo(out name, out testJObject, out selectedTestId);
            
            if (testJObject != null)
            {
                // A missing flag hides the button. When no template is found, both buttons keep
                // their previous visibility.
                bool allowModify = testJObject["初始数据"]["允许编辑"] == null ? false : testJObject["初始数据"]["允许编辑"].Value<bool>();
                bool allowDelete = testJObject["初始数据"]["允许删除"] == null ? false : testJObject["初始数据"]["允许删除"].Value<bool>();

                btnEditTestType.Visibility = allowModify ? Visibility.Visible : Visibility.Collapsed;
                btnDeleteTestType.Visibility = allowDelete ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnEditTestType(object sender, RoutedEventArgs e)
        {
            string name = "";
            JToken testJObject = null;
            long selectedTestId = -1;

            GetSelectedTestInfo(out name, out testJObject, out selectedTestId);

            if (testJObject != null)
            {
                WTestTypeEditor panel = new WTestTypeEditor();
                panel.Setup(TestServerDataModel.DataModel, projectCategory, name, testJObject);

                // The dialog is given panel.Save as its callback, and its result decides whether
                // the config is reloaded.
                CustomDialog d = new CustomDialog(App.Current.MainWindow, name, true, panel, (s) => { return panel.Save(); })
                {
                    Width = 960,
                    Height = 600,
                };

                bool? ret = d.ShowDialog();
                if (ret != null && ret == true)
                {
                    ReloadConfig();
                }
            }
        }

        private void OnDeleteTestType(object sender, RoutedEventArgs e)
        {
            string name = "";
            JToken testJObject = null;
            long selectedTestId = -1;
            GetSelectedTestInfo(out name, out testJObject, out selectedTestId);

            // Nothing is deleted unless the warning is confirmed.
            bool yes = MessageDialog.ShowWarning(App.Current.MainWindow, string.Format("确定要删除[{0}]的测试模板吗？", name));
            if (yes)
            {
                WTestTypeEditor panel = new WTestTypeEditor();
                panel.Setup(TestServerDataModel.DataModel, projectCategory, name, testJObject);
                // The config is reloaded on success; on failure an error is shown and the list
                // stays unchanged.
                if (panel.DeleteTestType(projectCategory, name))
                {
                    ReloadConfig();
                }
                else
                {
                    MessageDialog.ShowError(App.Current.MainWindow, string.Format("删除[{0}]的测试模板失败。", name));
                }
            }
        }

        private void ReloadConfig()
        {
            // Captured first, because the list and the combo selection are reset below.
            int oldSelectedTestIndex = SelectedTestIndex;
            TestConfigFile.LoadConfig();
            LoadTestList();
            cbTestType.SelectedIndex = 0;
            // TestItems is a plain List, which does not signal changes, so the combo's view has to
            // be refreshed by hand.
            cbTestType.Items.Refresh();

            // Restores the earlier choice by config index: if the old index was 2 and the items
            // carry 0 and 2, the combo selects position 1. If the index is gone, the selection
            // stays at 0.
            if (TestItems.Where(t => t.Value == oldSelectedTestIndex).FirstOrDefault() != null)
            {
                int newIndex = 0;
                for (int i = 0; i < TestItems.Count; i++)
                {
                    if (oldSelectedTestIndex == TestItems[i].Value)
                    {
                        newIndex = i;
                        break;
                    }
                }

                cbTestType.SelectedIndex = newIndex;
            }            
        }
    }

    /// <summary>
    /// A navigator root built on a synthetic user node with ID 0, whose children are the top-level
    /// directories fetched from the server.
    /// </summary>
    public class TestRootItemDataModel : RootItemDataModel
    {
        User user;

        public TestRootItemDataModel(string hostName = "home", User user = null)
            : base(hostName, false, "Offline", false, user)
        {
            // The node must exist before LoadChildren, which asks the server for the directories
            // under node.ID.
            this.node = new Node()
            {
                ID = 0,
                ParentID = -1,
                Name = hostName,
                DisplayName = "",
                Type = (long)NodeType.User,
                ParentType = (long)NodeType.Root,
                OwnerID = -1
            };

            this.user = user;

            this.LoadChildren();
            this.IsExpanded = true;
        }

        protected override void LoadChildren()
        {
            // Both lists are cleared so that a reload does not add duplicates.
            childNodes.Clear();
            children.Clear();

            List<TestDirectory> dirList = null;

            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetDirectoryList(node.ID, out dirList);
            }) == ErrorCode.Success)
            {
                // A failed call or an empty list leaves the root with no children. childNodes
                // keeps every directory, including ones that get no item.
                if (dirList != null && dirList.Count > 0)
                {
                    childNodes.AddRange(dirList);

                    foreach (TestDirectory dir in dirList)
                    {
                        // Directory types with a registered handler get a generic item; the Projects
                        // folder without one gets a test manager item; any others are not shown.
                        if (NodeHandlerFactory.GetHandler(dir.Type) != null)
                        {
                            children.Add(new CustomItemDataModel(dir, this));
                        }
                        else if (dir.Type == (long)NodeType.ProjectFolder)
                        {
                            children.Add(new TestManagerItemDataModel(dir, this));
                        }
                    }
                }
            }
        }
    }
}
