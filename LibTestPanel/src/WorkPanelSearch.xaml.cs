/*
 * Panel for searching tests by device and date range, showing one page of results at a time. Setup
 * builds the data model and the device list, binds the search form to searchingSetting and the
 * grid to nodeForDisp. The search button and the paging buttons all call SearchTest with a page
 * number. SearchTest fetches that page through the data model, marks each row the user may view,
 * and recomputes the page count. Selecting a row or double-clicking it forwards the row's node to
 * the host through the panel event callback.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Resources;
using System.Reflection;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelSearch : UserControl, IWorkPanel
    {
        private WorkPanelSearchDataModel dataModel;
        private PanelEventHandler panelEvent;
        /// <summary>
        /// Filled through the search form's binding, while DeviceID is set from the device combo
        /// box.
        /// </summary>
        private SearchSetting searchingSetting = new SearchSetting();
        private ObservableCollection<TestInfo> nodeForDisp = new ObservableCollection<TestInfo>();
        private ObservableCollection<DeviceSetting> deviceList = new ObservableCollection<DeviceSetting>();
        /// <summary>
        /// Page size, taken from cbNumPerPage; currentPage is 1-based and allPageNum is recomputed
        /// after every successful search.
        /// </summary>
        private int numPerPage = 10;
        private int currentPage = 1;
        private int allPageNum = 1;



        public WorkPanelSearch()
        {
            InitializeComponent();
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            if (node is SearchSetting)
            {
                long ownerID = ((SearchSetting)node).OwnerID;
                string ownerName = serverDataModel.GetUserName(ownerID);
            }
            dataModel = new WorkPanelSearchDataModel(serverDataModel, node, subNodes, mode);

            //采用上一次选择的设备名称
            int selectedIndex = cbDeviceName.SelectedIndex;
            LoadAllDevices();
            groupBoxSearch.DataContext = searchingSetting;
            dgFolderList.ItemsSource = nodeForDisp;
            cbDeviceName.ItemsSource = deviceList;

            this.DataContext = this;
            this.panelEvent = panelEvent;
            // Keeps the earlier index if it is still in range, otherwise picks the first entry;
            // LoadAllDevices always adds the all-devices entry, so there is at least one.
            if (selectedIndex != -1 && deviceList.Count > selectedIndex)
            {
                cbDeviceName.SelectedIndex = selectedIndex;
            }
            else
            {
                cbDeviceName.SelectedIndex = deviceList.Count > 0 ? 0 : -1;
            }
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            return (nodeType == (long)NodeType.SearchFolder);
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            switch (mode)
            {
                case WorkPanelMode.Create:
                case WorkPanelMode.Edit:
                case WorkPanelMode.View:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsSupportedSubType(string subType)
        {
            return true;
        }

        public bool CanClose()
        {
            return true;
        }

        private void OnSearch(object sender, RoutedEventArgs e)
        {
            SearchTest(1);
        }

        //---------------------
        // /双击查看试验内容 查看试验结果
        //---------------------
        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            TestInfo info = dgFolderList.SelectedItem as TestInfo;

            // Only rows with non-empty Visitable text are opened, and SearchTest sets that text
            // for rows the user may view.
            if (panelEvent != null && info != null && info.Visitable != "")
            {
                panelEvent(this, WorkPanelEventType.TraversalNode, info.Node);
            }
        }

        //---------------------
        // 单击查看试验文件信息
        //---------------------
        private void dgFolderList_SelectionChanged(object sender, RoutedEventArgs e)
        {
            TestInfo info = dgFolderList.SelectedItem as TestInfo;
            if (panelEvent != null && info != null)
            {
                panelEvent(this, WorkPanelEventType.SelectNode, info.Node);
            }
        }

        //---------------------
        // 每页显示件数的变动
        //---------------------
        private void cbNumPerPage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Can fire before Setup has built the data model, hence the null check.
            if (dataModel != null && cbNumPerPage.SelectedIndex != -1)
            {
                // Each item's Content must be numeric text, as it is parsed as the page size.
                string tem = (cbNumPerPage.SelectedItem as ComboBoxItem).Content.ToString();
                numPerPage = System.Convert.ToInt32(tem);
                // Reloads the current page at the new size, and SearchTest moves back if that page
                // is now past the end: 25 hits on page 3 at 10 per page becomes page 1 at 50 per
                // page.
                SearchTest(currentPage);
            }
        }
        private void OnPageFirst(object sender, RoutedEventArgs e)
        {
            SearchTest(1);
        }

        private void OnPagePre(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                SearchTest(currentPage - 1);
            }
        }

        private void OnPageNext(object sender, RoutedEventArgs e)
        {
            if (currentPage < allPageNum)
            {
                SearchTest(currentPage + 1);
            }
        }

        private void OnPageLast(object sender, RoutedEventArgs e)
        {
            SearchTest(allPageNum);
        }

        private void cbDeviceName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbDeviceName.SelectedIndex != -1)
            {
                // The all-devices entry yields ID -1.
                searchingSetting.DeviceID = (long)cbDeviceName.SelectedValue;
            }
        }

        private void SearchTest(int pageNo)
        {
            ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            // Zero-based offset of the first hit: page 3 at 10 per page starts at 20.
            int startNo = (pageNo - 1) * numPerPage;
            int totalNum = 0;

            // Cuts both bounds to midnight, so any time of day in the form is ignored.
            searchingSetting.StartTime = searchingSetting.StartTime.Date;
            searchingSetting.EndTime = searchingSetting.EndTime.Date;

            ErrorCode result = dataModel.Search(searchingSetting, startNo, numPerPage, out totalNum);
            if (result == ErrorCode.Success)
            {
                nodeForDisp.Clear();

                //为获取的node结果设定是否具有查看权限
                for (int i = 0; i < dataModel.NodeListView.Count; i++)
                {
                    nodeForDisp.Add(dataModel.NodeListView[i]);
                    if (ConfigTestVisitable(nodeForDisp[i].Node))
                    {
                        nodeForDisp[i].Visitable = rm.GetString("IDS_CanBeVisited");
                    }
                }

                // Rounds up: 25 hits at 10 per page gives 2 with remainder 5, so 3 pages; no hits
                // gives 0 pages.
                allPageNum = totalNum / numPerPage;
                if (totalNum % numPerPage > 0)
                    allPageNum++;

                // A page past the last one, after a larger page size or fewer hits, came back
                // empty, so the last page is fetched and shown instead.
                if (pageNo > allPageNum && allPageNum > 0)
                {
                    SearchTest(allPageNum);
                    return;
                }

                // With no hits, caps the shown page at one past the last page.
                if (pageNo > allPageNum + 1)
                {
                    pageNo = allPageNum + 1;
                }

                // With no hits this shows page 1 of 0.
                currentPage = pageNo;

                lbFoundNum.Content = totalNum.ToString();

                lbCurrentPage.Content = currentPage.ToString();
                lbAllPageNum.Content = allPageNum.ToString();
            }
            else
            {
                // On failure the grid, page labels and counters keep their previous values.
                MessageDialog.ShowError(Application.Current.MainWindow, result);
            }
        }

        private void LoadAllDevices()
        {
            deviceList.Clear();

            ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            // The first entry stands for all devices with ID -1, followed by copies of the cached
            // devices holding only their name and ID.
            deviceList.Add(new DeviceSetting() { Name = rm.GetString("IDS_ChineseAllDevice"), ID = -1 });

            foreach (DeviceSetting d in dataModel.ServerDataModel.DeviceList)
            {
                deviceList.Add(new DeviceSetting() { Name = d.Name, ID = d.ID });
            }

        }

        //判断用户是否有权限允许查看试验结果
        private bool ConfigTestVisitable(Node node)
        {
            // Admins can view every row; for other users the walk up the parents stops at the
            // first ancestor whose AccessableUserIDs holds neither User.AllUserID nor the current
            // user's ID, and the row is then not viewable.
            bool visitable = true;
            TestSetting testSetting = null;
            TestDirectory dir = null;

            // 如果是管理员登录，可以查看所有条目
            if (dataModel.ServerDataModel.CurrentUser.IsAdmin != true)
            {
                // A node's type can't equal both folder types at once, so this loop ends only
                // through one of its breaks; each pass makes one server call.
                while (node.Type != (long)NodeType.ProjectFolder || node.Type != (long)NodeType.ProjectSubFolder)
                {
                    TestServiceExecutor.Execute((client) =>
                    {
                        client.GetItemByRefID(node.ParentID, out testSetting);
                    });
                    // Stops when no parent test setting comes back or the parent's type doesn't
                    // match the node's ParentType.
                    if (testSetting == null || node.ParentType != testSetting.Type)
                    {
                        break;
                    }
                    node = testSetting;
                    if (testSetting.AccessableUserIDs.Contains(User.AllUserID) == false
                        && testSetting.AccessableUserIDs.Contains(dataModel.ServerDataModel.CurrentUser.ID) == false)
                    {
                        visitable = false;
                        break;
                    }
                }

                // Then climbs through directories until it reaches a ProjectFolder, finds no
                // parent directory, or finds an ancestor the user may not access.
                while (node.Type != (long)NodeType.ProjectFolder)
                {
                    // Reset on each pass, so a failed lookup reads as no parent instead of reusing
                    // the previous directory.
                    dir = null;
                    TestServiceExecutor.Execute((client) =>
                    {
                        client.GetDirectoryByNodeID(node.ParentID, ref dir);
                    });
                    if (dir == null)
                    {
                        break;
                    }
                    node = dir;
                    if (dir.AccessableUserIDs.Contains(User.AllUserID) == false
                        && dir.AccessableUserIDs.Contains(dataModel.ServerDataModel.CurrentUser.ID) == false)
                    {
                        visitable = false;
                        break;
                    }
                }
            }
            return visitable;
        }
    }
}
