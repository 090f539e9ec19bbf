using System;
using System.Globalization;
using System.Reflection;
using MelviRix.LibMailSender;
using MelviRix.Test.Base;

namespace MelviRix.TestServer
{
    /// <summary>
    /// The mail setting (036's mail server panel): the SMTP server, the address the alerts go to
    /// and the alert setting, kept in appSettings as "Mail" + the property name (MailSmtpServer,
    /// MailPort, MailEnableSsl, MailUserName, MailPassword, MailKeyCheck, ... MailTestAlertCount)
    /// and MailSendTo; read on first use.
    /// </summary>
    public partial class ServerConfig
    {
        private EmailServer mailServer;
        private string mailSendTo;
        private MailAlertSetting mailAlert;

        /// <summary>
        /// Reads the file only on the first call, under the lock, and returns the values held from
        /// then on. A SetMail with a null server makes the next call read the file again, because a
        /// null mailServer means "not read yet".
        /// </summary>
        public void GetMail(out EmailServer server, out string sendTo, out MailAlertSetting alert)
        {
            lock (sync)
            {
                if (mailServer == null)
                {
                    mailServer = ReadMail(new EmailServer());
                    mailAlert = ReadMail(new MailAlertSetting());
                    // With no file or no MailSendTo key, sendTo is "" rather than null.
                    mailSendTo = (file != null ? Read(file, "MailSendTo") : null) ?? "";
                }
                server = mailServer;
                sendTo = mailSendTo;
                alert = mailAlert;
            }
        }

        public void SetMail(EmailServer server, string sendTo, MailAlertSetting alert)
        {
            lock (sync)
            {
                mailServer = server;
                mailSendTo = sendTo ?? "";
                mailAlert = alert;
                // Every public property is written, changed or not. The file is saved once, after
                // all keys are set, and with no file nothing is written.
                WriteMail(server);
                WriteMail(alert);
                Write("MailSendTo", mailSendTo);
                Save();
            }
        }

        /// <summary>
        /// Sets each public property whose "Mail" + name key is present. A missing key keeps the
        /// new object's default, and a value that Convert.ChangeType cannot turn into the
        /// property's type throws out of GetMail.
        /// </summary>
        private T ReadMail<T>(T setting)
        {
            if (file != null)
            {
                foreach (PropertyInfo property in typeof(T).GetProperties())
                {
                    string value = Read(file, "Mail" + property.Name);
                    if (value != null)
                    {
                        property.SetValue(setting, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                    }
                }
            }
            return setting;
        }

        /// <summary>
        /// A null property is stored as "", so a string property reads back as "" and not null.
        /// </summary>
        private void WriteMail<T>(T setting)
        {
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                Write("Mail" + property.Name, Convert.ToString(property.GetValue(setting), CultureInfo.InvariantCulture));
            }
        }
    }
}
