/*
 * Keeps one static FileServiceClient for the whole process and runs callers' actions against it,
 * turning every exception into CommunicationWithServerError. Open creates the client, or replaces
 * it when the address changes. Execute reopens the client if needed, runs the action and returns
 * the client's LastErrorCode. Close shuts the client down. After any failure the client is dropped
 * so that the next Execute builds a new one, and FatalErrorEvent is raised.
 */
using System;
using MelviRix.Log;
using System.ServiceModel;

namespace MelviRix.FileService
{
    public class FileServiceExecutor
    {
        static FileServiceClient client = null;
        static string serverUri = "";

        public static EventHandler FatalErrorEvent = null;

        public static void Open(string uri)
        {
            // A different uri replaces the shared client with one bound to the new address.
            if (client == null || uri != serverUri)
            {
                client = new FileServiceClient("FileService", uri);
                serverUri = uri;
            }
        }

        public static void Open()
        {
            if (client == null)
            {
                client = new FileServiceClient("FileService");
                serverUri = "";
            }
        }

        public static FileErrorCode Execute(Action<FileServiceClient> act)
        {
            FileErrorCode errorCode = FileErrorCode.None;
            try
            {
                if (client == null)
                {
                    // Reopens with the address from the last Open call, for example after an
                    // earlier failure set client to null.
                    Open(serverUri);
                }
                // Exceptions from the action's own code land in the catches below, not just
                // service errors. For example, an IOException while opening a local file is
                // reported as CommunicationWithServerError.
                act(client);
                errorCode = client.LastErrorCode;
            }
            catch (CommunicationException)
            {
                // Abort is used instead of Close because a faulted channel cannot be closed
                // cleanly. It has to run before client is set to null.
                client.Abort();
                client = null;
                errorCode = FileErrorCode.CommunicationWithServerError;
                OnFatalError();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF communication error happened.");
            }
            catch (TimeoutException)
            {
                client.Abort();
                client = null;
                errorCode = FileErrorCode.CommunicationWithServerError;
                OnFatalError();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF timeout happened.");
            }
            catch (Exception e)
            {
                // In this branch the client is dropped without calling Abort.
                client = null;
                errorCode = FileErrorCode.CommunicationWithServerError;
                OnFatalError();
                LogWriter.Instance.WriteToLog(e);
            }
            return errorCode;
        }

        public static void Close()
        {
            try
            {
                if (client != null)
                {
                    client.Close();
                }
                client = null;
            }
            catch (CommunicationException)
            {
                client.Abort();
                client = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF communication error happened.");
            }
            catch (TimeoutException)
            {
                client.Abort();
                client = null;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WCF timeout happened.");
            }
            catch (Exception e)
            {
                client = null;
                LogWriter.Instance.WriteToLog(e);
            }
        }

        private static void OnFatalError()
        {
            if (FatalErrorEvent != null)
            {
                // The event is raised with a null sender and null EventArgs, so handlers get no
                // detail about the error. The error itself is written to the log only after this
                // returns.
                FatalErrorEvent(null,null);
            }
                
            // This repeats the reset each caller does, so the next Execute opens a fresh client.
            client = null;
        }
    }
}
