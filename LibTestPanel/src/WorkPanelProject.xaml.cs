/*
 * A WPF panel for creating, editing or viewing one project setting on the test server, and for
 * choosing which non-admin users may access it. Setup either builds a new setting from the node or
 * loads it from the server. It then sorts users into two bound collections and copies the
 * setting's fields into the text boxes. The move buttons shift users between those collections.
 * OnSave writes the collections and text boxes back into the setting, sends it to the server and,
 * on a create, adds one child test per selected item on a background worker before notifying the
 * host through the stored panelEvent. Setup must run first, and SetSelectedTestItems must run
 * before a create is saved, because both depend on the dataModel that Setup creates.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using MelviRix.Message;
using MelviRix.TestServer;
using Newtonsoft.Json;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.Resources;
using System.Windows.Markup;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelProject.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelProject : UserControl, IWorkPanel, IComponentConnector
    {
        /// <summary>
        /// Set by Setup and set back to null when loading fails. OnSave reads it without a null
        /// check and relies on OK being disabled while it is null.
        /// </summary>
        private WorkPanelProjectDataModel dataModel;

        /// <summary>
        /// May be null; every call site checks it before raising an event.
        /// </summary>
        private PanelEventHandler panelEvent;

        /// <summary>
        /// These two collections are created once and reused across Setup calls, which clears them
        /// and fills them again. Users are added by reference because User is a reference type, so
        /// the moves in the click handlers never copy them.
        /// </summary>
        private ObservableCollection<User> accessUsers = new ObservableCollection<User>();

        private ObservableCollection<User> noAccessUsers = new ObservableCollection<User>();

        public WorkPanelProject()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Writes into the dataModel created by Setup. CreateAllTestNodeAsync later keeps only
        /// configured tests whose name matches one of these items.
        /// </summary>
        public void SetSelectedTestItems(List<TestItem> testItems)
        {
            this.dataModel.SelectedTestItems = testItems;
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            // Stays empty unless the node is a TestNode, and is passed into the data model as the
            // owner's name.
            string ownerName = "";
            if (node is TestNode)
            {
                long ownerID = node.OwnerID;
                ownerName = serverDataModel.GetUserName(ownerID);
            }
            TestSetting setting = null;
            if (mode == WorkPanelMode.Create)
            {
                setting = CreateSetting(node);
            }
            else
            {
                // LoadSetting can return true with a null setting when the call succeeds but the
                // server returns none, so both results are checked.
                if (!LoadSetting(node.ID, out setting) || setting == null)
                {
                    // The shared panel drops the previous project's model, so Save cannot work
                    // on it.
                    this.dataModel = null;
                    // Clearing the name also raises tbProject_TextChanged, which sees a null
                    // dataModel and keeps OK disabled.
                    this.tbProjectName.Text = "";
                    this.btnOK.IsEnabled = false;
                    return;
                }
            }
            this.dataModel = new WorkPanelProjectDataModel(serverDataModel, node, subNodes, mode, setting, ownerName);
            this.panelEvent = panelEvent;
            this.accessUsers.Clear();
            this.noAccessUsers.Clear();
            // Admin users are left out of both lists, so they never appear in either grid and are
            // never added to the saved ID list. Every other user goes into exactly one list,
            // depending on whether the setting's AccessableUserIDs contains their ID.
            foreach (User user in serverDataModel.UserList)
            {
                if (!user.IsAdmin)
                {
                    if (this.dataModel.Setting.AccessableUserIDs.Contains(user.ID))
                    {
                        this.accessUsers.Add(user);
                    }
                    else
                    {
                        this.noAccessUsers.Add(user);
                    }
                }
            }
            // Runs after both lists are filled so that the all-users entry gets its localized name
            // whichever list it ended up in.
            this.ChangeAllUserDispName();
            this.dgUserWithPermission.ItemsSource = this.accessUsers;
            this.dgUserWithoutPermission.ItemsSource = this.noAccessUsers;
            base.DataContext = this.dataModel;
            // Runs last, after DataContext is set. Filling tbProjectName here raises the
            // TextChanged handler, which enables OK when the loaded name is not empty.
            this.ConvertDataToFrame();
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            // Only node type 4 is accepted, the same value CreateTestNode gives as ParentType to
            // the test nodes it creates under a project.
            return nodeType == 4L;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            WorkPanelMode workPanelMode = mode;
            // Every other mode returns false.
            return workPanelMode == WorkPanelMode.Create || workPanelMode == WorkPanelMode.Edit || workPanelMode == WorkPanelMode.View;
        }

        public bool IsSupportedSubType(string subType)
        {
            return subType == "TrainInvertorProjectSetting";
        }

        public bool CanClose()
        {
            return true;
        }

        private void btnSingleRToL_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because removing users from the source collection
            // changes SelectedItems while it is being read.
            ObservableCollection<User> removeItems = new ObservableCollection<User>();
            for (int i = this.dgUserWithoutPermission.SelectedItems.Count, j = 0; j < i; j++)
            {
                removeItems.Add(this.dgUserWithoutPermission.SelectedItems[j] as User);
            }
            foreach (User user in removeItems)
            {
                this.accessUsers.Add(user);
                this.noAccessUsers.Remove(user);
            }
        }

        private void btnSingleLToR_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<User> removeItems = new ObservableCollection<User>();
            for (int i = this.dgUserWithPermission.SelectedItems.Count, j = 0; j < i; j++)
            {
                removeItems.Add(this.dgUserWithPermission.SelectedItems[j] as User);
            }
            foreach (User user in removeItems)
            {
                this.noAccessUsers.Add(user);
                this.accessUsers.Remove(user);
            }
        }

        private void btnAllLToR_Click(object sender, RoutedEventArgs e)
        {
            // The source is cleared only after the loop, because removing items from an
            // ObservableCollection during foreach throws.
            foreach (User user in this.accessUsers)
            {
                this.noAccessUsers.Add(user);
            }
            this.accessUsers.Clear();
        }

        private void btnAllRToL_Click(object sender, RoutedEventArgs e)
        {
            foreach (User user in this.noAccessUsers)
            {
                this.accessUsers.Add(user);
            }
            this.noAccessUsers.Clear();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // The ID list is rebuilt from the with-permission grid on every save, so users moved
            // out of it are dropped from the setting.
            this.dataModel.Setting.AccessableUserIDs.Clear();
            foreach (User au in this.accessUsers)
            {
                this.dataModel.Setting.AccessableUserIDs.Add(au.ID);
            }
            this.ConvertFrameToData();
            // AddTest fills this through the closure, and it is read only after Execute has
            // returned.
            long addedID = -1L;
            // In View mode neither branch runs, so no server call is made. If Execute then reports
            // Success, nothing else happens.
            ErrorCode errorCode = TestServiceExecutor.Execute(delegate (TestServiceClient client)
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // The name typed in the text box is passed through GetSafeFilename before
                    // sending, and the sanitized value stays in the setting.
                    this.dataModel.Setting.Name = FileHelper.GetSafeFilename(this.dataModel.Setting.Name);
                    client.AddTest(this.dataModel.Setting, out addedID);
                }
                else if (this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    this.dataModel.Setting.Name = FileHelper.GetSafeFilename(this.dataModel.Setting.Name);
                    client.UpdateProject(this.dataModel.Setting);
                }
            });
            if (errorCode == ErrorCode.Success)
            {
                if (this.dataModel.PanelMode == WorkPanelMode.Create)
                {
                    // The new project's ID is stored on the node before its child tests are
                    // created, and the same node is passed to the host in the CreateSave event.
                    this.dataModel.Node.ID = addedID;
                    this.CreateAllTestNodeAsync(addedID, delegate
                    {
                        if (this.panelEvent != null)
                        {
                            this.panelEvent(this, WorkPanelEventType.CreateSave, this.dataModel.Node);
                        }
                    });
                }
                else if (this.panelEvent != null && this.dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    this.panelEvent(this, WorkPanelEventType.EditSave, null);
                }
            }
            else
            {
                // base.Name is passed as the argument for the error message.
                MessageDialog.ShowError(Application.Current.MainWindow as Window, errorCode, new object[]
                {
                    base.Name
                });
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (this.panelEvent != null)
            {
                this.panelEvent(this, WorkPanelEventType.Close, null);
            }
        }

        private TestSetting CreateSetting(Node node)
        {
            TestSetting testSetting = new TestSetting();
            // The new setting starts with ID -1. Its category, rule and class name come from the
            // node cast to TestNode, its inner name is the node's Name, and its display name
            // "Project" is shown in the name box.
            testSetting.ID = -1L;
            testSetting.Type = node.Type;
            testSetting.ParentID = node.ParentID;
            testSetting.ParentType = node.ParentType;
            testSetting.DisplayName = "";
            testSetting.Name = "Project";
            testSetting.TestCategory = (node as TestNode).TestCategory;
            testSetting.TestRule = (node as TestNode).TestRule;
            testSetting.CreateTime = node.CreateTime;
            testSetting.UpdateTime = node.UpdateTime;
            testSetting.OwnerID = node.OwnerID;
            testSetting.InnerName = node.Name;
            testSetting.ClassName = (node as TestNode).ClassName;
            // A new project starts with the all-users entry in its access list, so Setup places
            // that entry in the with-permission grid.
            testSetting.AccessableUserIDs.Add(User.AllUserID);
            return testSetting;
        }

        private bool LoadSetting(long id, out TestSetting setting)
        {
            TestSetting pjtSetting = null;
            ErrorCode errorCode = TestServiceExecutor.Execute(delegate (TestServiceClient client)
            {
                client.GetProject(id, out pjtSetting);
            });
            if (errorCode == ErrorCode.Success && pjtSetting != null)
            {
                setting = pjtSetting;
            }
            else
            {
                setting = null;
            }
            // The result reports only whether the call succeeded. A successful call with no
            // project gives true and a null setting.
            return errorCode == ErrorCode.Success;
        }

        private void ChangeAllUserDispName()
        {
            // Any entry whose ID is User.AllUserID gets its Name replaced with a string from the
            // resource set. Because the objects are shared with serverDataModel.UserList, the new
            // name is visible there as well.
            ResourceManager resourceManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            for (int i = 0; i < this.accessUsers.Count; i++)
            {
                if (this.accessUsers[i].ID == User.AllUserID)
                {
                    this.accessUsers[i].Name = resourceManager.GetString("IDS_ChineseAllUser");
                }
            }
            for (int i = 0; i < this.noAccessUsers.Count; i++)
            {
                if (this.noAccessUsers[i].ID == User.AllUserID)
                {
                    this.noAccessUsers[i].Name = resourceManager.GetString("IDS_ChineseAllUser");
                }
            }
        }

        private void ConvertFrameToData()
        {
            this.dataModel.Setting.Name = this.tbProjectName.Text;
            this.dataModel.Setting.ProductName = this.tbProductName.Text;
            this.dataModel.Setting.ProductType = this.tbProductType.Text;
            this.dataModel.Setting.ProductMark = this.tbProductMark.Text;
            this.dataModel.Setting.ProductNo = this.tbProductCode.Text;
            this.dataModel.Setting.ProductCategory = this.tbProductCategory.Text;
            this.dataModel.Setting.ClientCompanyName = this.tbTrustorName.Text;
            this.dataModel.Setting.MakerName = this.tbManufacturerName.Text;
            this.dataModel.Setting.SampleSource = this.tbSampleSource.Text;
            this.dataModel.Setting.SampleNum = this.tbSampleNum.Text;
            this.dataModel.Setting.SampleNo = this.tbSampleNo.Text;
            DateTime tDate;
            // A date that cannot be parsed, including an empty box, is stored as
            // DateTime.MinValue. ConvertDataToFrame shows MinValue as an empty box, so for example
            // "abc" is saved as MinValue and comes back empty.
            this.dataModel.Setting.SampleDate = (DateTime.TryParse(this.tbSampleDate.Text, out tDate) ? tDate : DateTime.MinValue);
            this.dataModel.Setting.ProductDate = (DateTime.TryParse(this.tbProductDate.Text, out tDate) ? tDate : DateTime.MinValue);
            this.dataModel.Setting.SampleGotDate = (DateTime.TryParse(this.tbSampleGotDate.Text, out tDate) ? tDate : DateTime.MinValue);
            this.dataModel.Setting.SampleStatus = this.tbSampleStatus.Text;
            this.dataModel.Setting.SamplePlan = this.tbSamplePlan.Text;
            this.dataModel.Setting.TestLocation = this.tbTestLocation.Text;
            this.dataModel.Setting.ReportNo = this.tbReportNo.Text;
            this.dataModel.Setting.AmbientTemperture = this.tbEnvironmentTemperature.Text;
            // TestCategory and TestRule are shown by ConvertDataToFrame but are not read back
            // here, so edits to those boxes are not saved.
            this.dataModel.Setting.AmbientHumidity = this.tbHumidity.Text;
        }

        private void ConvertDataToFrame()
        {
            this.tbProjectName.Text = this.dataModel.Setting.Name;
            this.tbProductName.Text = this.dataModel.Setting.ProductName;
            this.tbProductType.Text = this.dataModel.Setting.ProductType;
            this.tbProductMark.Text = this.dataModel.Setting.ProductMark;
            this.tbProductCode.Text = this.dataModel.Setting.ProductNo;
            this.dataModel.Setting.ProductNo = this.tbProductCode.Text;
            this.tbProductCategory.Text = this.dataModel.Setting.ProductCategory;
            this.tbTrustorName.Text = this.dataModel.Setting.ClientCompanyName;
            this.tbManufacturerName.Text = this.dataModel.Setting.MakerName;
            this.tbTestCategory.Text = this.dataModel.Setting.TestCategory;
            this.tbSampleSource.Text = this.dataModel.Setting.SampleSource;
            this.tbSampleNum.Text = this.dataModel.Setting.SampleNum;
            this.tbSampleNo.Text = this.dataModel.Setting.SampleNo;
            // Dates are formatted with ToString() in the current culture, and ConvertFrameToData
            // parses them with TryParse in the same culture, so the round trip keeps the value.
            this.tbSampleDate.Text = ((this.dataModel.Setting.SampleDate != DateTime.MinValue) ? this.dataModel.Setting.SampleDate.ToString() : string.Empty);
            this.tbProductDate.Text = ((this.dataModel.Setting.ProductDate != DateTime.MinValue) ? this.dataModel.Setting.ProductDate.ToString() : string.Empty);
            this.tbSampleGotDate.Text = ((this.dataModel.Setting.SampleGotDate != DateTime.MinValue) ? this.dataModel.Setting.SampleGotDate.ToString() : string.Empty);
            this.tbSampleStatus.Text = this.dataModel.Setting.SampleStatus;
            this.tbSamplePlan.Text = this.dataModel.Setting.SamplePlan;
            this.tbTestRule.Text = this.dataModel.Setting.TestRule;
            this.tbTestLocation.Text = this.dataModel.Setting.TestLocation;
            this.tbReportNo.Text = this.dataModel.Setting.ReportNo;
            this.tbEnvironmentTemperature.Text = this.dataModel.Setting.AmbientTemperture;
            this.tbHumidity.Text = this.dataModel.Setting.AmbientHumidity;
        }

        private void CreateAllTestNodeAsync(long projectID, Action postAction)
        {
            // The RunWorkerCompleted and ProgressChanged handlers run on the thread that called
            // RunWorkerAsync, here the UI thread, so they can update the indicator and show a
            // MessageBox. DoWork runs on a pool thread.
            BackgroundWorker work = new BackgroundWorker();
            work.WorkerReportsProgress = true;
            IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
            if (busyIndicator != null)
            {
                busyIndicator.ShowProgressIndicator(Resource.IDS_CreateTest);
            }
            work.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                // The project is found in the config file by the setting's InnerName. testNum
                // counts every test configured for the project, not only the selected ones.
                JToken projObj = TestConfigFile.GetProject(this.dataModel.Setting.InnerName);
                int testNum = projObj["试验"].ToList<JToken>().Count;
                long orderNo = 0L;
                foreach (JToken testObj in projObj["试验"])
                {
                    string testType = "";
                    long testID = -1L;
                    // The test's fields are read from the first child token of each list entry.
                    JToken testJson = testObj.First;
                    string testName = testJson["名称"].ToString();
                    // Configured tests whose name matches no selected item are skipped and report
                    // no progress.
                    if ((from p in this.dataModel.SelectedTestItems
                         where p.TestName == testName
                         select p).Count<TestItem>() > 0)
                    {
                        testType = testJson["类名"].ToString();
                        // Each test node is created with type 17 and has the new project as its
                        // parent.
                        TestNode node = this.CreateTestNode(17L, testName, testName, testType, projectID);
                        TestSetting nodeSet;
                        if (this.CreateTestSetting(node, testJson, orderNo, out nodeSet))
                        {
                            if (!this.SaveTestSetting(nodeSet, out testID))
                            {
                                // A failed save throws, which ends DoWork; the remaining tests are
                                // not created and the exception arrives in args.Error.
                                throw new InvalidOperationException(Resource.IDS_CreateTest + "[" + testName + "]");
                            }
                            // orderNo rises by 1000 only when a setting is created, so it is both
                            // the sort order given to the next test and 1000 times the number of
                            // tests created.
                            orderNo += 1000L;
                        }
                        // Progress is the number of tests created times 100, divided by testNum.
                        // With 4 configured tests and 2 created, orderNo is 2000, which gives 2 *
                        // 100 / 4 = 50. The bar reaches 100 only when every configured test is
                        // selected and created.
                        work.ReportProgress((int)((double)((int)(orderNo / 1000L)) * 100.0 / (double)testNum), testName);
                    }
                }
            };
            work.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
            {
                if (busyIndicator != null)
                {
                    string userString = Resource.IDS_CreateTest;
                    userString = userString + "[" + (string)e.UserState + "]";
                    busyIndicator.UpdateProgressIndicator(e.ProgressPercentage, userString);
                }
            };
            work.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                if (busyIndicator != null)
                {
                    busyIndicator.HideProgressIndicator();
                }
                // postAction runs even after an error, so the host still receives CreateSave when
                // only some tests were created.
                if (args.Error != null)
                {
                    MessageBox.Show(Application.Current.MainWindow, args.Error.Message);
                }
                if (postAction != null)
                {
                    postAction();
                }
            };
            work.RunWorkerAsync();
        }

        private TestNode CreateTestNode(long nodeType, string name, string innerName, string className, long projectID)
        {
            TestNode testNode = new TestNode();
            testNode.ID = -1L;
            testNode.Type = nodeType;
            testNode.ParentID = projectID;
            testNode.ParentType = 4L;
            testNode.DisplayName = "";
            testNode.Name = name;
            testNode.CreateTime = DateTime.Now;
            testNode.UpdateTime = DateTime.Now;
            testNode.OwnerID = this.dataModel.Setting.OwnerID;
            testNode.ClassName = className;
            testNode.InnerName = innerName;
            return testNode;
        }

        /// <summary>
        /// The project node from dataModel, not the node passed in, gets the product type and
        /// sample number before TestConfigFile builds the child setting. The child node and the
        /// order number are passed through unchanged.
        /// </summary>
        private bool CreateTestSetting(Node node, JToken testJObject, long orderNo, out TestSetting setting)
        {
            setting = null;
            TestNode testNode = this.dataModel.Node as TestNode;
            testNode.TestProductType = this.dataModel.Setting.ProductType;
            testNode.TestSampleNo = this.dataModel.Setting.SampleNo;
            return TestConfigFile.CreateTestSetting(this.dataModel.ServerDataModel, testNode, node, testJObject, orderNo, out setting);
        }

        private bool SaveTestSetting(TestSetting setting, out long addedID)
        {
            // addedID keeps -1 unless the server call succeeds.
            addedID = -1L;
            long id = -1L;
            ErrorCode errorCode = TestServiceExecutor.Execute(delegate (TestServiceClient client)
            {
                client.AddTest(setting, out id);
            });
            if (errorCode == ErrorCode.Success)
            {
                addedID = id;
            }
            return errorCode == ErrorCode.Success;
        }

        private void tbProject_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OK is enabled only while a project is loaded and its name is non-empty. Setup
            // triggers this through ConvertDataToFrame.
            this.btnOK.IsEnabled = (this.tbProjectName.Text.Length != 0 && this.dataModel != null);
        }
    }
}
