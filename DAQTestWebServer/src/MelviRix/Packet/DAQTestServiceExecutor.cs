/*
 * Wraps a TestServiceClient so service calls go through Execute, which reconnects on demand and
 * turns exceptions into ErrorCode values. When a call throws, Execute saves the client's session
 * ID and drops the client, and the next Execute reopens with the stored URI and that session ID.
 * Failures reach FatalErrorEvent through OnFatalError: calls whose method names match
 * periodicActions raise it only on the third consecutive failure, and any other failed call raises
 * it at once.
 */
namespace MelviRix.Packet
{
    using System;
    using System.ServiceModel;
    using MelviRix.Log;
    using MelviRix.Message;
    using MelviRix.TestServer;

    public class DAQTestServiceExecutor
    {
        /// <summary>
        /// Empty until an Open succeeds; Execute tries to reconnect only when this is non-empty.
        /// </summary>
        private string serverUri = "";

        private TestServiceClient client;
        /// <summary>
        /// Taken from the client when a call throws, then passed to Open(uri, sessionID) on
        /// reconnect.
        /// </summary>
        private Guid lastSessionID = Guid.Empty;

        /// <summary>
        /// Consecutive failures of periodic actions; reset by a successful Execute or when it
        /// reaches maxRetryNum.
        /// </summary>
        private int retryNum;
        private int maxRetryNum = 3;

        public EventHandler FatalErrorEvent;

        /// <summary>
        /// IsPeriodicAction looks for these as substrings of the failing delegate's method name.
        /// </summary>
        static string[] periodicActions = new string[]{
        "<GetTestData>",
        "<GetTestMark>",
        "<UpdateTestStatus>",
        "<UpdateTestAlarm>",
        "<UpdateDeviceStatusList>",
            "<UpdateServerStatus>",
        "<GetInstantMessage>"
        };
        
        public bool Open(string uri)
        {
            // A new client is built only when none exists or the URI changed, so calling again
            // with the same URI keeps the current client.
            if (this.client == null || uri != this.serverUri)
            {
                try
                {
                    this.client = new TestServiceClient(uri);
                    this.serverUri = uri;
                }
                catch (Exception ex)
                {
                    this.client = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("TestServiceExecutor.Open failed. Message:{0}", ex.Message));
                }
            }

            return this.client != null;
        }

        /// <summary>
        /// Unlike the other overload, this does not catch construction errors, so they land in
        /// Execute's catch blocks and count as a lost connection.
        /// </summary>
        public void Open(string uri, Guid sessionID)
        {
            if (this.client == null)
            {
                this.client = new TestServiceClient(uri, sessionID);
                this.serverUri = uri;
            }
        }

        public ErrorCode Execute(Action<TestServiceClient> act)
        {
            ErrorCode retval = ErrorCode.Success;

            try
            {
                if (this.client == null)
                {
                    // Without a stored URI there is nothing to reconnect to, so act is not run and
                    // the result is NotConnected.
                    if (this.serverUri.Length > 0)
                    {
                        this.Open(this.serverUri, this.lastSessionID);
                    }
                    else
                    {
                        retval = ErrorCode.NotConnected;
                    }
                }

                if (retval == ErrorCode.Success)
                {
                    act(this.client);
                    // A call that returns normally can still report a non-Success code here; such
                    // codes neither reset retryNum nor raise FatalErrorEvent.
                    retval = this.client.LastErrorCode;
                }

                if (retval == ErrorCode.Success)
                {
                    this.retryNum = 0;
                }
            }
            catch (CommunicationException cex)
            {
                if (this.client != null)
                {
                    // Kept so the next Execute can pass this session ID to the new client.
                    this.lastSessionID = this.client.SessionID;
                    this.client.Abort();
                }

                this.client = null;

                retval = ErrorCode.LostConnection;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("WCF communication error happened. Retry num is {0}, ex:{1}", this.retryNum, cex.Message));

                this.OnFatalError(act.Method.Name);
            }
            catch (TimeoutException tex)
            {
                if (this.client != null)
                {
                    this.lastSessionID = this.client.SessionID;
                    this.client.Abort();
                }

                this.client = null;

                retval = ErrorCode.LostConnection;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("WCF timeout happened. Retry num is {0}, ex:{1}", this.retryNum, tex.Message));

                this.OnFatalError(act.Method.Name);
            }
            catch (Exception ex)
            {
                // General exceptions also drop the client and report LostConnection, but here the
                // client is not aborted.
                if (this.client != null)
                {
                    this.lastSessionID = this.client.SessionID;
                }

                this.client = null;

                retval = ErrorCode.LostConnection;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("{0}. Retry num is {1}", ex.Message, this.retryNum));
                
                this.OnFatalError(act.Method.Name);
            }

            return retval;
        }

        /// <summary>
        /// After Close the client is null but serverUri is kept, so a later Execute reconnects with
        /// the last URI and saved session ID.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.client != null)
                {
                    this.client.Close();
                }

                this.client = null;
            }
            catch (CommunicationException)
            {
                this.client.Abort();
                this.client = null;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF communication error happened.");
            }
            catch (TimeoutException)
            {
                this.client.Abort();
                this.client = null;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF timeout happened.");
            }
            catch (Exception ex)
            {
                this.client = null;

                LogWriter.Instance.WriteToLog(ex);
            }
        }

        /// <summary>
        /// With maxRetryNum 3, a periodic action failing three times in a row takes retryNum to 1,
        /// 2, 3; the first two return silently, the third raises the event and resets the counter
        /// to 0. A non-periodic failure raises the event without touching retryNum.
        /// </summary>
        private void OnFatalError(string actionName = "")
        {
            bool arrived = true;
            if (IsPeriodicAction(actionName))
            {
                this.retryNum++;
                arrived = this.retryNum >= this.maxRetryNum;
                if (arrived)
                {
                    this.retryNum = 0;
                }
            }
            if (arrived && this.FatalErrorEvent != null)
            {
                this.FatalErrorEvent(null, null);
            }
        }

        /// <summary>
        /// Stops at the first token found; a name matching none, including the empty default, gives
        /// false.
        /// </summary>
        static bool IsPeriodicAction(string actionName)
        {
            bool retval = false;
            foreach(var it in periodicActions)
            {
                if (actionName.Contains(it))
                {
                    retval = true;
                    break;
                }
            }
            return retval;
        }


    }
}
