using MelviRix.LibMailSender;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.TestServer
{
    public partial class TestServiceClient
    {
        public ErrorCode GetEmailAlertConfig(out EmailServer server, out string sendTo, out MailAlertSetting setting)
        {
            // The three outs have the same types that SaveEmailAlertConfig takes in.
            return Done(Channel.GetEmailAlertConfig(SessionID, out server, out sendTo, out setting));
        }

        public ErrorCode SaveEmailAlertConfig(EmailServer server, string sendTo, MailAlertSetting setting)
        {
            return Done(Channel.SaveEmailAlertConfig(SessionID, server, sendTo, setting));
        }

        public ErrorCode SendTestMailMsg(string address, EmailServer server, out EmailCode code)
        {
            // code carries the mail outcome apart from the returned ErrorCode.
            return Done(Channel.SendTestMailMsg(SessionID, address, server, out code));
        }
    }
}
