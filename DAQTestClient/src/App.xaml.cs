/*
 * Sets up the WPF client process. The constructor picks a splash image from the system language,
 * the OEM name and the skin style, shows it, and hooks two unhandled-exception handlers that write
 * to LogWriter and then show an error dialog. On startup it registers a DataGrid mouse handler for
 * the whole application, points the native DLL search path at an x64 or x86 folder beside the
 * entry assembly, and then passes the command-line arguments to AppCmdLine. A helper can launch
 * the two server executables from the client's own folder, starting each one only if no process of
 * that name is already running.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Navigation;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

using IxvoTro.Properties;


namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// P/Invoke to the Windows SetDllDirectory, which returns false on failure; SetLastError
        /// lets Win32Exception pick up the error code afterwards.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool SetDllDirectory(string path);

        public App()
        {
            SplashScreen splashScreen = null;
            int skinStyle = 0;

            // The Korean images are the default; the language check and then the OEM check may
            // replace them.
            string splashScreenDark = "Images\\Dark\\splash_screen.png";
            string splashScreenLight = "Images\\Light\\splash_screen.png";

            // 언어에 따른 스플래시 이미지 변경
            if (SystemSetting.Setting.GetSystemLanguage() != SystemLanguage.Korean)
            {
                splashScreenDark = "Images\\Dark\\splash_screen_eng.png";
                splashScreenLight = "Images\\Light\\splash_screen_eng.png";
            }

            // OEM 시스템인 경우에는 스플래시 이미지를 따로 설정하기
            if (ConfigurationManager.AppSettings["OEMName"].Length > 0)
            {
                // This runs after the language check, so whenever OEMName is non-empty the OEM
                // images replace the English ones too.
                splashScreenDark = "Images\\Dark\\splash_screen_oem.png";
                splashScreenLight = "Images\\Light\\splash_screen_oem.png";
            }

            // SkinStyle 1 gives Light; 0, any other number, or a value that does not parse (such
            // as "abc") all fall back to Dark.
            if (Int32.TryParse(ConfigurationManager.AppSettings["SkinStyle"], out skinStyle) == true)
            {
                switch (skinStyle)
                {
                    case 0: // Dark
                        splashScreen = new SplashScreen(splashScreenDark);
                        break;
                    case 1: // Light
                        splashScreen = new SplashScreen(splashScreenLight);
                        break;
                    default:
                        splashScreen = new SplashScreen(splashScreenDark);
                        break;
                }
            }
            else
            {
                splashScreen = new SplashScreen(splashScreenDark);
            }

            // With autoClose set to true, WPF closes the splash screen by itself once the
            // application has finished loading.
            splashScreen.Show(true);
            
            // The dispatcher event covers exceptions on the UI thread, and the AppDomain event
            // covers those from other threads.
            DispatcherUnhandledException += Application_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Only one level of InnerException is added to the text. The exception object is also
        /// logged on its own, and logging is finished before the dialog, because the runtime
        /// normally ends the process after this event.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            string msg = "非WPF窗体线程异常: " + ex.Message + Environment.NewLine + ex.StackTrace;

            if (ex.InnerException != null)
            {
                msg += "InnerException: " + ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, msg);
            LogWriter.Instance.WriteToLog(ex);
            LogWriter.Instance.FinalizeLog();

            MessageDialog.ShowError(Current.MainWindow, ErrorCode.CLIENT_UNHANDLED_ERROR, ex.Message);
        }

        /// <summary>
        /// Exceptions whose Source is exactly "PresentationFramework" are only logged and marked
        /// handled, so the application keeps running. Any other exception shows the dialog and
        /// stays unhandled, which lets WPF's default shutdown go ahead.
        /// </summary>
        void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Exception ex = e.Exception;

            string msg = "WPF窗体线程异常: " + ex.Message + Environment.NewLine + e.Exception.Source?.ToString() + Environment.NewLine + ex.StackTrace;

            if (ex.InnerException != null)
            {
                msg += "InnerException: " + ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, msg);
            LogWriter.Instance.FinalizeLog();

            if (e.Exception.Source?.ToString() == "PresentationFramework")
            {
                e.Handled = true;
            }
            else
            {
                MessageDialog.ShowError(Current.MainWindow, ErrorCode.CLIENT_UNHANDLED_ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Both executables are looked up in the client's own folder; the test server is started
        /// before the file server.
        /// </summary>
        private void StartDAQTestServerProcess()
        {
            string currentProcessPath = GetMainProcessPath();

            StartProcess(Path.Combine(currentProcessPath, "DAQTestServer.exe"), "DAQTestServer");
            StartProcess(Path.Combine(currentProcessPath, "DAQTestFileServer.exe"), "DAQTestFileServer");
        }

        private static string GetMainProcessPath()
        {
            // MainModule.FileName is the full path of this process's executable, so the result
            // does not depend on the current directory.
            string processPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            string currentProcessPath = Path.GetDirectoryName(processPath);

            return currentProcessPath;
        }

        /// <summary>
        /// processName must be given without ".exe", as GetProcessesByName expects (for example
        /// "DAQTestServer"). A missing file only logs an error, and a process that is already
        /// running only logs a note, so at most one copy is started.
        /// </summary>
        private static void StartProcess(string processFullPath, string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);

            if (File.Exists(processFullPath))
            {
                if (processes.Length < 1)
                {
                    // The working directory is the executable's own folder, so relative paths in
                    // the server resolve there.
                    Process process1 = Process.Start(new ProcessStartInfo(processFullPath, "")
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(processFullPath)
                    });

                    // Waits up to 10000 ms for the new process to become idle; the result is
                    // ignored, so startup goes on after a timeout.
                    process1.WaitForInputIdle(10000);

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Start {0}", processName));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("{0} is already running.", processName));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("{0} file is not exist.", processFullPath));
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // A class handler fires for every DataGrid in the application, before any handler on
            // an individual grid.
            EventManager.RegisterClassHandler(typeof(DataGrid), UIElement.PreviewMouseLeftButtonDownEvent, new RoutedEventHandler(EventHelper.DataGridPreviewMouseLeftButtonDownEvent));

            // The DLL directory is set before the command line is handled, so later native loads
            // search the architecture folder.
            SetCallDllDirectory();

            AppCmdLine.ParseCommandLine(e.Args);
        }

        public static void SetCallDllDirectory()
        {
            // IntPtr.Size is 8 in a 64-bit process, which selects "x64"; otherwise "x86". A failed
            // call throws with the last Win32 error.
            if (!SetDllDirectory(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), IntPtr.Size == 8 ? "x64" : "x86")))
            {
                throw new Win32Exception();
            }
        }
    }
}
