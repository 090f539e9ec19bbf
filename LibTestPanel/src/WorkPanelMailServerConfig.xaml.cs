/*
 * Loads the mail alert configuration from the test service into a bound data model, lets the user
 * edit it, send a test mail and save it back. Setup must run before the other members, because it
 * creates the model that the password handler, the send button and SaveSetting all use. The model
 * gets the server, recipient and alert setting from one service call. SaveSetting validates
 * locally and returns false at the first failure, before any save call is made.
 */
using System.Windows;
using System.Windows.Controls;
using MelviRix.LibMailSender;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for WorkPanelMailServerConfig.xaml
    /// </summary>
    public partial class WorkPanelMailServerConfig : UserControl
    {
        private WorkPanelMailServerConfigDataModel dataModel;

        public WorkPanelMailServerConfig()
        {
            InitializeComponent();
        }

        public void Setup()
        {
            // A new model is built on each call and becomes the DataContext, so edits that were
            // not saved are dropped.
            this.dataModel = new WorkPanelMailServerConfigDataModel();
            this.dataModel.Setup();
            this.DataContext = this.dataModel;
            // PasswordBox.Password cannot be bound, so it is copied in here and read back in
            // OnPasswordChanged.
            this.pbPassword.Password = this.dataModel.Server.Password;
        }

        /// <summary>
        /// Setting pbPassword in Setup also raises this handler, which writes the same value back
        /// into the model.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            this.dataModel.Server.Password = this.pbPassword.Password;
        }

        private void SendTestMsg_OnClick(object sender, RoutedEventArgs e)
        {
            this.dataModel.SendTestMsg(testBox.Text);
        }

        public bool SaveSetting()
        {
            return this.dataModel.SaveSetting();
        }
    }

    public class WorkPanelMailServerConfigDataModel
    {
        public EmailServer Server { get; set; }
        public string SendTo { get; set; }
        public MailAlertSetting Setting { get; set; }

        public void Setup()
        {
            EmailServer server = null;
            string sendTo = "";
            MailAlertSetting alarmSetting = null;

            // Fallbacks below cover out values the call leaves null: server and setting become new
            // default objects, while an empty or whitespace recipient leaves SendTo unchanged,
            // which is null on a new model.
            var code = TestServiceExecutor.Execute(client => client.GetEmailAlertConfig(out server, out sendTo, out alarmSetting));
            if (server == null)
                this.Server = new EmailServer();
            else
                this.Server = server;
            if (!string.IsNullOrWhiteSpace(sendTo))
                this.SendTo = sendTo;
            if (alarmSetting == null)
                this.Setting = new MailAlertSetting();
            else
                this.Setting = alarmSetting;
        }

        public void SendTestMsg(string emailAddr)
        {
            EmailCode ret = EmailCode.Success;

            // The test mail uses the edited but unsaved Server, and goes to the given address
            // rather than SendTo.
            var code = TestServiceExecutor.Execute(client =>
            client.SendTestMailMsg(emailAddr, this.Server, out ret));

            // code reports the service call itself and ret reports the mail result, which is shown
            // only when the call succeeded.
            if (code == ErrorCode.Success)
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, EmailResource.GetString(ret));
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, code);
            }
        }

        public bool SaveSetting()
        {
            bool ret = false;
            // Checks run in order: server, empty recipient, then recipient format. For example, a
            // blank SendTo with a valid server shows SendToEmpty and never reaches the format
            // check.
            EmailCode code = Server.CheckInfo();
            if (code != EmailCode.Success)
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, EmailResource.GetString(code));
                return ret;
            }

            if (string.IsNullOrWhiteSpace(this.SendTo))
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, EmailResource.GetString(EmailCode.SendToEmpty));
                return ret;
            }

            if(! EmailInfo.IsEmail(this.SendTo, false))
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, EmailResource.GetString(EmailCode.SendToInvalid));
                return ret;
            }

            var errorCode = TestServiceExecutor.Execute(t =>
            {
                t.SaveEmailAlertConfig(this.Server, this.SendTo, this.Setting);
            });
            // True is returned only when the save call came back with Success.
            if(errorCode != ErrorCode.Success)
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, Resource.IDS_SaveFailed);
                return ret;
            }

            ret = true;
            return ret;
        }
    }
}
