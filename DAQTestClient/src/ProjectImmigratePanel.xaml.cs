/*
 * A panel for choosing a .ptp project file and a password for import or export. The constructor's
 * mode decides whether the overwrite checkbox shows and whether Browse opens an open or a save
 * dialog. The chosen path is stored in FilePath, which notifies the binding. DataContext is set on
 * Loaded, and the password box is then filled from Password.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for ProjectImmigratePanel.xaml
    /// </summary>
    public partial class ProjectImmigratePanel : UserControl, INotifyPropertyChanged
    {
        bool overwrite = true;
        /// <summary>
        /// Overwrite defaults to true and raises a change notification for the checkbox binding.
        /// </summary>
        public bool IsOverwrite { get { return overwrite; } set { overwrite = value; OnPropertyChanged("IsOverwrite"); } }

        private string filePath = "";
        public string FilePath { get { return filePath; } set { filePath = value; OnPropertyChanged("FilePath"); } }

        public String Password { get; set; }
        bool importMode = true;

        public ProjectImmigratePanel(bool importMode)
        {
            InitializeComponent();
            Password = "";
            if (importMode)
                cbOverWrite.Visibility = Visibility.Visible;
            else
                cbOverWrite.Visibility = System.Windows.Visibility.Hidden;
            this.importMode = importMode;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;
            // PasswordBox cannot be bound, so any Password set before loading is copied in here,
            // and OnPasswordChanged copies edits back.
            pbPassword.Password = this.Password;
        }
        private void OnBrowser(object sender, RoutedEventArgs e)
        {
            if (importMode)
            {
                System.Windows.Forms.OpenFileDialog f = new System.Windows.Forms.OpenFileDialog();
                f.Filter = "DAQTest 项目文件 (*.ptp)|*.ptp";
                var ret = f.ShowDialog();
                // Cancelling the dialog leaves FilePath unchanged.
                if (ret == System.Windows.Forms.DialogResult.OK)
                {
                    this.FilePath = f.FileName;
                }
            }
            else
            {
                System.Windows.Forms.SaveFileDialog f = new System.Windows.Forms.SaveFileDialog();
                f.Filter = "DAQTest 项目文件 (*.ptp)|*.ptp";
                var ret = f.ShowDialog();
                if (ret == System.Windows.Forms.DialogResult.OK)
                {
                    this.FilePath = f.FileName;
                }
            }


        }
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Keeps Password in step with the box, because the box is not bound.
            this.Password = pbPassword.Password;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
