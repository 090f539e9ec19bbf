/*
 * Edits a statistic project's settings in a panel that is reused from one node to the next. Setup
 * builds the shared dataModel in one of two ways. In Create mode it makes a new setting from the
 * node. In other modes it loads the setting from the test service. Setup then sorts users into
 * permission lists and fills the form from the model and from the project's JSON config. Open and
 * Close attach and detach the sample-level handler, and both depend on Setup having run first.
 * OnSave copies the form back into the model and adds or updates the project through the service;
 * after a create, it builds one test entry per selected test item on a background worker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using MelviRix.WPF.Controls.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelStatisticProject.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelStatisticProject : UserControl, IWorkPanel
    {
        /// <summary>
        /// The only node type IsSupportedNodeType accepts. It is also the ParentType given to every
        /// test node created under a new project.
        /// </summary>
        private const long ProjectNodeType = 4;
        /// <summary>
        /// Node type given to each test node built in CreateAllTestNodeAsync.
        /// </summary>
        private const long TestNodeType = 17;
        /// <summary>
        /// Fallback sample level, used whenever the combo text or selected value does not parse as
        /// an integer.
        /// </summary>
        private const int DefaultSampleLevel = 1;
        /// <summary>
        /// Threshold for UpdateProjectParam: with more visible project parameters than this the
        /// vertical scroll bar is shown, and with this many or fewer it is disabled.
        /// </summary>
        private const int ProjectParamMaxNumInAPage = 12;

        /// <summary>
        /// Built by Setup and null before then. Setup sets it back to null when loading an existing
        /// project fails. Open checks for null, but the other handlers use it directly and expect a
        /// successful Setup.
        /// </summary>
        private WorkPanelStatisticProjectDataModel dataModel;
        /// <summary>
        /// Receives the CreateSave, EditSave and Close notifications. It may be null, and every
        /// invocation checks for that first.
        /// </summary>
        private PanelEventHandler panelEvent;

        /// <summary>
        /// Non-admin users whose ID is in Setting.AccessableUserIDs. Bound to the with-permission
        /// grid, and OnSave rebuilds AccessableUserIDs from it.
        /// </summary>
        private ObservableCollection<User> accessUsers = new ObservableCollection<User>();
        private ObservableCollection<User> noAccessUsers = new ObservableCollection<User>();
        /// <summary>
        /// Copies of every user except the all-user entry, admins included. Both the tester and
        /// confirmor combos use it as ItemsSource, and ConvertFrameToData maps their SelectedIndex
        /// back into it, so its order must match what the combos show.
        /// </summary>
        private ObservableCollection<User> userList = new ObservableCollection<User>();

        public WorkPanelStatisticProject()
        {
            InitializeComponent();
        }

        #region IWorkPanel Member

        /// <summary>
        /// In Create mode, CreateAllTestNodeAsync creates only the tests whose name matches the
        /// TestName of one of these items. Needs Setup to have built dataModel first.
        /// </summary>
        public void SetSelectedTestItems(List<TestItem> testItems)
        {
            dataModel.SelectedTestItems = testItems;
        }

        public void Open()
        {
            // With no loaded project, nothing is bound and the sample-level handler is not
            // attached, so Close's removal is then a no-op.
            if (dataModel == null)
            {
                return;
            }
            // The level handler replaces this grid source whenever the sample level changes.
            paramGrid.ItemsSource = (IEnumerable)dataModel.StatisticProjSetting.paramSource;
            comboSampleLevel.ItemsSource = (IEnumerable)dataModel.SampleLevels;
            comboSampleType.ItemsSource = (IEnumerable)dataModel.SampleTypes;

            // Pairs with the removal in Close. Calling Open twice without a Close attaches the
            // handler twice, and each level change then reloads the table twice.
            comboSampleLevel.SelectionChanged += comboSampleLevel_SelectionChanged;
        }

        public void Close()
        {
            comboSampleLevel.SelectionChanged -= comboSampleLevel_SelectionChanged;
        }

        public void Setup(IServerDataModel serverDataModel, Base.Node node, List<Base.Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            String createUserName = "";
            // For any node that is not a TestNode, the creator name stays an empty string.
            if (node is TestNode)
            {
                long createUserID = node.OwnerID;
                createUserName = serverDataModel.GetUserName(createUserID);
            }

            MelviRix.Test.Base.TestSetting setting = null;
            // Create mode builds the setting locally from the node without calling the server.
            // Edit and View load it by node.ID.
            if (mode == WorkPanelMode.Create)
            {
                setting = CreateSetting(node, serverDataModel);
            }
            else
            {
                // Both outcomes end here, because LoadSetting gives a null setting either way: a
                // failed service call, and a successful call that returned no setting.
                if (!LoadSetting(node.ID, out setting) || setting == null)
                {
                    // The shared panel drops the previous project's model, so Open and Save
                    // cannot work on it.
                    dataModel = null;
                    // If the name was not already empty, clearing it raises tbProject_TextChanged,
                    // which also leaves OK disabled because dataModel is now null.
                    tbProjectName.Text = "";
                    btnOK.IsEnabled = false;
                    return;
                }
            }

            dataModel = new WorkPanelStatisticProjectDataModel(serverDataModel, node, subNodes, mode, setting, createUserName);

            this.panelEvent = panelEvent;

            // The three collections are reused across Setup calls, so they are emptied and
            // refilled; the grids keep their bindings to the same instances.
            accessUsers.Clear();
            noAccessUsers.Clear();
            userList.Clear();
            foreach (User user in serverDataModel.UserList)
            {
                // Admins go into neither permission list but are still added to userList below.
                if (!user.IsAdmin)
                {
                    if (dataModel.Setting.AccessableUserIDs.Contains(user.ID))
                    {
                        accessUsers.Add(user);
                    }
                    else
                    {
                        noAccessUsers.Add(user);
                    }
                }
                // A non-admin all-user entry can appear in a permission list, but it never appears
                // among the tester and confirmor choices.
                if (user.ID != User.AllUserID)
                {
                    // The copies carry only ID and Name.
                    userList.Add(new User { ID = user.ID, Name = user.Name });
                }
            }

            // Must run after the permission lists are filled, because it renames only entries
            // already in them.
            ChangeAllUserDispName();

            this.dgUserWithPermission.ItemsSource = accessUsers;
            this.dgUserWithoutPermission.ItemsSource = noAccessUsers;
            this.DataContext = dataModel;

            // ConvertDataToFrame fills the user combos, so it needs userList built first. It also
            // loads the parameter table, levels and types from config into the model.
            // UpdateProjectParam then lays out the fields and, in Create mode only, writes the
            // config defaults into them.
            ConvertDataToFrame();
            UpdateProjectParam(mode == WorkPanelMode.Create);
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return (nodeType == ProjectNodeType);
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            // Create, Edit and View are accepted; any other mode is rejected.
            return (mode == WorkPanelMode.Create || mode == WorkPanelMode.Edit || mode == WorkPanelMode.View);
        }

        public bool IsSupportedSubType(string subType)
        {
            return (subType == "StatisticProjectSetting");
        }

        public bool CanClose()
        {
            // Closing is always allowed; no check for unsaved edits is made.
            return true;
        }

        #endregion

        #region event handler
        private void btnSingleRToL_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because moving users changes the source collection,
            // and that would shift SelectedItems while it is being walked by index.
            ObservableCollection<User> users = new ObservableCollection<User>();
            for (int i = 0; i < dgUserWithoutPermission.SelectedItems.Count; ++i)
            {
                users.Add(dgUserWithoutPermission.SelectedItems[i] as User);
            }
            foreach (User user in users)
            { 
                accessUsers.Add(user);
                noAccessUsers.Remove(user);
            }
        }

        /// <summary>
        /// Mirror of btnSingleRToL_Click, moving the selected users out of the access list.
        /// </summary>
        private void btnSingleLToR_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<User> users = new ObservableCollection<User>();
            for (int i = 0; i < dgUserWithPermission.SelectedItems.Count; ++i)
            {
                users.Add(dgUserWithPermission.SelectedItems[i] as User);
            }
            foreach (User user in users)
            {
                noAccessUsers.Add(user);               
                accessUsers.Remove(user);
            }
        }

        /// <summary>
        /// The loop only reads accessUsers, and the list is cleared after the loop, so the
        /// enumeration is not disturbed.
        /// </summary>
        private void btnAllLToR_Click(object sender, RoutedEventArgs e)
        {
            foreach (User user in accessUsers)
            {
                noAccessUsers.Add(user);
            }
            accessUsers.Clear();
        }

        /// <summary>
        /// Mirror of btnAllLToR_Click, moving every user into the access list.
        /// </summary>
        private void btnAllRToL_Click(object sender, RoutedEventArgs e)
        {
            foreach (User user in noAccessUsers)
            {
                accessUsers.Add(user);
            }
            noAccessUsers.Clear();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            long addedID = -1;
            // The access list is replaced entirely by the users currently in accessUsers, so an
            // empty grid saves an empty list.
            dataModel.Setting.AccessableUserIDs.Clear();
            foreach (User user in accessUsers)
            {
                dataModel.Setting.AccessableUserIDs.Add(user.ID);
            }
            // Runs before the service call so that GetCompleteSetting sends the edited values.
            ConvertFrameToData();
            ErrorCode errCode = TestServiceExecutor.Execute((client) =>
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // Ext05 takes the project name, and CreateAllTestNodeAsync later joins it into
                    // each test's extData.
                    dataModel.StatisticProjSetting.Setting.Ext05 = dataModel.StatisticProjSetting.Setting.Name;
                    // addedID receives the new project's ID. The node fetched with that ID
                    // supplies the RefID that becomes the parent of the created tests.
                    client.AddTest(dataModel.StatisticProjSetting.GetCompleteSetting(), out addedID);
                    TestNode projectNode;
                    client.GetTestNode(addedID, out projectNode);
                    // Starts the background worker and returns at once. CreateSave is raised only
                    // from the worker's completion callback, which also runs when a test failed to
                    // save.
                    CreateAllTestNodeAsync(projectNode.RefID, () =>
                    {
                       if (panelEvent != null)
                       {
                           panelEvent.Invoke(this, WorkPanelEventType.CreateSave, dataModel.Node);
                       }
                    });
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    client.UpdateProject(dataModel.StatisticProjSetting.GetCompleteSetting());
                    if (panelEvent != null)
                    {
                        panelEvent.Invoke(this, WorkPanelEventType.EditSave, null);
                    }
                }                
            });

            // On any failure an error dialog is shown and the method returns: the node ID is not
            // updated and none of the events below fire.
            if (errCode != ErrorCode.SUCCESS)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, errCode, this.Name);
                return;
            }

            if (panelEvent != null)
            {
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // The new ID is written only when a listener is present. dataModel.Node is the
                    // object that the CreateSave callback passes on.
                    dataModel.Node.ID = addedID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    panelEvent.Invoke(this, WorkPanelEventType.EditSave, null);
                }
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (panelEvent != null)
            {
                // Only notifies the listener; the panel keeps its model and bindings.
                panelEvent.Invoke(this, WorkPanelEventType.Close, null);
            }
        }
        #endregion

        #region private method

        /// <summary>
        /// Copies identity and test fields from the node into a new project setting. node must be a
        /// TestNode, since the as-casts yield null otherwise and the member reads would throw.
        /// </summary>
        private MelviRix.Test.Base.TestSetting CreateSetting(Base.Node node, IServerDataModel serverDataModel)
        {
            // ID -1 is used here, as for the other new objects in this panel; the stored ID comes
            // back from AddTest.
            var setting = new MelviRix.Test.Base.TestSetting
            { 
                ID = -1,
                Type = node.Type,
                ParentID = node.ParentID,
                ParentType = node.ParentType,
                DisplayName = "",
                Name = "Project",
                TestCategory = (node as TestNode).TestCategory,
                TestRule = (node as TestNode).TestRule,
                CreateTime = node.CreateTime,
                UpdateTime = node.UpdateTime,
                OwnerID = node.OwnerID,
                InnerName = node.Name,
                ClassName = (node as TestNode).ClassName,
            };

            // A DefaultAuth setting that is missing or not an integer leaves 0. For example,
            // DefaultAuth "1" with a non-admin user grants access to that user only. A value of
            // "0", a missing setting, or an admin user grants access to the all-user ID.
            int defaultAuth = 0;
            int authId = 0;
            if (int.TryParse(ConfigurationManager.AppSettings["DefaultAuth"], out authId))
            {
                defaultAuth = authId;
            }
            if (defaultAuth == 0 || serverDataModel.CurrentUser.IsAdmin)
            {
                setting.AccessableUserIDs.Add(User.AllUserID);
            }
            else
            {
                setting.AccessableUserIDs.Add(serverDataModel.CurrentUser.ID);
            }
            setting.StartTime = DateTime.Now;
            return setting;
        }

        /// <summary>
        /// Returns true whenever the call succeeded, even if the server returned no setting; in
        /// that case setting is null. Setup treats both cases as a failed load.
        /// </summary>
        private bool LoadSetting(long id, out MelviRix.Test.Base.TestSetting setting)
        {
            MelviRix.Test.Base.TestSetting enquiredSetting = null;
            ErrorCode errCode = TestServiceExecutor.Execute((client) =>
            {
                client.GetProject(id, out enquiredSetting);
            });
            if (errCode == ErrorCode.SUCCESS && enquiredSetting != null)
            {
                setting = enquiredSetting;
            }
            else
            {
                setting = null;
            }

            return errCode == ErrorCode.SUCCESS;
        }

        private void ChangeAllUserDispName()
        {
            // Reads the localized display name for the all-user entry from the panel's resources.
            ResourceManager resender = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);

            // The entries are the same User objects as in serverDataModel.UserList, because the
            // lists hold references, so the rename is visible wherever those objects are shown.
            for (int i = 0; i < accessUsers.Count; ++i)
            {
                if (accessUsers[i].ID == User.AllUserID)
                {
                    accessUsers[i].Name = resender.GetString("IDS_ChineseAllUser");
                }
            }
            for (int i = 0; i < noAccessUsers.Count; ++i)
            {
                if (noAccessUsers[i].ID == User.AllUserID)
                {
                    noAccessUsers[i].Name = resender.GetString("IDS_ChineseAllUser");
                }
            }
        }

        private void ConvertFrameToData()
        {
            // Moves focus to tbDummy first, so the field being edited loses focus before any text
            // is read.
            tbDummy.Focus();

            dataModel.Setting.Name = tbProjectName.Text;
            dataModel.Setting.ProductName = tbProductName.Text;
            dataModel.Setting.ProductType = tbProductType.Text;
            dataModel.Setting.ProductMark = tbProductMark.Text;
            dataModel.Setting.ProductNo = tbProductCode.Text;
            dataModel.Setting.ProductCategory = tbProductCategory.Text;
            dataModel.Setting.ClientCompanyName = tbTrustorName.Text;
            dataModel.Setting.MakerName = tbManufacturerName.Text;
            dataModel.Setting.TestCategory = tbTestCategory.Text;

            int temp = 0;
            DateTime dateTime;

            // Worked example: combo text "3" gives level 3, while empty text or "abc" gives
            // DefaultSampleLevel, 1.
            dataModel.StatisticProjSetting.SampleLevel =  Int32.TryParse(comboSampleLevel.Text, out temp) ? temp : DefaultSampleLevel;
            dataModel.Setting.SampleSource = tbSampleSource.Text;
            dataModel.Setting.SampleNum = tbSampleNum.Text;
            dataModel.Setting.SampleNo = tbSampleNo.Text;
            // Empty or unparseable date text stores DateTime.MinValue, which ConvertDataToFrame
            // turns back into an empty box.
            dataModel.Setting.SampleDate = DateTime.TryParse(tbSampleDate.Text, out dateTime) ? dateTime : DateTime.MinValue;
            dataModel.Setting.ProductDate = DateTime.TryParse(tbProductDate.Text, out dateTime) ? dateTime : DateTime.MinValue;
            dataModel.Setting.SampleGotDate = DateTime.TryParse(tbSampleGotDate.Text, out dateTime) ? dateTime : DateTime.MinValue;
            dataModel.Setting.StartTime = DateTime.TryParse(tbStartDate.Text, out dateTime) ? dateTime : DateTime.MinValue;
            dataModel.Setting.EndTime = DateTime.TryParse(tbStopDate.Text, out dateTime) ? dateTime : DateTime.MinValue;
            dataModel.Setting.SampleStatus = tbSampleStatus.Text;
            dataModel.Setting.SamplePlan = tbSamplePlan.Text;
            dataModel.Setting.TestRule = tbTestRule.Text;
            dataModel.Setting.TestLocation = tbTestLocation.Text;
            dataModel.Setting.ReportNo = tbReportNo.Text;
            dataModel.Setting.AmbientTemperture = tbEnvironmentTemperature.Text;
            dataModel.Setting.AmbientHumidity = tbHumidity.Text;
            dataModel.Setting.Ext01 = tbComment01.Text;
            dataModel.Setting.Ext02 = tbComment02.Text;
            dataModel.Setting.Ext03 = tbComment03.Text;
            dataModel.Setting.Ext04 = tbComment04.Text;

            // With no selection the previously stored Tester is kept, not cleared. The index
            // points into userList because both combos are bound to it.
            if (cbTester.SelectedIndex != -1)
            {
                dataModel.Setting.Tester = userList[cbTester.SelectedIndex].Name;
            }
            if (cbConfirmor.SelectedIndex != -1)
            {
                dataModel.Setting.Confirmor = userList[cbConfirmor.SelectedIndex].Name;
            }
        }

        private void ConvertDataToFrame()
        {
            tbProjectName.Text = dataModel.Setting.Name;
            tbProductName.Text = dataModel.Setting.ProductName;
            tbProductType.Text = dataModel.Setting.ProductType;
            tbProductMark.Text = dataModel.Setting.ProductMark;
            tbProductCode.Text = dataModel.Setting.ProductNo;
            tbProductCategory.Text = dataModel.Setting.ProductCategory;
            tbTrustorName.Text = dataModel.Setting.ClientCompanyName;
            tbManufacturerName.Text = dataModel.Setting.MakerName;
            tbTestCategory.Text = dataModel.Setting.TestCategory;

            comboSampleLevel.Text = dataModel.StatisticProjSetting.SampleLevel.ToString();
            tbSampleSource.Text = dataModel.Setting.SampleSource;
            tbSampleNum.Text = dataModel.Setting.SampleNum;
            tbSampleNo.Text = dataModel.Setting.SampleNo;
            // DateTime.MinValue stands for an unset date here, the same convention
            // ConvertFrameToData uses when parsing fails.
            tbSampleDate.Text = dataModel.Setting.SampleDate != DateTime.MinValue ? dataModel.Setting.SampleDate.ToString() : string.Empty;
            tbProductDate.Text = dataModel.Setting.ProductDate != DateTime.MinValue ? dataModel.Setting.ProductDate.ToString() : string.Empty; 
            tbSampleGotDate.Text = dataModel.Setting.SampleGotDate != DateTime.MinValue ? dataModel.Setting.SampleGotDate.ToString() : string.Empty;
            tbStartDate.Text = dataModel.Setting.StartTime != DateTime.MinValue ?  dataModel.Setting.StartTime.ToString() : string.Empty;
            tbStopDate.Text = dataModel.Setting.EndTime != DateTime.MinValue ? dataModel.Setting.EndTime.ToString() : string.Empty;
            tbSampleStatus.Text = dataModel.Setting.SampleStatus;
            tbSamplePlan.Text = dataModel.Setting.SamplePlan;
            tbTestRule.Text = dataModel.Setting.TestRule;
            tbTestLocation.Text = dataModel.Setting.TestLocation;
            tbReportNo.Text = dataModel.Setting.ReportNo;
            tbEnvironmentTemperature.Text = dataModel.Setting.AmbientTemperture;
            tbHumidity.Text = dataModel.Setting.AmbientHumidity;
            tbComment01.Text = dataModel.Setting.Ext01;
            tbComment02.Text = dataModel.Setting.Ext02;
            tbComment03.Text = dataModel.Setting.Ext03;
            tbComment04.Text = dataModel.Setting.Ext04;

            // The config entry is looked up by InnerName, which in Create mode is the node's Name,
            // copied in CreateSetting.
            JToken project = TestConfigFile.GetProject(dataModel.Setting.InnerName);
            
            // A parameter table already held by the model is kept. Only a null or empty table is
            // rebuilt from config for the current SampleLevel.
            if (dataModel.StatisticProjSetting.paramSource == null || dataModel.StatisticProjSetting.paramSource.Count <= 0)
            {
                dataModel.StatisticProjSetting.paramSource = TestConfigFile.GetSampleLevelTable(project, dataModel.StatisticProjSetting.SampleLevel);
            }

            // Levels and types are loaded from config only while the model's lists are empty, so
            // lists that are already filled are never replaced.
            if (dataModel.SampleLevels.Count == 0)
            {               
                dataModel.SampleLevels = TestConfigFile.GetSampleLevels(project);
            }              

            if (dataModel.SampleTypes.Count == 0)
            {
                dataModel.SampleTypes=  TestConfigFile.GetSampleTypes(project);
            }           

            if (TestConfigFile.HideSampleParameters(project))
            {
                tbSampleParameters.Visibility = Visibility.Hidden;
            }
            else
            {
                tbSampleParameters.Visibility = Visibility.Visible;
            }

            cbTester.ItemsSource = userList;
            cbConfirmor.ItemsSource = userList;

            // Both combos are reset first, so a stored name not found in userList leaves them
            // empty. When names repeat, the first match wins.
            cbTester.SelectedIndex = -1;
            cbConfirmor.SelectedIndex = -1;
            for (int i = 0; i < userList.Count; ++i)
            {
                if (userList[i].Name == dataModel.Setting.Tester)
                {
                    cbTester.SelectedIndex = i;
                    break;
                }
            }
            for (int i = 0; i < userList.Count; ++i)
            {
                if (userList[i].Name == dataModel.Setting.Confirmor)
                {
                    cbConfirmor.SelectedIndex = i;
                    break;
                }
            }
        }

        private void CreateAllTestNodeAsync(long projectID, Action postAction)
        {
            BackgroundWorker work = new BackgroundWorker();
            work.WorkerReportsProgress = true;

            // Progress is shown only when the main window implements IBusyIndicator; otherwise the
            // work runs with no visible progress.
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(Resource.IDS_CreateTest);
            }   

            work.DoWork += (s, args) =>
            {
                // DoWork runs on a worker thread and reads the same dataModel the UI uses. The
                // config entry is fetched again here from InnerName.
                JToken project = TestConfigFile.GetProject(dataModel.Setting.InnerName);
                var tests = project["试验"].ToList();
                int testCount = tests.Count;
                long createdTestCount = 0;

                string testName = "";
                foreach (var item in tests)
                {                    
                    // First gives the entry's first child token, and the name and class fields are
                    // read from it.
                    var fieldInfo = item.First;
                    string className = "";
                    long testID = -1;
                    TestNode testNode = null;
                    MelviRix.Test.Base.TestSetting setting = null;

                    testName = fieldInfo["名称"].ToString();

                    // Tests whose name matches no selected item are skipped and report no
                    // progress.
                    if (dataModel.SelectedTestItems.Where(p => p.TestName == testName).Count() > 0)
                    {
                        className = fieldInfo["类名"].ToString();

                        // extData joins three parts in this order: Ext05 (the project name set in
                        // OnSave), the project's InnerName, and the test name.
                        string extData = MelviRix.Test.Base.TestSetting.JoinSettingParam(new string[] { 
                            dataModel.StatisticProjSetting.Setting.Ext05,
                            dataModel.StatisticProjSetting.Setting.InnerName,
                            testName               
                        });

                        testNode = CreateTestNode(TestNodeType, testName, extData, className, projectID);
                        // If CreateTestSetting returns false, saving is skipped but progress is
                        // still reported. A failed save throws, which ends the loop; the exception
                        // reaches RunWorkerCompleted as args.Error.
                        if (this.CreateTestSetting(project, testNode, fieldInfo, 0, out setting))
                        {
                            if (!SaveTestSetting(setting, out testID))
                            {
                                throw new InvalidOperationException(Resource.IDS_CreateTest + "[" + testName + "]");
                            }
                            createdTestCount++;
                        }
                        // The percentage is taken over every test in the config, not only the
                        // selected ones. With 10 tests of which 2 are selected and saved, it
                        // reports 10 then 20.
                        work.ReportProgress((int)(createdTestCount * 100.0 / testCount), testName);
                    }
                    
                }
            };
            // BackgroundWorker raises ProgressChanged through the context captured in
            // RunWorkerAsync, so when that context is the UI thread the indicator is updated
            // there.
            work.ProgressChanged += (object sender, ProgressChangedEventArgs e) =>
            {
                if (busyIndicator != null)
                {
                    string str = Resource.IDS_CreateTest;
                    str += "[" + (string)e.UserState + "]";
                    busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, str);
                }
            };
            // This runs after every selected test has been tried or one failed to save, so
            // postAction sees the project with its test entries already created.
            work.RunWorkerCompleted += (s, args) =>
            {
                if (busyIndicator != null)
                {
                    busyIndicator.HideProgressIndicator();
                }
                // An error is shown in a message box, but postAction below still runs.
                if (args.Error != null)
                {
                    System.Windows.MessageBox.Show(Application.Current.MainWindow, args.Error.Message);
                }
                if (postAction != null)
                {
                    postAction.Invoke();
                }
            };

            work.RunWorkerAsync();
        }

        /// <summary>
        /// Builds an unsaved test node under projectID, with ParentType set to ProjectNodeType and
        /// the owner taken from the project's setting. Both timestamps are the current time.
        /// </summary>
        private TestNode CreateTestNode(long nodeType, String name, String extData, String className, long projectID)
        {
            TestNode node = new TestNode
            {
                ID = -1,
                Type = nodeType,
                ParentID = projectID,
                ParentType = ProjectNodeType,
                DisplayName = "",
                Name = name,
                CreateTime = DateTime.Now,
                UpdateTime = DateTime.Now,
                OwnerID = dataModel.Setting.OwnerID,
                ClassName = className,
                InnerName = extData
            };
            return node;
        }

        /// <summary>
        /// Writes the product type and sample number onto dataModel.Node, then hands the panel's
        /// node, the new node, the test's JSON fields, orderNo and the current parameter table to
        /// TestConfigFile, which produces the setting.
        /// </summary>
        private bool CreateTestSetting(JToken projectJObject, MelviRix.Test.Base.Node node, JToken testJObject, long orderNo, out MelviRix.Test.Base.TestSetting setting)
        {
            setting = null;
            TestNode testNode = dataModel.Node as TestNode;
            // This changes the panel's own node in place, and it runs on the worker thread.
            testNode.TestProductType = dataModel.Setting.ProductType;
            testNode.TestSampleNo = dataModel.Setting.SampleNo;
            ObservableCollection<TestParamItem> paramSource = dataModel.StatisticProjSetting.paramSource;
            return TestConfigFile.CreateTestSetting(dataModel.ServerDataModel, testNode, node, testJObject, orderNo, paramSource, out setting);
        }

        /// <summary>
        /// Adds one test setting through the service. addedID stays -1 unless the call succeeds,
        /// and the return value is true only on SUCCESS.
        /// </summary>
        private bool SaveTestSetting(MelviRix.Test.Base.TestSetting setting, out long addedID)
        {
            addedID = -1;
            long id = -1;
            ErrorCode errCode = TestServiceExecutor.Execute((client) =>
            {
                client.AddTest(setting, out id);
            });
            if (errCode == ErrorCode.SUCCESS)
            {
                addedID = id;
            }

            return errCode == ErrorCode.SUCCESS;
        }
        #endregion

        #region rule check
        private void tbProject_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The entered name is reduced to characters allowed in a file name.
            String validName = FileHelper.GetSafeFilename(tbProjectName.Text);
            if (validName != tbProjectName.Text)
            {
                int oldSelectionStart = tbProjectName.SelectionStart;
                // The replacement is queued at ContextIdle instead of being made inside
                // TextChanged. Setting Text then raises this handler again; validName now equals
                // the text, so nothing more is queued. The caret goes back to its old position.
                this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                                    new Action(() =>
                                    {
                                        tbProjectName.Text = validName;
                                        tbProjectName.SelectionStart = oldSelectionStart;
                                    }));
            }  
            // OK is enabled only while a project is loaded and the name, once reduced to safe
            // filename characters, still has at least one character. An empty name or one made
            // only of removed characters keeps Save disabled.
            btnOK.IsEnabled = (validName.Length > 0 && dataModel != null);
        }

        #endregion

        private void comboSampleLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int temp = DefaultSampleLevel;
            // Nothing is reloaded while no level is selected. This handler is attached only in Open
            // and removed in Close.
            if (comboSampleLevel.SelectedValue == null)
            {
                return;
            }
            // Worked example: a selected value of "2" gives level 2, and a non-numeric value gives
            // DefaultSampleLevel.
            dataModel.StatisticProjSetting.SampleLevel = Int32.TryParse(comboSampleLevel.SelectedValue.ToString(), out temp) ? temp : DefaultSampleLevel;

            // The grid gets a fresh config table for the new level, so edits made in the grid for
            // the old level are dropped.
            dataModel.StatisticProjSetting.paramSource = TestConfigFile.GetSampleLevelTable(TestConfigFile.GetProject(dataModel.Setting.InnerName), dataModel.StatisticProjSetting.SampleLevel);
            paramGrid.ItemsSource = (IEnumerable)dataModel.StatisticProjSetting.paramSource;
        }

        private void UpdateProjectParam(Boolean created)
        {
            // The config's parameter table drives each field's caption, visibility, row, tab order
            // and, in Create mode, its starting value.
            ObservableCollection<ProjectParamItem> gridSource = TestConfigFile.GetProjectParamTable(TestConfigFile.GetProject(dataModel.Setting.InnerName));

            // labels and UIs are parallel arrays of 28 entries each: entry i of gridSource sets
            // label i and control i, so the config entries must follow this order.
            Label[] labels = new Label[] {
                lbProjectName,      lbProductName,      lbProductType,      lbProductMark,      lbProductCode,
                lbProductCategory,  lbTrustorName,      lbManufacturerName, lbTestCategory,     lbSampleSource,
                lbSampleNum,        lbSampleNo,         lbSampleDate,       lbProductDate,      lbSampleGotDate,
                lbSampleStatus,     lbSamplePlan,       lbTestRule,         lbTestLocation,     lbReportNo, 
                lbEnvironmentTemperature,               lbHumidity,         lbStartDate,        lbStopDate,
                lbComment01,        lbComment02,        lbComment03,        lbComment04
            };
            UIElement[] UIs = new UIElement[] {
                tbProjectName,      tbProductName,      tbProductType,      tbProductMark,      tbProductCode,
                tbProductCategory,  tbTrustorName,      tbManufacturerName, tbTestCategory,     tbSampleSource,
                tbSampleNum,        tbSampleNo,         tbSampleDate,       tbProductDate,      tbSampleGotDate,
                tbSampleStatus,     tbSamplePlan,       tbTestRule,         tbTestLocation,     tbReportNo,
                spEnvironmentTemperature,               spHumidity,         tbStartDate,        tbStopDate,
                tbComment01,        tbComment02,        tbComment03,        tbComment04
            };

            int actualCount = 0;
            // The loop stops at the shortest of the three lists. Entries past 28 are ignored, and
            // fields with no entry keep their XAML layout.
            for (int i = 0; i < gridSource.Count && i < labels.Length && i < UIs.Length; ++i)
            {
                ProjectParamItem item = gridSource[i];

                labels[i].Content = item.ParamName;
                labels[i].Visibility = item.ParamVisible ? Visibility.Visible : Visibility.Hidden;
                // ParamOrder sets both the grid row and the tab order of the field.
                labels[i].SetValue(Grid.RowProperty, item.ParamOrder);

                UIElement element = UIs[i];
                element.Visibility = item.ParamVisible ? Visibility.Visible : Visibility.Hidden;
                // Only visible parameters count toward the scroll-bar threshold.
                if (item.ParamVisible) 
                    actualCount ++;
                element.SetValue(Grid.RowProperty, item.ParamOrder);
                if (element is TextBox)
                {
                    // Defaults overwrite the text only in Create mode; in Edit and View the values
                    // from ConvertDataToFrame are kept.
                    if (created)
                    {
                        ((TextBox)element).Text = item.ParamValue;
                    }
                    ((TextBox)element).TabIndex = item.ParamOrder;
                }
                else if (element is WCustomCombobox)
                {
                    ((WCustomCombobox)element).Title = item.ParamName;
                    if (created)
                    {
                        ((WCustomCombobox)element).Text = item.ParamValue;
                    }
                    ((WCustomCombobox)element).SetTabIndex(item.ParamOrder);
                }
                else if (element is DatePicker)
                {
                    DateTime dateTime;
                    // A default that does not parse as a date leaves the picker's date unchanged.
                    if (created && DateTime.TryParse(item.ParamValue, out dateTime))
                    {
                        ((DatePicker)element).SelectedDate = dateTime;
                    }
                    ((DatePicker)element).TabIndex = item.ParamOrder;
                }
                else if (element is StackPanel)
                {
                    // spEnvironmentTemperature and spHumidity each wrap a text box, and the value
                    // and tab order go to that inner box. Any StackPanel other than
                    // spEnvironmentTemperature is mapped to tbHumidity.
                    TextBox temp = (element == spEnvironmentTemperature ? tbEnvironmentTemperature : tbHumidity);
                    if (created)
                    {
                        temp.Text = item.ParamValue;
                    }
                    temp.TabIndex = item.ParamOrder;
                }
            }
            // Worked example: 13 visible parameters show the scroll bar, while 12 or fewer disable
            // it.
            projectParamViewer.VerticalScrollBarVisibility = (actualCount > ProjectParamMaxNumInAPage ? ScrollBarVisibility.Visible : ScrollBarVisibility.Disabled);
        }
    }
}
