/*
 * Runs as a Windows service that hosts FileServiceImpl through WCF. The constructor sets up
 * logging, OnStart opens a ServiceHost whose endpoints come from configuration, and OnStop closes
 * the host and then finalizes the log. The host field is the only state shared between start and
 * stop.
 */
using System;
using System.ServiceProcess;
using System.IO;
using MelviRix.Log;
using System.ServiceModel;
using MelviRix.Data.Core;
using MelviRix.FileService;

namespace MelviRix.ZentaNex
{
    public partial class FileService : ServiceBase
    {
        ServiceHost host;

        public FileService()
        {
            InitializeComponent();

            InitializeLogSystem();
        }

        protected override void OnStart(string[] args)
        {
            // Start failures are logged and swallowed, so the service still reports itself as
            // started even though no host is listening.
            try
            {
                // A host left over from an earlier start is closed before a new one replaces it.
                if (host != null)
                {
                    host.Close();
                }

                host = new ServiceHost(typeof(FileServiceImpl));
                host.Open();

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "DAQTestFileServer start successfully.");
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "DAQTestFileServer failed to start!");
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        protected override void OnStop()
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "DAQTestFileServer is closed.");

            if (host != null)
            {
                host.Close();
            }

            FinalizeLogSystem();
        }

        private void InitializeLogSystem()
        {
            LogWriter.SetSoftwareName("DAQTestFileServer");
            // The log is written to Log.txt in a log subfolder next to the running executable.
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
