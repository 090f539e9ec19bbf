/*
 * Runs a report export when the window is started for command-line reporting, writes license
 * files, and keeps a maximized window inside its monitor's work area. HandleMakeReport polls every
 * two seconds until the active panel is a test runner with a data provider. It then runs
 * MakeReport on a separate STA thread and closes the window. If no runner appears within five
 * minutes, it closes anyway. MakeReport fills a JSON tree from the test setting and the runner,
 * then runs the report maker's pre, exec and post steps in order, skipping the rest once one
 * returns an error.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using CustomWindow;

using Xceed.Wpf.Toolkit;

using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Platform;
using MelviRix.Test.Base;
using MelviRix.Test.Editor;
using MelviRix.Test.Logic;
using MelviRix.Test.Navigation;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using IxvoTro.Report;

using System.Threading;
using Newtonsoft.Json.Linq;

using Timer = System.Windows.Forms.Timer;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Linq;

using System.IO;

namespace IxvoTro
{
    public partial class MainWindow : EssentialWindow
    {
        #region  MakeReport

        private void HandleMakeReport(string reportFilePath, TestSetting testSetting)
        {
            // The tick lambda captures these flags. Ticks run on the UI thread, so the Join below
            // blocks that thread for up to 300000 ms (five minutes).
            bool exportTimeout = false;
            bool exportDone = false;
            DateTime exportStartTime = DateTime.Now;
            // This limit applies only while waiting for a runner. Once export starts, the Join
            // timeout governs instead.
            TimeSpan timeout = new TimeSpan(0, 5, 0);
            Timer timer = new Timer();
            timer.Interval = 2000;
            timer.Tick += new EventHandler((s, e) =>
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                if (runner != null && runner.GetDataProvider() != null)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("HandleMakeReport to start, file:{0}", reportFilePath));
                    // The thread uses an STA apartment, and both its cultures are taken from the
                    // caller's UI culture.
                    Thread thread = new Thread(delegate () { MakeReport(runner, reportFilePath, testSetting); });
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
                    thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                    thread.Start();
                    // Join returns false when time runs out, which sets exportTimeout. exportDone
                    // is set either way, so the window closes after a single attempt.
                    exportTimeout = thread.Join(300000) == false;
                    exportDone = true;
                }
                else
                {
                    // For example, if the runner is still missing at 5 min 2 s since the first
                    // call, this becomes true and the window closes without a report.
                    exportTimeout = DateTime.Now - exportStartTime > timeout;
                }
                if (exportTimeout || exportDone)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Debug, string.Format("HandleMakeReport to stop, finished:{0}, timeout:{1}", exportDone, exportTimeout));
                    // Logging is finalized before the timer stops and the window closes, so the
                    // stop message above is the last entry written.
                    FinalizeLogSystem();
                    timer.Stop();
                    this.Close();
                }
            });
            timer.Start();
        }

        private void MakeReport(ITestRunner runner, string reportFilePath, TestSetting testSetting)
        {
            // Element 0 and element 1 both go to GetTest. Element 1 also names the detail node
            // inside the JSON tree.
            var pureInnerName = TestSetting.SplitSettingParam(testSetting.InnerName);
            JToken test = TestConfigFile.GetTest(pureInnerName[0], pureInnerName[1]);
            ITestExtendable setting = TestSettingFactory.CreateTestSetting(testSetting);
            ReportMakerBase reportMaker = ReportMakerFactory.CreateReportMaker(test, TemplateKind.Report);
            string reportExt = Path.GetExtension(reportFilePath);

            // If either object is null, no report is made and no error is reported.
            // HandleMakeReport still closes the window.
            if (setting != null && reportMaker != null)
            {
                reportMaker.SetReportFilePath(reportFilePath);

                App.SetCallDllDirectory();
                // Paired with RTFinialize at the end of this block, which runs whatever result the
                // steps return.
                MelviRix.ReportWrapper.ReportWrapper.RTInitialize(false, false);

                // The resulting shape is root["试验"][element 1] = detail. Both the setting and the
                // runner fill detail in place.
                JObject root = new JObject();
                JObject header = new JObject();
                root["试验"] = header;
                JObject detail = new JObject();
                header[pureInnerName[1]] = detail;

                SystemData systemData = MakeSystemData(TestServerDataModel.DataModel, "");
                string dataFolder = runner.GetDataFolder();
                runner.ExportImage("");
                // If this returns false, the later steps are skipped with FailedToMakeReportData.
                // The runner's MakeReportData still runs regardless.
                var done = setting.MakeReportData(dataFolder, detail, systemData);
                runner.MakeReportData(detail, systemData);

				ErrorCode result = ErrorCode.None;
				if (done)
				{
					result = reportMaker.PreMakeReport(testSetting, root, pureInnerName[0]);
				}
				else
				{
					result = ErrorCode.FailedToMakeReportData;
				}
				if (result == ErrorCode.None)
				{
					result = reportMaker.ExecMakeReport(dataFolder);
				}
				if (result == ErrorCode.None)
				{
					// 产生文件至硬盘
					DocKind docKind = DocKind.Word;
					// The comparison ignores case, so ".pdf" selects PDF. Any other extension,
					// including none, produces Word.
					if (reportExt.ToUpper() == ".PDF")
						docKind = DocKind.PDF;
					// The final result is neither returned nor logged.
					result = reportMaker.PostMakeReport(dataFolder, docKind, false);
				}

				MelviRix.ReportWrapper.ReportWrapper.RTFinialize();
            }
        }
        #endregion

        #region SetLicense

        /// <summary>
        ///	写序列号到文件
        /// </summary>
        /// <param name="path">需要写入的文件路径</param>
        /// <param name="serialNo">需要写入的序列号</param>
        /// <param name="license">需要写入的申请码</param>
        private bool WriteLicenseFile(string path, string serialNo, string license)
        {
            // The file gets exactly two lines, serial number first and then the license. Any
            // existing file is deleted before writing.
            List<string> listLicense = new List<string>();
            listLicense.Add(serialNo);
            listLicense.Add(license);
            bool done = false;
            try
            {
                if (File.Exists(path))
                    File.Delete(path);

                File.WriteAllLines(path, listLicense);
                done = true;
            }
            catch (Exception err)
            {
                // Any exception here is logged and makes the method return false.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Failed to write license file. Path:{0}, Exception:{1}", path, err));
            }
            return done;
        }
        #endregion

        #region HandWindowPosationAndSize
        // 处理窗体大小
        private void win_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr handle = (new WindowInteropHelper(this)).Handle;
            // The hook is attached only if an HwndSource exists for the handle.
            HwndSource.FromHwnd(handle)?.AddHook(new HwndSourceHook(WindowProc));
        }

        private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Every other message is left unhandled, and the method returns zero.
                case 0x0024:/* WM_GETMINMAXINFO */
                    WmGetMinMaxInfo(hwnd, lParam);
                    handled = true;
                    break;
            }
            return (IntPtr)0;
        }

        private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {

            // The structure is copied out of lParam, edited, and written back at the end of the
            // method.
            MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

            // Adjust the maximized size and position to fit the work area of the correct monitor
            int MONITOR_DEFAULTTONEAREST = 0x00000002;
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

            if (monitor != IntPtr.Zero)
            {

                MONITORINFO monitorInfo = new MONITORINFO();
                GetMonitorInfo(monitor, monitorInfo);
                RECT rcWorkArea = monitorInfo.rcWork;
                RECT rcMonitorArea = monitorInfo.rcMonitor;
                // The position is measured from the monitor's origin. A 40-pixel left taskbar
                // gives a work-area left of 40, so x becomes 40.
                mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
                mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
                // A 1920×1040 work area gives a maximum size and maximum track size of 1920×1040.
                // Resizing can still not go below 800×600.
                mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
                mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
                mmi.ptMaxTrackSize.x = mmi.ptMaxSize.x;
                mmi.ptMaxTrackSize.y = mmi.ptMaxSize.y;
                mmi.ptMinTrackSize.x = 800;
                mmi.ptMinTrackSize.y = 600;
            }

            Marshal.StructureToPtr(mmi, lParam, true);
        }
        #endregion
    }
}
