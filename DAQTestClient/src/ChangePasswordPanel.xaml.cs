using System.Windows;
using System.Windows.Controls;

namespace IxvoTro
{
    /// <summary>
    /// The current password and the new one twice; the data model checks them.
    /// </summary>
    public partial class ChangePasswordPanel : UserControl
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmNewPassword { get; set; }

        public ChangePasswordPanel()
        {
            InitializeComponent();
            // Empty, not null, so a box never typed in reads as an empty password.
            OldPassword = "";
            NewPassword = "";
            ConfirmNewPassword = "";
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // All three are copied whichever box changed, so each property always matches its box.
            OldPassword = pbOldPassword.Password;
            NewPassword = pbNewPassword.Password;
            ConfirmNewPassword = pbConfirmNewPassword.Password;
        }
    }
}
