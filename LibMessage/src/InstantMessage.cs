using System;
using System.Runtime.Serialization;

namespace MelviRix.Message
{
    public enum InstantMessageType
    {
        System,
    }

    /// <summary>
    /// The order counts: the client hides every System message from SysTestStart on that belongs
    /// to a test other than the active one, so system errors stay before SysTestStart. The client
    /// logs the value as three digits.
    /// </summary>
    public enum InstantMessageCode
    {
        SYST_ERR_E_NODE_FAIL,
        SYST_ERR_E_NO_DEVICE,
        SYST_ERR_3_LICENSE_INVALID,
        SysTestStart,
        SysTestPause,
        SysTestCalcPause,
        SysTestResume,
        SysTestCalcResume,
        SysTestEnd,
        SysTestCalcEnd,
        SYST_INFO_2_TEST_FINISH = SysTestEnd,
    }

    /// <summary>
    /// A message the test server keeps for its clients; they fetch it over WCF by number
    /// (GetInstantMessage) or time (GetInstantMessageByTime). MessageNo ascends; ObjectID is the
    /// test a test message is about.
    /// </summary>
    [DataContract]
    public class InstantMessage
    {
        [DataMember]
        public long MessageNo { get; set; }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public InstantMessageType Type { get; set; }

        [DataMember]
        public InstantMessageCode Code { get; set; }

        [DataMember]
        public long ObjectID { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// The text to show for the message (the web server stores it as an alarm's text).
        /// </summary>
        public string GetDisplayMessage()
        {
            return Message ?? string.Empty;
        }
    }
}
