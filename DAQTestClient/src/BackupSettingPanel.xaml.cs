using System.Windows.Controls;
using MelviRix.Test.Base;

namespace IxvoTro
{
    /// <summary>
    /// Edits the backup setting it is given (the server's backup folder, automatic backup, its
    /// start time and interval in days).
    /// </summary>
    public partial class BackupSettingPanel : UserControl
    {
        public BackupSettingPanel(BackupSetting setting)
        {
            InitializeComponent();
            this.DataContext = setting;
        }
    }
}
