using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelviRix.Log;
using Xunit;

namespace LibLog.Tests
{
    // LogWriter is process-wide, so every test is in this one class and they run one at a time.
    public class LogWriterTests
    {
        /// <summary>
        /// Each test writes to its own new folder, so lines from other tests never mix into the
        /// file it reads.
        /// </summary>
        static string NewLogFolder()
        {
            // A folder that does not exist yet, as next to a freshly installed exe.
            return Path.Combine(Path.GetTempPath(), "liblog-" + Guid.NewGuid().ToString("N"), "log");
        }

        [Fact]
        public void EntryLandsInFileWithTypeAndTextAndReachesHandler()
        {
            string folder = NewLogFolder();
            // The software name appears in brackets on each line.
            LogWriter.SetSoftwareName("DAQTestFileServer");
            LogWriter.SetPath(folder, "Log.txt");
            var received = new List<Log>();
            LogAppendedHandler handler = log => received.Add(log);
            LogWriter.LogAppendedEvent += handler;
            try
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start DAQTestFileServer.");
                // The second entry after FinalizeLog must still reach the file; two lines are
                // expected.
                LogWriter.Instance.FinalizeLog();
                // As in 008, where an entry may follow a FinalizeLog made by an exception handler.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Stop DAQTestFileServer.");
                LogWriter.Instance.FinalizeLog();
            }
            finally
            {
                // Removed in finally so later tests do not add to this list.
                LogWriter.LogAppendedEvent -= handler;
            }

            string[] lines = File.ReadAllLines(Path.Combine(folder, "Log.txt"));
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("[DAQTestFileServer] Information: Start DAQTestFileServer.", lines[0]);
            Assert.EndsWith("[DAQTestFileServer] Error: Stop DAQTestFileServer.", lines[1]);
            // The handler gets exactly the text written to the file.
            Assert.Equal(lines, received.Select(l => l.GetMessage()).ToArray());
        }

        [Fact]
        public void DebugLogIsSkippedWithoutDebugModeButDebugEntriesAreWritten()
        {
            // The test assembly has no DebugMode app setting.
            string folder = NewLogFolder();
            LogWriter.SetPath(folder, "Log.txt");
            LogWriter.Instance.WriteDebugLog(EventLogEntryType.Information, "DeviceTimeCalib StartAdjust");
            // Only the DebugMode setting gates WriteDebugLog; an entry of Debug type is always
            // written.
            LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, "Device[1] disconnected.");
            LogWriter.Instance.FinalizeLog();

            string[] lines = File.ReadAllLines(Path.Combine(folder, "Log.txt"));
            Assert.Single(lines);
            Assert.EndsWith("Debug: Device[1] disconnected.", lines[0]);
        }

        [Fact]
        public void EntriesFromSeveralThreadsStayWhole()
        {
            string folder = NewLogFolder();
            LogWriter.SetPath(folder, "Log.txt");
            // 400 entries written at once must give 400 whole lines, each matching the pattern
            // below.
            Parallel.For(0, 400, i => LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "entry " + i));
            LogWriter.Instance.FinalizeLog();

            string[] lines = File.ReadAllLines(Path.Combine(folder, "Log.txt"));
            Assert.Equal(400, lines.Length);
            Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[.*\] Warning: entry \d+$", l));
        }
    }
}
