/*
 * A WPF panel for choosing a project type and a test category, then ticking which of that
 * project's tests to include. The data model fills the project list from TestConfigFile when it is
 * built, and rebuilds TestList whenever the project or the auxiliary-test box changes. Because
 * LoadTestList replaces the collection rather than clearing it, the grid is rebound after every
 * reload. The "check all" box and the row boxes update each other, but only when the changed box
 * has keyboard focus, so changes made in code do not cascade back. GetSelectedProjectInfo reads
 * the final choice and looks up the project's JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using MelviRix.Message;
using MelviRix.Test.Panel;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using MelviRix.Test.Navigation;
using MelviRix.Test.Base;
using MelviRix.Test.Editor;

using Newtonsoft.Json.Linq;

namespace IxvoTro
{
    /// <summary>
    /// CreateProjectPanel.xaml 的交互逻辑
    /// </summary>
    public partial class CreateProjectPanel : UserControl, ICreateProjectPanel
    {
        /// <summary>
        /// Public so callers can reach the test list; it is also the control's DataContext.
        /// </summary>
        public CreateProjectPanelDataModel dataModel;

        public CreateProjectPanel()
        {
            InitializeComponent();
            dataModel = new CreateProjectPanelDataModel();
            this.DataContext = dataModel;
            // The category combo lists every TestCategory value; its display text is read back in
            // GetSelectedProjectInfo.
            cbTestCategory.ItemsSource = Enum.GetValues(typeof(TestCategory));
            cbTestCategory.DataContext = dataModel;
        }

        public string SelectedProjectName
        {
            get
            {
                // Returns the selected item's Content, or an empty string when nothing is
                // selected.
                if(cbProjectType.SelectedItem is ComboBoxItem comboBoxItem)
                    return comboBoxItem.Content.ToString();

                return string.Empty;
            }
        }

        public List<TestItem> SelectedTests
        {
            get
            {
                // Builds a new list on each read, so the count reflects the current check states.
                return dataModel.TestList.Where(p => p.IsChecked == true).ToList();
            }
        }

        /// <summary>
        /// Returns false when no project matches the selected name; the out values are set in every
        /// case.
        /// </summary>
        public bool GetSelectedProjectInfo(out string name, out string testCategory, out string testRule, out JToken testJObject)
        {
            name = SelectedProjectName;
            testCategory = cbTestCategory.Text;
            testRule = cbProjectType.Text;
            testJObject = TestConfigFile.GetProject(name);
            return testJObject != null;
        }

        /// <summary>
        /// Finds the row's "cbCheck" box inside the first column's cell template; returns null when
        /// that row's cell content has not been generated.
        /// </summary>
        CheckBox GetEffectiveCheckBox(object cellContent)
        {
            var column = dataGrid.Columns[0] as DataGridTemplateColumn;
            FrameworkElement checkboxTemplateParent = (FrameworkElement)dataGrid.Columns[0].GetCellContent(cellContent);
            if (checkboxTemplateParent == null)
                return null;
            return column.CellTemplate.FindName("cbCheck", checkboxTemplateParent) as CheckBox;
        }

        private void cbProjectType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbProjectType.SelectedValue == null)
                return;

            string typeName = cbProjectType.SelectedValue.ToString();

            // Only project types whose name contains this text offer the auxiliary-test option.
            // Every other type always loads all of its tests, auxiliary ones included.
            if (typeName.Contains("机车车辆用电力变流器"))
            {
                dataModel.LoadTestList(cbHelpTest.IsChecked == true);
                cbHelpTest.Visibility = Visibility.Visible;
            }
            else
            {
                dataModel.LoadTestList(true);
                cbHelpTest.Visibility = Visibility.Collapsed;
            }

            dataGrid.ItemsSource = dataModel.TestList;
            // Focus must come first: cbCheckAll_Checked ignores the change unless the box is
            // focused, and here it should tick every row.
            cbCheckAll.Focus();
            cbCheckAll.IsChecked = true;
        }

        private void cbCheckAll_Checked(object sender, RoutedEventArgs e)
        {
            // Skips changes made in code, such as cbCheck_Checked clearing or setting this box.
            if (!cbCheckAll.IsFocused)
                return;

            foreach (TestItem item in dataGrid.Items)
                item.IsChecked = cbCheckAll.IsChecked.Value;
        }

        private void cbCheck_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == null || !(sender as CheckBox).IsFocused)
                return;

            bool? isChecked = (sender as CheckBox).IsChecked;

            if (isChecked == false)
            {
                cbCheckAll.IsChecked = false;
            }
            else if (isChecked == true)
            {
                // "Check all" turns on only when every row is ticked: with 5 rows and 4 ticked it
                // stays off.
                cbCheckAll.IsChecked = SelectedTests.Count < dataModel.TestList.Count ? false : true;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting the first project raises SelectionChanged, which loads that project's
            // tests.
            if (cbProjectType.Items.Count > 0)
                cbProjectType.SelectedIndex = 0;
        }

        private void cbHelpTest_Checked(object sender, RoutedEventArgs e)
        {
            // Snapshots the old items before LoadTestList swaps in a new collection.
            TestItem[] oldTestList = new TestItem[dataModel.TestList.Count];
            dataModel.TestList.CopyTo(oldTestList, 0);

            dataModel.LoadTestList(cbHelpTest.IsChecked == true);

            //保持测试选择旧状态
            foreach (TestItem oldTestItem in oldTestList)
            {
               // Items are matched by name, first match first. Tests that were not shown before
               // keep the default ticked state.
               TestItem testItem = dataModel.TestList.Where(p => p.TestName == oldTestItem.TestName).FirstOrDefault();
                if (testItem != null) 
                    testItem.IsChecked = oldTestItem.IsChecked;
            }

            dataGrid.ItemsSource = dataModel.TestList;
        }
    }

    public class CreateProjectPanelDataModel
    {
        /// <summary>
        /// LoadTestList uses this as the project's index in the config; a negative value gives an
        /// empty list.
        /// </summary>
        public int SelectedProjectIndex { get; set; }

        public int ProjectTypeNum { get; private set; }

        public System.Collections.ObjectModel.ObservableCollection<TestItem> TestList { get; set; }

        public List<ComboBoxItem> ProjectList { get; set; }

        public TestCategory SelectTestCategory { get; set; }

        public CreateProjectPanelDataModel()
        {
            LoadProjectList();
        }

        void LoadProjectList()
        {
            ProjectList = new List<ComboBoxItem>();
            int num = TestConfigFile.GetProjectNum();

            for (int i = 0; i < num; i++)
            {
                ComboBoxItem comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = TestConfigFile.GetProjectName(i);
                ProjectList.Add(comboBoxItem);
            }
        }

        public void LoadTestList(bool isHaveHelpTest)
        {
            // The collection is replaced, not cleared, so anything bound to the old one must be
            // rebound.
            TestList = new System.Collections.ObjectModel.ObservableCollection<TestItem>();

            if (SelectedProjectIndex < 0)
                return;

            JToken testProject = TestConfigFile.GetProject(SelectedProjectIndex);
            if (testProject == null)
                return;

            int testNum = TestConfigFile.GetTestNum(testProject);
            for (int i = 0; i < testNum; i++)
            {
                TestItem testItem = new TestItem();
                JToken testObj = TestConfigFile.GetTest(testProject, i);

                // A test is listed only if its JSON holds a true flag under a key named after the
                // chosen category.
                if (testObj.Value<bool>(SelectTestCategory.ToString()))
                {
                    // Auxiliary tests are recognised by the marker in their name and are dropped
                    // unless isHaveHelpTest is set.
                    if (isHaveHelpTest ||
                         !testObj["名称"].ToString().Contains("（辅助）"))
                    {
                        testItem.TestName = testObj["名称"].ToString();
                        // Every loaded test starts ticked.
                        testItem.IsChecked = true;
                        TestList.Add(testItem);
                    }
                }
            }
        }

        public void SetProjectTypeNum(int visibleNum)
        {
            ProjectTypeNum = visibleNum;
        }
    }
}
