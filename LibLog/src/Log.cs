using System;

namespace MelviRix.Log
{
    /// <summary>One log entry, as written to the file and passed to LogWriter.LogAppendedEvent.</summary>
    public class Log
    {
        private readonly DateTime time;
        private readonly string softwareName;
        private readonly EventLogEntryType type;
        private readonly string message;

        internal Log(DateTime time, string softwareName, EventLogEntryType type, string message)
        {
            this.time = time;
            this.softwareName = softwareName;
            this.type = type;
            this.message = message;
        }

        /// <summary>The entry as one line of the log file: time, software name, type and text.</summary>
        public string GetMessage()
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", time, softwareName, TypeName(type), message);
        }

        // INFORMATION and ERROR share their values with Information and Error, and Enum.ToString
        // does not say which name of a shared value it returns.
        private static string TypeName(EventLogEntryType type)
        {
            switch (type)
            {
                case EventLogEntryType.Information: return "Information";
                case EventLogEntryType.Error: return "Error";
                default: return type.ToString();
            }
        }
    }
}
