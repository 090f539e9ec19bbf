using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace MelviRix.Log
{
    public delegate void LogAppendedHandler(Log log);

    /// <summary>
    /// The process-wide log: each entry is appended as one line to the file set by SetPath and
    /// passed to LogAppendedEvent.
    /// </summary>
    public class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter();
        private static string softwareName;
        private static string logFilePath;

        private readonly object sync = new object();
        private StreamWriter writer;
        // Like 028's DeviceRunner and SynchronizerBase: debug entries only when the DebugMode app
        // setting is exactly "1"; read once per process.
        private readonly bool debugMode = ConfigurationManager.AppSettings["DebugMode"] == "1";

        public static event LogAppendedHandler LogAppendedEvent;

        public static LogWriter Instance
        {
            get { return instance; }
        }

        public static void SetSoftwareName(string name)
        {
            softwareName = name;
        }

        /// <summary>The folder is created when the first entry is written.</summary>
        public static void SetPath(string folder, string fileName)
        {
            lock (instance.sync)
            {
                instance.CloseWriter();
                logFilePath = Path.Combine(folder, fileName);
            }
        }

        public void WriteToLog(EventLogEntryType type, string message)
        {
            Log log = new Log(DateTime.Now, softwareName, type, message);
            lock (sync)
            {
                if (writer == null && logFilePath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath)));
                    writer = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
                }
                if (writer != null)
                {
                    writer.WriteLine(log.GetMessage());
                }
            }
            LogAppendedHandler handler = LogAppendedEvent;
            if (handler != null)
            {
                handler(log);
            }
        }

        public void WriteToLog(LogLevel level, string message)
        {
            WriteToLog((EventLogEntryType)level, message);
        }

        public void WriteToLog(Exception ex)
        {
            WriteToLog(EventLogEntryType.Error, ex.ToString());
        }

        /// <summary>Written only when the DebugMode app setting is "1".</summary>
        public void WriteDebugLog(EventLogEntryType type, string message)
        {
            if (debugMode)
            {
                WriteToLog(type, message);
            }
        }

        public void Flush()
        {
            lock (sync)
            {
                if (writer != null)
                {
                    writer.Flush();
                }
            }
        }

        /// <summary>Flushes and closes the file; a later entry opens it again.</summary>
        public void FinalizeLog()
        {
            lock (sync)
            {
                CloseWriter();
            }
        }

        private void CloseWriter()
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
        }
    }
}
