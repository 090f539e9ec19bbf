/*
 * Windows form that configures LogWriter the same way FileService does and logs a start message
 * when it is constructed. On closing, it logs a close message and then finalizes the log, so
 * nothing should be logged after FormClosing.
 */
using MelviRix.Log;
using System.Windows.Forms;
using System.IO;

namespace MelviRix.ZentaNex
{
    public partial class MainWnd : Form
    {
        public MainWnd()
        {
            InitializeComponent();

            InitializeLogSystem();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "DAQTestFileServer start successfully.");
        }

        private void MainWnd_FormClosing(object sender, FormClosingEventArgs e)
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "DAQTestFileServer is closed.");

            FinalizeLogSystem();
        }

        private void InitializeLogSystem()
        {
            LogWriter.SetSoftwareName("DAQTestFileServer");
            // The log file is Log.txt in a log subfolder beside the executable.
            LogWriter.SetPath(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\log\\", "Log.txt");
            LogWriter.LogAppendedEvent += new LogAppendedHandler((log) => { 
            });
        }

        private void FinalizeLogSystem()
        {
            LogWriter.Instance.FinalizeLog();
        }
    }
}
