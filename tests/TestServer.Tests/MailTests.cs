using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MelviRix.LibMailSender;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using Xunit;

namespace TestServer.Tests
{
    /// <summary>036's mail server panel: the mail setting and the test mail.</summary>
    public class MailTests : IDisposable
    {
        // Read from the file: under the test host ConfigurationManager.AppSettings loses them once
        // a database context has been made.
        private static readonly KeyValueConfigurationCollection settings = ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None).AppSettings.Settings;
        private static readonly string smtpPython = settings["SmtpPython"].Value;
        private static readonly string smtpHost = settings["SmtpHost"].Value;
        /// <summary>
        /// A missing key or a value that is not a number fails the type initialiser, and with it
        /// every test here.
        /// </summary>
        private static readonly int smtpPort = int.Parse(settings["SmtpPort"].Value);

        /// <summary>
        /// A folder of its own for each test instance (xunit makes one per test), so the stored
        /// settings and mailbox of one test never meet another's; Dispose deletes it with
        /// everything under it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TestServer-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            TestServiceExecutor.Close();
            Directory.Delete(folder, true);
        }

        private static void Ok(Action<TestServiceClient> act)
        {
            Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(act));
        }

        /// <summary>
        /// Success is only the starting value; Ok asserts the call itself worked before the out
        /// value is trusted.
        /// </summary>
        private static EmailCode SendTestMail(string address, EmailServer server)
        {
            EmailCode code = EmailCode.Success;
            Ok(client => client.SendTestMailMsg(address, server, out code));
            return code;
        }

        [Fact]
        public void SavedMailSettingIsReadBackAfterARestart()
        {
            EmailServer server = new EmailServer { SmtpServer = "smtp.example.com", Port = 587, EnableSsl = true, UserName = "daqtest@example.com", Password = "secret" };
            MailAlertSetting alert = new MailAlertSetting { DiskSpaceCheck = true, SpaceAlert = 2.5, ClientCheck = true, ClientAlertCount = 7 };
            using (new ServerHost(folder))
            {
                Ok(client => client.SaveEmailAlertConfig(server, "alerts@example.com", alert));
            }

            // A second host over the same folder, so the values come from what the first stored.
            using (new ServerHost(folder))
            {
                EmailServer readServer = null;
                string sendTo = null;
                MailAlertSetting readAlert = null;
                Ok(client => client.GetEmailAlertConfig(out readServer, out sendTo, out readAlert));
                Assert.Equal(new object[] { "smtp.example.com", 587, true, "daqtest@example.com", "secret" },
                    new object[] { readServer.SmtpServer, readServer.Port, readServer.EnableSsl, readServer.UserName, readServer.Password });
                Assert.Equal("alerts@example.com", sendTo);
                // The fields left unset in alert come back as KeyCheck false, TestCheck false and
                // TestAlertCount 5.
                Assert.Equal(new object[] { false, true, 2.5, true, 7, false, 5 },
                    new object[] { readAlert.KeyCheck, readAlert.DiskSpaceCheck, readAlert.SpaceAlert, readAlert.ClientCheck, readAlert.ClientAlertCount, readAlert.TestCheck, readAlert.TestAlertCount });
            }
        }

        [Fact]
        public void TestMailReachesTheSmtpServer()
        {
            string mailbox = Path.Combine(folder, "mailbox");
            // The usings dispose in reverse: the host ends before the SMTP server, which is
            // already accepting when the host starts.
            using (SmtpServer smtp = new SmtpServer(mailbox))
            using (new ServerHost(folder))
            {
                EmailServer server = new EmailServer { SmtpServer = smtpHost, Port = smtp.Port, UserName = "daqtest@example.com" };
                Assert.Equal(EmailCode.Success, SendTestMail("someone@example.com", server));

                // aiosmtpd's Mailbox handler writes a maildir, one file per mail under new; Single
                // fails if none or more than one arrived.
                string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(mailbox, "new")).Single());
                Assert.Contains("From: daqtest@example.com", mail);
                Assert.Contains("To: someone@example.com", mail);
                Assert.Contains("Subject: DAQTestServer test mail", mail);
            }
        }

        [Fact]
        public void EmptyOrInvalidAddressFaultyServerFieldsAndAnAbsentServerGiveTheirEmailCode()
        {
            using (new ServerHost(folder))
            {
                // Nothing listens on this free port, so only the last send reaches the connect and
                // fails.
                EmailServer server = new EmailServer { SmtpServer = smtpHost, Port = TestServerTests.FreePort(), UserName = "daqtest@example.com" };
                // An address of spaces counts as empty, not invalid.
                Assert.Equal(EmailCode.SendToEmpty, SendTestMail(" ", server));
                Assert.Equal(EmailCode.SendToInvalid, SendTestMail("someone@example", server));
                Assert.Equal(EmailCode.ServerEmpty, SendTestMail("someone@example.com", new EmailServer { UserName = "daqtest@example.com" }));
                Assert.Equal(EmailCode.PortInvalid, SendTestMail("someone@example.com", new EmailServer { SmtpServer = smtpHost, Port = 0, UserName = "daqtest@example.com" }));
                Assert.Equal(EmailCode.UserNameInvalid, SendTestMail("someone@example.com", new EmailServer { SmtpServer = smtpHost, UserName = "daqtest" }));
                // Nothing listens on the port.
                Assert.Equal(EmailCode.SendFailed, SendTestMail("someone@example.com", server));
                // SendFailed has a resource text of its own rather than its enum name.
                Assert.NotEqual("SendFailed", EmailResource.GetString(EmailCode.SendFailed));
            }
        }

        /// <summary>aiosmtpd keeping the mails it receives in the maildir mailbox.</summary>
        private class SmtpServer : IDisposable
        {
            /// <summary>
            /// A configured port above 0 is used as it stands; otherwise a free one, which another
            /// process could take before aiosmtpd binds it.
            /// </summary>
            public readonly int Port = smtpPort > 0 ? smtpPort : TestServerTests.FreePort();
            private readonly Process process;

            public SmtpServer(string mailbox)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mailbox));
                // -n keeps aiosmtpd from changing user, -l is host:port and -c the handler class,
                // given the mailbox path in quotes so a path with spaces stays one argument.
                ProcessStartInfo start = new ProcessStartInfo(smtpPython,
                    string.Format("-m aiosmtpd -n -l {0}:{1} -c aiosmtpd.handlers.Mailbox \"{2}\"", smtpHost, Port, mailbox))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                process = Process.Start(start);
                // Both streams are redirected and drained with empty handlers so aiosmtpd never
                // blocks on a full pipe; what it writes is dropped.
                process.OutputDataReceived += (sender, e) => { };
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Up to 300 connect attempts 100 ms apart, about 30 s, returning at the first that
                // succeeds; an exited process ends the wait early.
                for (int i = 0; i < 300 && !process.HasExited; i++)
                {
                    try
                    {
                        using (new TcpClient(smtpHost, Port))
                        {
                            return;
                        }
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
                // A constructor that throws never hands its object to the using, so the process is
                // killed and released here.
                Dispose();
                throw new InvalidOperationException("aiosmtpd did not start on port " + Port);
            }

            public void Dispose()
            {
                // Kill on a process that has already exited throws, so it is checked first.
                if (!process.HasExited)
                {
                    process.Kill();
                }
                // The wait lets the process end and give up its port before the next test.
                process.WaitForExit();
                process.Dispose();
            }
        }
    }
}
