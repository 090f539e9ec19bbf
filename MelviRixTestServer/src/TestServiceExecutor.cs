using System;
using System.ServiceModel;
using MelviRix.Log;
using MelviRix.Message;

namespace MelviRix.TestServer
{
    /// <summary>
    /// The client program's one connection to the test server (008, 035, 036 and the panel
    /// plug-ins), shared through static state like FileServiceExecutor; 017 keeps one
    /// DAQTestServiceExecutor per connection instead. A lost connection is dropped and reopened on
    /// the next call with the same session, so a server that is still running keeps the login.
    /// </summary>
    public partial class TestServiceExecutor
    {
        static TestServiceClient client = null;
        static string serverUri = "";
        static Guid lastSessionID = Guid.Empty;

        static int retryNum = 0;
        const int maxRetryNum = 3;

        /// <summary>
        /// Raised with null sender and args when a call fails on the connection: at once, or for
        /// the calls that the client repeats on a timer, on the third failure in a row.
        /// </summary>
        public static EventHandler FatalErrorEvent = null;

        /// <summary>
        /// The methods whose actions run on timers, matched in the name of the action's method
        /// (a lambda in UpdateServerStatus is named "&lt;UpdateServerStatus&gt;b__0"), as in 017's
        /// DAQTestServiceExecutor.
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

        /// <summary>
        /// Connects to the server at uri ("net.tcp://host:6000"); false when it cannot be reached.
        /// An open connection to the same uri is kept.
        /// </summary>
        public static bool Open(string uri)
        {
            if (client == null || uri != serverUri)
            {
                Drop();
                lastSessionID = Guid.Empty;
                serverUri = uri;
                client = Connect(uri, Guid.Empty);
            }
            return client != null;
        }

        /// <summary>
        /// Runs act on the shared client and returns the server's answer to the last call in it.
        /// With no connection it reconnects to the last uri (NotConnected when Open never ran);
        /// an exception gives LostConnection and drops the connection.
        /// </summary>
        public static ErrorCode Execute(Action<TestServiceClient> act)
        {
            ErrorCode retval = ErrorCode.Success;
            TestServiceClient current = client;
            try
            {
                if (current == null)
                {
                    if (serverUri.Length > 0)
                    {
                        current = client = Connect(serverUri, lastSessionID);
                    }
                    if (current == null)
                    {
                        retval = serverUri.Length > 0 ? ErrorCode.LostConnection : ErrorCode.NotConnected;
                    }
                }

                if (current != null)
                {
                    act(current);
                    retval = current.LastErrorCode;
                    if (retval == ErrorCode.Success)
                    {
                        retryNum = 0;
                    }
                }
            }
            catch (CommunicationException cex)
            {
                Lose(current, true);
                retval = ErrorCode.LostConnection;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("WCF communication error happened. Retry num is {0}, ex:{1}", retryNum, cex.Message));
                OnFatalError(act.Method.Name);
            }
            catch (TimeoutException tex)
            {
                Lose(current, true);
                retval = ErrorCode.LostConnection;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("WCF timeout happened. Retry num is {0}, ex:{1}", retryNum, tex.Message));
                OnFatalError(act.Method.Name);
            }
            catch (Exception ex)
            {
                // Also what act itself throws; the connection is dropped all the same.
                Lose(current, false);
                retval = ErrorCode.LostConnection;
                LogWriter.Instance.WriteToLog(ex);
                OnFatalError(act.Method.Name);
            }
            return retval;
        }

        /// <summary>Closes the connection; the next Execute gives NotConnected until Open.</summary>
        public static void Close()
        {
            Drop();
            serverUri = "";
            lastSessionID = Guid.Empty;
        }

        private static TestServiceClient Connect(string uri, Guid sessionID)
        {
            TestServiceClient newClient = null;
            try
            {
                newClient = new TestServiceClient(uri, sessionID);
                newClient.Open();
            }
            catch (Exception ex)
            {
                Abort(newClient);
                newClient = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("TestServiceExecutor.Open failed. Message:{0}", ex.Message));
            }
            return newClient;
        }

        /// <summary>Keeps the session of a failed connection for the reconnect.</summary>
        private static void Lose(TestServiceClient failed, bool abort)
        {
            if (failed != null)
            {
                lastSessionID = failed.SessionID;
                if (abort)
                {
                    Abort(failed);
                }
            }
            if (client == failed)
            {
                client = null;
            }
        }

        private static void Drop()
        {
            TestServiceClient old = client;
            client = null;
            if (old == null)
            {
                return;
            }
            try
            {
                old.Close();
            }
            catch (CommunicationException)
            {
                Abort(old);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF communication error happened.");
            }
            catch (TimeoutException)
            {
                Abort(old);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF timeout happened.");
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }
        }

        /// <summary>
        /// Under Mono, aborting a client whose channel never opened makes the channel first, which
        /// connects again and throws when the server is still out of reach.
        /// </summary>
        private static void Abort(TestServiceClient failed)
        {
            if (failed == null)
            {
                return;
            }
            try
            {
                failed.Abort();
            }
            catch (Exception)
            {
            }
        }

        private static void OnFatalError(string actionName)
        {
            bool arrived = true;
            if (IsPeriodicAction(actionName))
            {
                retryNum++;
                arrived = retryNum >= maxRetryNum;
                if (arrived)
                {
                    retryNum = 0;
                }
            }
            EventHandler handler = FatalErrorEvent;
            if (arrived && handler != null)
            {
                handler(null, null);
            }
        }

        private static bool IsPeriodicAction(string actionName)
        {
            foreach (string it in periodicActions)
            {
                if (actionName.Contains(it))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
