/*
 * Entry point that hands one FileService instance to ServiceBase.Run, which blocks while the
 * service control manager drives OnStart and OnStop.
 */
using MelviRix.Log;
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace MelviRix.ZentaNex
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {

            ServiceBase.Run(new ServiceBase[]
			{
                new FileService()
            });
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            // Builds one log entry from the exception's message and stack trace.
            string info = "UnhandledException: " + ex.Message + Environment.NewLine + ex.StackTrace;

            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, info);
        }
    }
}
