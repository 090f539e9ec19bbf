/*
 * Collects a host, user name and password for login, starting with localhost, admin and an empty
 * password. CanClickOk reports whether the host and user fields are both non-empty. The title
 * labels follow the OEM name from the app config.
 */
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for LoginPanel.xaml
    /// </summary>
    public partial class LoginPanel : UserControl
    {
        public delegate void CanClickOkandler(bool canClick);
        public CanClickOkandler CanClickOk;
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public LoginPanel()
        {
            InitializeComponent();
            string oemName = System.Configuration.ConfigurationManager.AppSettings["OEMName"];
            if (oemName.Length > 0)
            {
                // Names longer than 8 characters go to the wider titleEx label and shorter ones to
                // title. A 10-character name uses titleEx. An empty name leaves both labels as
                // they are in the XAML.
                if (oemName.Length > 8)
                {
                    titleEx.Content = oemName;
                    titleEx.Visibility = Visibility.Visible;
                    title.Visibility = Visibility.Collapsed;
                }
                else
                {
                    title.Content = oemName;
                    titleEx.Visibility = Visibility.Collapsed;
                    title.Visibility = Visibility.Visible;
                }
                // The subtitle is also replaced only when an OEM name is present.
                subtitle.Content = "管理软件";
            }

            HostName = "localhost";
            UserName = "admin";
            Password = "";
            // DataContext is set when the panel loads, so the bindings show the host and user that
            // the caller sets after construction (these defaults otherwise).
            this.Loaded += delegate { this.DataContext = this; };
        }
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a bindable property, so the value is copied here on each
            // change.
            Password = tbPassword.Password;
        }
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The password is not part of this check, so an empty password still allows OK.
            if (CanClickOk != null)
                CanClickOk(tbHost.Text.Length > 0 && tbUserName.Text.Length > 0);
        }

    }
}
