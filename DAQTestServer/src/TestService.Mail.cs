using System;
using MelviRix.LibMailSender;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.TestServer
{
    /// <summary>The mail setting, kept in the server's settings (ServerConfig), and its test mail.</summary>
    public partial class TestService
    {
        const string TestMailSubject = "DAQTestServer test mail";
        const string TestMailBody = "This test mail was sent by DAQTestServer through the SMTP server of its mail setting.";

        public ErrorCode GetEmailAlertConfig(Guid sessionID, out EmailServer server, out string sendTo, out MailAlertSetting setting)
        {
            EmailServer resultServer = null;
            string resultSendTo = null;
            MailAlertSetting resultSetting = null;
            // Out parameters cannot be set inside the lambda, so locals carry them out.
            ErrorCode code = RunSession(sessionID, session =>
            {
                config.GetMail(out resultServer, out resultSendTo, out resultSetting);
                return ErrorCode.Success;
            });
            server = resultServer;
            sendTo = resultSendTo;
            setting = resultSetting;
            return code;
        }

        public ErrorCode SaveEmailAlertConfig(Guid sessionID, EmailServer server, string sendTo, MailAlertSetting setting)
        {
            return RunSession(sessionID, session =>
            {
                config.SetMail(server, sendTo, setting);
                return ErrorCode.Success;
            });
        }

        /// <summary>
        /// The call succeeds whenever the session is open; code gives the first fault of the
        /// address and the server fields, or the result of sending.
        /// </summary>
        public ErrorCode SendTestMailMsg(Guid sessionID, string address, EmailServer server, out EmailCode code)
        {
            // Stays Success if the session check fails, so errorCode must be checked before code.
            EmailCode result = EmailCode.Success;
            ErrorCode errorCode = RunSession(sessionID, session =>
            {
                // Checks run in order (empty address, invalid address, server fields, then send),
                // and the first fault is the result.
                if (string.IsNullOrWhiteSpace(address))
                {
                    result = EmailCode.SendToEmpty;
                }
                else if (!EmailInfo.IsEmail(address, false))
                {
                    result = EmailCode.SendToInvalid;
                }
                else
                {
                    // Uses the server passed in, not the saved setting, so an unsaved setting can
                    // be tried.
                    result = server.CheckInfo();
                    if (result == EmailCode.Success)
                    {
                        result = server.Send(address, TestMailSubject, TestMailBody);
                    }
                }
                // Success even when the mail fails; the mail result is in code.
                return ErrorCode.Success;
            });
            code = result;
            return errorCode;
        }
    }
}
