using System;
using System.ServiceModel;
using MelviRix.LibMailSender;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.TestServer
{
    /// <summary>The mail server and alert setting (036 WorkPanelMailServerConfig) and its test mail.</summary>
    public partial interface ITestService
    {
        [OperationContract]
        ErrorCode GetEmailAlertConfig(Guid sessionID, out EmailServer server, out string sendTo, out MailAlertSetting setting);

        [OperationContract]
        ErrorCode SaveEmailAlertConfig(Guid sessionID, EmailServer server, string sendTo, MailAlertSetting setting);

        /// <summary>Sends a test mail to address through server; code tells how it went.</summary>
        [OperationContract]
        ErrorCode SendTestMailMsg(Guid sessionID, string address, EmailServer server, out EmailCode code);
    }
}
