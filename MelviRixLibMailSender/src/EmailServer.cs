using System;
using System.Net;
using System.Net.Mail;
using MelviRix.Log;

namespace MelviRix.LibMailSender
{
    /// <summary>
    /// The SMTP server that the test server sends its mails through, with the account that sends
    /// them: UserName is the account's mail address and the sender of every mail; an empty
    /// Password sends without logging in.
    /// </summary>
    public class EmailServer
    {
        public string SmtpServer { get; set; }
        public int Port { get; set; }
        public bool EnableSsl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public EmailServer()
        {
            SmtpServer = "";
            Port = 25;
            EnableSsl = false;
            UserName = "";
            Password = "";
        }

        /// <summary>Checks the fields in order and gives the first fault found.</summary>
        public EmailCode CheckInfo()
        {
            if (string.IsNullOrWhiteSpace(SmtpServer))
            {
                return EmailCode.ServerEmpty;
            }
            if (Port <= 0 || Port > 65535)
            {
                return EmailCode.PortInvalid;
            }
            if (!EmailInfo.IsEmail(UserName, false))
            {
                return EmailCode.UserNameInvalid;
            }
            return EmailCode.Success;
        }

        /// <summary>Sends a plain-text mail from UserName to sendTo; SendFailed when the server refuses it or cannot be reached.</summary>
        public EmailCode Send(string sendTo, string subject, string body)
        {
            try
            {
                using (MailMessage message = new MailMessage(UserName.Trim(), sendTo.Trim(), subject, body))
                using (SmtpClient client = new SmtpClient(SmtpServer.Trim(), Port))
                {
                    client.EnableSsl = EnableSsl;
                    if (!string.IsNullOrEmpty(Password))
                    {
                        client.Credentials = new NetworkCredential(UserName.Trim(), Password);
                    }
                    client.Send(message);
                }
                return EmailCode.Success;
            }
            catch (SmtpException e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Mail to {0} through {1}:{2} failed: {3}", sendTo, SmtpServer, Port, e.Message));
                return EmailCode.SendFailed;
            }
        }
    }
}
