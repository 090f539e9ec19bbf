/*
 * A panel that shows a test item name and description and binds to its own properties. Only
 * TestDescription raises PropertyChanged, so the view follows later changes to the description. A
 * TestItemName change after binding does not reach the view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WMessagePanel.xaml 的交互逻辑
    /// </summary>
    public partial class WMessagePanel : UserControl, INotifyPropertyChanged
    {
        private string testDescription;       // 试验说明

        public string TestItemName { get; set; }   // 试验项目名称

        public string TestDescription
        {
            get
            {
                return this.testDescription;
            }
            set
            {
                this.testDescription = value;
                this.OnPropertyChanged("TestDescription");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public WMessagePanel()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Set on Loaded rather than in the constructor, so bindings have no source until the
            // control is loaded.
            this.DataContext = this;
        }
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
