/*
 * A project picker that lists every configured project but shows only those the given licence data
 * allows. The constructor fills the combo first, then FilterTestItem hides the entries that are
 * not allowed, counts the visible ones and selects the first visible one. GetSelectedProjectInfo
 * returns the selected name and its JSON, and leaves category and rule empty.
 */
using System.Windows;
using System.Windows.Controls;

using MelviRix.Test.Panel;
using MelviRix.Test.Logic;

namespace IxvoTro
{
    /// <summary>
    /// CreateTempUpProjectPanel.xaml 的交互逻辑
    /// </summary>
    public partial class CreateTempUpProjectPanel : UserControl, ICreateProjectPanel
    {
        /// <summary>
        /// Set to the first visible project's index, or -1 when none is visible.
        /// </summary>
        public int SelectedProjectIndex { get; set; }

        public int ProjectTypeNum { get; private set; }

        /// <summary>
        /// Returns the selected item's Content, or an empty string when nothing is selected.
        /// </summary>
        public string SelectedProjectName
        {
            get
            {
                if (cbProjectType.SelectedItem is ComboBoxItem comboBoxItem)
                    return comboBoxItem.Content.ToString();

                return string.Empty;
            }
        }

        public CreateTempUpProjectPanel(bool trialVersion, byte[] productInfo, bool debugMode)
        {
            InitializeComponent();
            LoadProjectList();
            FilterTestItem(trialVersion, productInfo, debugMode);
            this.DataContext = this;
        }

        public bool GetSelectedProjectInfo(out string name, out string testCategory, out string testRule, out Newtonsoft.Json.Linq.JToken testJObject)
        {
            name = SelectedProjectName;
            testCategory = string.Empty;
            testRule = string.Empty;
            // The lookup is by name, so a name with no matching project makes the method return
            // false.
            testJObject = TestConfigFile.GetProject(name);
            return testJObject != null;
        }

        void LoadProjectList()
        {          
            int num = TestConfigFile.GetProjectNum();

            for (int i = 0; i < num; i++)
            {
                ComboBoxItem comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = TestConfigFile.GetProjectName(i);
                cbProjectType.Items.Add(comboBoxItem);
            }
        }

        void FilterTestItem(bool trialVersion, byte[] productInfo, bool debugMode)
        {
            int visibleNum = 0;
            int selectIndex = -1;

            for (int i = 0; i < cbProjectType.Items.Count; i++)
            {
                // Debug mode shows every project. A trial shows project 0. Otherwise project i
                // needs a positive byte at productInfo[4 + i]; with 6 bytes only projects 0 and 1
                // can qualify.
                if (debugMode || (
                    (trialVersion && i == 0) ||
                    (productInfo != null && 4 + i < productInfo.Length && productInfo[4 + i] > 0)))
                {
                    ((ComboBoxItem)cbProjectType.Items[i]).Visibility = Visibility.Visible;
                    visibleNum++;

                    // The first visible project becomes the selection. It stays -1 when none is
                    // visible, which leaves the combo empty.
                    if (selectIndex == -1)
                        selectIndex = i;
                }
                else
                {
                    ((ComboBoxItem)cbProjectType.Items[i]).Visibility = Visibility.Collapsed;
                    continue;
                }
            }

            // ProjectTypeNum counts only the visible projects.
            ProjectTypeNum = visibleNum;
            this.SelectedProjectIndex = selectIndex;
            cbProjectType.SelectedIndex = selectIndex;
        }
    }
}
