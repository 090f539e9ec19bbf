/*
 * Builds test and project reports by filling Newtonsoft JSON trees with test data and passing them
 * through a report maker's PreMakeReport, ExecMakeReport and PostMakeReport. Each step runs only
 * when the one before returned OK, and all of them run between ReportWrapper.RTInitialize and
 * RTFinialize. Project reports run on a background STA thread that returns its error code to the
 * UI thread through the Dispatcher, either merging per-test report handles or gathering finished
 * tests into one JSON document. The rest of the class builds the SystemData for MakeReportData,
 * handles a fatal server error, updates status labels, copies and pastes navigation nodes, and
 * manages monitor settings and folders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Management;

using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using MelviRix.TestServer;
using MelviRix.Monitor;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using MelviRix.FileService;
using MelviRix.Test.Navigation;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using MelviRix.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.ReportWrapper;
using System.Configuration;
using System.Windows.Media;

namespace IxvoTro
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : CustomWindow.EssentialWindow, IBusyIndicator
    {
        #region Report成成
        /// <summary>
        /// Makes one test's report from an ITestRunner and writes it to reportFilePath as docKind.
        /// testSetting.InnerName is split into a config group (paths[0]) and a test name
        /// (paths[1]). The test and the runner both write into rootObj["试验"][paths[1]], but only
        /// the test's own MakeReportData result decides whether PreMakeReport runs. A failed stage
        /// keeps its error code and skips the later stages. A missing test object or report maker
        /// gives TEST_REPORT_CANNOT_MAKE_REPORT.
        /// </summary>
        private MelviRix.Message.ErrorCode MakeOfflineTestReport(ITestRunner runner, TestSetting testSetting, TemplateKind tempKind, string projectName, string reportFilePath, string reportTempPath, DocKind docKind = DocKind.PDF)
        {
            ErrorCode errorCode = ErrorCode.OK;

            // Progress is reported at 10, 20, 30, 80 and 100 around the stages; when the test or
            // maker cannot be created it goes from 10 straight to the return.
            InvokeUpdateProgressBar(10, "");

            if (errorCode == ErrorCode.OK)
            {
                string[] paths = TestSetting.SplitSettingParam(testSetting.InnerName);
                JToken settingFile = TestConfigFile.GetTest(paths[0], paths[1]);
                var test = TestSettingFactory.CreateTestSetting(testSetting);
                ReportMakerBase reportMaker = Report.ReportMakerFactory.CreateReportMaker(settingFile, tempKind);

                if (test != null && reportMaker != null)
                {
                    // The temp path is optional; with null or empty the maker keeps its own.
                    if (!string.IsNullOrEmpty(reportTempPath))
                    {
                        reportMaker.SetReportTempPath(reportTempPath);
                    }
                    reportMaker.SetReportFilePath(reportFilePath);
                    // The DLL directory is set before the report engine starts. Every path from
                    // here reaches RTFinialize below, even when a stage fails.
                    App.SetCallDllDirectory();
                    ReportWrapper.RTInitialize(false, false);
                    // Shape handed to PreMakeReport: {"试验": {paths[1]: node2}}. For example, an
                    // InnerName that splits into "G" and "T" puts the data at root["试验"]["T"].
                    JObject rootObj = new JObject();
                    JObject node1 = new JObject();
                    rootObj["试验"] = node1;
                    JObject node2 = new JObject();
                    node1[paths[1]] = node2;

                    SystemData sysData = this.MakeSystemData(TestServerDataModel.DataModel, projectName);

                    // ExportImage gets an empty path before the data is gathered. The runner adds
                    // its entries to node2 after the test has, and its result is not checked.
                    var dataFolder = runner.GetDataFolder();
                    runner.ExportImage("");
                    bool isOk = test.MakeReportData(dataFolder, node2, sysData);
                    runner.MakeReportData(node2, sysData);

                    InvokeUpdateProgressBar(20, "");

                    if (isOk)
                    {
                        // PreMakeReport receives the whole root, not node2, together with the
                        // config group from paths[0].
                        errorCode = reportMaker.PreMakeReport(testSetting, rootObj, paths[0]);
                    }
                    else
                    {
                        errorCode = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                    }
                    InvokeUpdateProgressBar(30, "");

                    if (errorCode == ErrorCode.OK)
                    {
                        errorCode = reportMaker.ExecMakeReport(dataFolder);
                    }
                    InvokeUpdateProgressBar(80, "");

                    if (errorCode == ErrorCode.OK)
                    {
                        errorCode = reportMaker.PostMakeReport(dataFolder, docKind, true);
                    }
                    ReportWrapper.RTFinialize();
                    InvokeUpdateProgressBar(100, "");
                }
                else
                {
                    errorCode = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                }
            }

            return errorCode;
        }

        /// <summary>
        /// Starts the project report for the active node on a new thread, shows the busy indicator
        /// and returns at once. The app setting ProjectReportMode picks the builder. A value of 0,
        /// a missing key or a non-number (TryParse then leaves 0) uses MakeProjectReport, which
        /// merges separate per-test reports. Any other number uses MakeProjectReportAlone, which
        /// builds one JSON document.
        /// </summary>
        private void MakeProjectReportAsync(TemplateKind tempKind, string reportFilePath, DocKind docKind = DocKind.PDF)
        {
            Thread t = new Thread(new ThreadStart(delegate()
            {
                int reportMode = 0;
                int.TryParse(ConfigurationManager.AppSettings["ProjectReportMode"], out reportMode);
                MelviRix.Message.ErrorCode errorCode = ErrorCode.OK;
                if (reportMode == 0)
                {
                    errorCode = this.MakeProjectReport(tempKind, reportFilePath, docKind);
                }
                else
                {
                    errorCode = this.MakeProjectReportAlone(tempKind, reportFilePath, docKind);
                }

                // Hiding the indicator and showing the error touch WPF objects, so they are posted
                // to the UI thread; BeginInvoke lets the worker end without waiting for them.
                Dispatcher.BeginInvoke(new Action(delegate()
                {
                    this.HideProgressIndicator();
                    if (errorCode != ErrorCode.OK)
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
                    }
                }), DispatcherPriority.Background, new object[0]);
            }));
            // The worker is STA and takes the caller's UI culture for both its culture and UI
            // culture, so formatting done during the report follows the interface language.
            t.SetApartmentState(ApartmentState.STA);
            t.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            t.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            t.Start();

            (Application.Current.MainWindow as IBusyIndicator).ShowProgressIndicator(Resource.IDS_MakeReport);
        }

        /// <summary>
        /// Builds the project report from separate test reports. The project's own data goes
        /// through Pre and Exec on a project report maker. Each child in activeSubNodes then gets a
        /// report handle from MakeProjectTestReport, which is added to the maker, and
        /// PostMakeReport writes the merged file. A failed project fetch leaves sysData and
        /// dataFolder null and skips every stage, but RTInitialize and RTFinialize still run as a
        /// pair.
        /// </summary>
        private MelviRix.Message.ErrorCode MakeProjectReport(TemplateKind tempKind, string reportFilePath, DocKind docKind = DocKind.PDF)
        {
            ReportMakerBase reportMaker = null;
            TestSetting projSetting = null;
            MelviRix.Message.ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                client.GetProject(activeNode.ID, out projSetting);
            });

            MelviRix.Test.Base.SystemData sysData = error == ErrorCode.OK ? this.MakeSystemData(TestServerDataModel.DataModel, projSetting.Name) : null;
            var dataFolder = error == ErrorCode.OK ? MakeReportDataFolder(projSetting) : null;

            App.SetCallDllDirectory();
            ReportWrapper.RTInitialize(false, false);

            if (error == ErrorCode.OK)
            {
                JToken project = TestConfigFile.GetProject(projSetting.InnerName);
                var test = TestSettingFactory.CreateTestSetting(projSetting);
                reportMaker = Report.ReportMakerFactory.CreateReportMaker(project, tempKind);

                if (test != null && reportMaker != null)
                {
                    reportMaker.SetReportFilePath(reportFilePath);

                    #region Project report
                    // The project's data is a flat object with no "试验" wrapper, and it is passed
                    // with the full InnerName rather than a split part.
                    JObject node2 = new JObject();
                    if (test.MakeReportData(dataFolder, node2, sysData))
                    {
                        error = reportMaker.PreMakeReport(projSetting, node2, projSetting.InnerName);
                    }
                    else
                    {
                        error = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                    }
                    if (error == ErrorCode.OK)
                    {
                        error = reportMaker.ExecMakeReport(dataFolder);
                    }
                    #endregion
                }
                else
                {
                    error = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                }
            }

            InvokeUpdateProgressBar(10, "");

            if (error == ErrorCode.OK && reportMaker != null)
            {
                // The for statement's increment sets error back to OK, so the loop visits all
                // count children. One child's failure only leaves its report out of the merge. A
                // count of 0 skips the loop, so the progress division never sees zero.
                int count = this.activeSubNodes.Count;
                for (int i = 0; error == ErrorCode.OK && i < count; error = ErrorCode.OK, i++)
                {
                    IntPtr file;
                    error = this.MakeProjectTestReport(sysData, projSetting.InnerName, this.activeSubNodes[i].ID, tempKind, out file);

                    // The cast requires the factory to have returned a ProjectReportMaker for the
                    // project config; any other maker type throws InvalidCastException here.
                    if (error == ErrorCode.OK)
                    {
                        ((ProjectReportMaker)reportMaker).AddReportFile(file);
                    }

                    // Progress starts at 10 and adds (i + 1) * 100 / count with integer division
                    // after each child.
                    InvokeUpdateProgressBar(10 + ((i + 1) * 100) / count, "");
                }
            }

            // make project final report file
            if (error == ErrorCode.OK && reportMaker != null)
            {
                // After the loop error is OK unless a project stage failed, so Post depends only
                // on the project's own Pre and Exec results.
                error = reportMaker.PostMakeReport(dataFolder, docKind, true);
            }

            ReportWrapper.RTFinialize();

            InvokeUpdateProgressBar(100, "");
            return error;
        }

        /// <summary>
        /// Makes one child test's report as an in-memory handle instead of a file. It sets no file
        /// path, never calls PostMakeReport and relies on the caller's open RTInitialize session.
        /// reportTempFile stays IntPtr.Zero when the fetch, the test object or the maker fails.
        /// Otherwise it gets the maker's handle even if Pre or Exec failed, and the caller adds it
        /// only when error is OK.
        /// </summary>
        private MelviRix.Message.ErrorCode MakeProjectTestReport(SystemData sysData, string parentTypeName, long testID, MelviRix.Test.Panel.TemplateKind tempKind, out IntPtr reportTempFile)
        {
            reportTempFile = IntPtr.Zero;
            TestSetting testSetting = null;
            MelviRix.Message.ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                // The child's setting is fetched by ID through GetProject, the same call used for
                // the project node.
                client.GetProject(testID, out testSetting);
            });

            if (error == ErrorCode.OK)
            {
                string[] paths = MelviRix.Test.Base.TestSetting.SplitSettingParam(testSetting.InnerName);
                JToken settingFile = TestConfigFile.GetTest(paths[0], paths[1]);
                var test = TestSettingFactory.CreateTestSetting(testSetting);
                ReportMakerBase reportMaker = Report.ReportMakerFactory.CreateReportMaker(settingFile, tempKind);

                if (test != null && reportMaker != null)
                {
                    // Same {"试验": {paths[1]: data}} shape as MakeOfflineTestReport, so the maker
                    // receives a single test's layout.
                    JObject rootObj = new JObject();
                    JObject node1 = new JObject();
                    rootObj["试验"] = node1;
                    JObject node2 = new JObject();
                    node1[paths[1]] = node2;

                    // Each child gets a data folder from its own setting. sysData, with the
                    // project name as parentName, is shared by all children.
                    var dataFolder = MakeReportDataFolder(testSetting);
                    if (test.MakeReportData(dataFolder, node2, sysData))
                    {
                        error = reportMaker.PreMakeReport(testSetting, rootObj, paths[0]);
                    }
                    else
                    {
                        error = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                    }
                    if (error == ErrorCode.OK)
                    {
                        error = reportMaker.ExecMakeReport(dataFolder);
                    }
                    reportTempFile = reportMaker.GetReportHandler();
                }
                else
                {
                    error = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                }
            }

            return error;
        }

        /// <summary>
        /// Builds the project report as one JSON document. The project's data sits at the root, and
        /// each finished child test is added under root["试验"] with a unique name. The document then
        /// goes through Pre, Exec and Post once. For an automatic test it first opens the test's
        /// work panel on the UI thread to export a trend image and copy its display setting and
        /// data into the shared sysData. This thread blocks on a wait handle for up to 10 and then
        /// 5 seconds per automatic test.
        /// </summary>
        private MelviRix.Message.ErrorCode MakeProjectReportAlone(TemplateKind tempKind, string reportFilePath, DocKind docKind = DocKind.PDF)
        {
            ReportMakerBase reportMaker = null;
            TestSetting projSetting = null;
            MelviRix.Message.ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
            {
                client.GetProject(activeNode.ID, out projSetting);
            });

            MelviRix.Test.Base.SystemData sysData = error == ErrorCode.OK ? this.MakeSystemData(TestServerDataModel.DataModel, projSetting.Name) : null;
            var dataFolder = error == ErrorCode.OK ? MakeReportDataFolder(projSetting) : null;

            App.SetCallDllDirectory();
            ReportWrapper.RTInitialize(false, false);

            if (error == ErrorCode.OK)
            {
                JToken project = TestConfigFile.GetProject(projSetting.InnerName);
                var test = TestSettingFactory.CreateTestSetting(projSetting);
                reportMaker = Report.ReportMakerFactory.CreateReportMaker(project, tempKind);

                if (test != null && reportMaker != null)
                {
                    reportMaker.SetReportFilePath(reportFilePath);

                    #region Project report

                    JObject rootObj = new JObject();
                    // isOk records only whether the project's own data was made. Child failures
                    // never change it, and it alone decides whether PreMakeReport runs after the
                    // loop.
                    bool isOk = test.MakeReportData(dataFolder, rootObj, sysData);

                    InvokeUpdateProgressBar(10, "");

                    JObject node2 = new JObject();
                    // Children go into node2 after the project's data is written, so a "试验" key
                    // set by the project's MakeReportData is replaced here.
                    rootObj["试验"] = node2;
                    int count = activeSubNodes.Count;
                    for (int i = 0; error == ErrorCode.OK && i < count; i++, error = ErrorCode.OK)
                    {
                        TestSetting testSetting = null;
                        error = TestServiceExecutor.Execute((TestServiceClient client) =>
                        {
                            client.GetProject(activeSubNodes[i].ID, out testSetting);
                        });

                        if (error == ErrorCode.OK)
                        {
                            // Only tests whose status counts as finished are added; unfinished
                            // children add nothing but still move the progress bar.
                            if (TestRunnerStatusHelper.IsTestFinished(testSetting.Status))
                            {
                                var test1 = TestSettingFactory.CreateTestSetting(testSetting);
                                if (test1 != null)
                                {
                                    string[] paths = TestSetting.SplitSettingParam(testSetting.InnerName);
                                    JObject node1 = new JObject();

                                    // The runner exports the trend image under this name into the
                                    // project data folder, the same folder passed to
                                    // MakeReportData below.
                                    string testImageFileName = testSetting.MakeTrendPicFileName();

                                    #region automatic test
                                    // Class names ending in "ManualTestSetting" skip the panel
                                    // step. They use whatever display setting and data provider
                                    // sysData already holds from earlier children, possibly none.
                                    if (!testSetting.ClassName.EndsWith("ManualTestSetting"))
                                    {
                                        IWorkPanel testPanel = null;

                                        // ManualReset handle set by the StatusChanged callback
                                        // once the runner is finished; after Reset it is reused
                                        // for the close step.
                                        EventWaitHandle waitHandler = new EventWaitHandle(false, EventResetMode.ManualReset);
                                        // Invoke runs this synchronously on the UI thread at
                                        // ContextIdle. The handler is attached before Open, so a
                                        // finished status raised during Open is caught.
                                        base.Dispatcher.Invoke(new Action(() =>
                                        {
                                            testPanel = workPanelSelector.OpenPanel(TestServerDataModel.DataModel,
                                                testSetting, null, WorkPanelMode.Work);

                                            if (testPanel != null)
                                            {
                                                if (testPanel is ITestRunner)
                                                {
                                                    ITestRunner runner = testPanel as ITestRunner;
                                                    runner.StatusChanged = (s, e) =>
                                                    {
                                                        if (TestRunnerStatusHelper.IsTestFinished(runner.GetStatus()))
                                                        {
                                                            // On a finished status the runner exports the trend
                                                            // image and stores copies of its display setting and
                                                            // data in sysData. It then releases the waiting
                                                            // worker.
                                                            string imagePath = Path.Combine(dataFolder, testImageFileName);
                                                            runner.ExportImage(imagePath);

                                                            DisplaySetting dispSetting = runner.GetDispSetting();
                                                            if (dispSetting != null)
                                                            {
                                                                sysData.dispSetting = DisplaySetting.Clone(dispSetting, true);
                                                            }
                                                            IDataProvider dataProvider = runner.GetDataProvider();
                                                            if (dataProvider != null)
                                                            {
                                                                // The copy gives sysData its own cloned tags and
                                                                // scans, apart from the provider of the panel that
                                                                // is closed next.
                                                                sysData.dataProvider = CloneDataProvider(dataProvider);
                                                            }
                                                            waitHandler.Set();
                                                        }
                                                    };
                                                    testPanel.Open();
                                                }
                                            }
                                        }), DispatcherPriority.ContextIdle, new object[0]);
                                        // Waits at most 10 seconds. On timeout, or when no panel
                                        // or a non-runner panel was opened (nothing then sets the
                                        // handle), the loop goes on with sysData unchanged and no
                                        // exported image.
                                        waitHandler.WaitOne(10000);
                                        // Reset so the next WaitOne waits for the Close action
                                        // instead of returning at once from the earlier Set.
                                        waitHandler.Reset();

                                        if (testPanel != null)
                                        {
                                            if (testPanel is ITestRunner)
                                            {
                                                // Close runs on the UI thread and the worker waits
                                                // up to 5 seconds for it; non-runner panels were
                                                // never opened and are not closed.
                                                base.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    testPanel.Close();
                                                    waitHandler.Set();
                                                }), DispatcherPriority.ContextIdle, new object[0]);

                                                waitHandler.WaitOne(5000);
                                            }
                                        }
                                    }
                                    #endregion

                                    test1.MakeReportData(dataFolder, node1, sysData);
                                    // Dots in the test name become full-width '．', and a taken
                                    // name gets a suffix. For example, a second test named "A.B"
                                    // is stored as "A．B001".
                                    string uniqueName = MakeUniqueNodeName(node2, paths[1].Replace('.', '．'));
                                    node2[uniqueName] = node1;
                                }
                                else
                                {
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to create test[className = {0}] in MakeProjectReportAlone", testSetting.ClassName));
                                }
                            }
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to load test setting[id = {0}] from server in MakeProjectReportAlone. errorCode = {1}", activeSubNodes[i].ID, error));
                        }

                        // Automatic tests update progress through InvokeShowUpdateProgressBar with
                        // the report message; the others only update the value. Progress is 10 +
                        // (i + 1) * 70 / count with integer division: 4 children give 27, 45, 62
                        // and 80.
                        if (testSetting != null && !testSetting.ClassName.EndsWith("ManualTestSetting"))
                        {
                            InvokeShowUpdateProgressBar(10 + ((i + 1) * 70) / count, Resource.IDS_MakeReport);
                        }
                        else
                        {
                            InvokeUpdateProgressBar(10 + ((i + 1) * 70) / count, "");
                        }
                        error = ErrorCode.OK;
                    }


                    if (isOk)
                    {
                        error = reportMaker.PreMakeReport(projSetting, rootObj, projSetting.InnerName);
                    }
                    else
                    {
                        error = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                    }
                    if (error == ErrorCode.OK)
                    {
                        error = reportMaker.ExecMakeReport(dataFolder);
                    }
                    #endregion
                }
                else
                {
                    error = ErrorCode.TEST_REPORT_CANNOT_MAKE_REPORT;
                }
            }

            // Progress moves to 90 even when the fetch or maker creation failed, and to 100 after
            // the final step.
            InvokeUpdateProgressBar(90, "");

            if (error == ErrorCode.OK && reportMaker != null)
            {
                // make project final report file
                error = reportMaker.PostMakeReport(dataFolder, docKind, true);
            }

            ReportWrapper.RTFinialize();

            InvokeUpdateProgressBar(100, "");

            return error;
        }

        /// <summary>
        /// Returns name if obj has no such key, otherwise the first free one of name001 to name099
        /// (zero-padded by D03). If all 100 are taken, the loop ends on name099 and returns it
        /// although it exists. Example: with "T" and "T001" taken, i = 2 returns "T002".
        /// </summary>
        private static string MakeUniqueNodeName(JObject obj, string name)
        {
            string uniqueName = name;

            for (int i = 0; i < 100; i++)
            {
                uniqueName = (i == 0) ? name : string.Format("{0}{1:D03}", name, i);
                if (obj[uniqueName] == null)
                {
                    break;
                }
            }

            return uniqueName;

        }
        /// <summary>
        /// Copies a provider into a new MemDataProvider. Each tag is cloned, and the origin number,
        /// origin time, interval and data count are carried over. Every scan from OriginNo up to
        /// NextNo − 1 is read and appended under its own number. For example, OriginNo 100 and
        /// NextNo 103 copies scans 100, 101 and 102; equal values copy only the tags.
        /// </summary>
        private static IDataProvider CloneDataProvider(IDataProvider provider)
        {
            List<TagInfo> tags = new List<TagInfo>();
            foreach(TagInfo tag in provider.Tags)
            {
                tags.Add(tag.Clone() as TagInfo);
            }

            IDataProvider clone = new MemDataProvider(tags, provider.OriginNo, provider.OriginTime, provider.Interval, provider.DataNum, true, false);

            for (long i = provider.OriginNo; i < provider.NextNo; i++)
            {
                byte[] buffer = provider.GetScanData(i);
                clone.AppendData(i, buffer);
            }

            return clone;
        }

        /// <summary>
        /// Fills a JSON request with data from an earlier test when the active node is a test. obj
        /// must carry both "测试类型" and "相对位置"; otherwise obj is left unchanged. The first is
        /// compared with "project" in any letter case or with test names, and the second is a
        /// 1-based count backwards. The chosen setting's MakeReportData writes into obj itself, and
        /// "结果" is set to true only on success.
        /// </summary>
        private void GetTestResult(JToken obj)
        {
            if (obj["测试类型"] != null && obj["相对位置"] != null)
            {
                string testType = obj["测试类型"].ToObject<string>();
                int relPos = obj["相对位置"].ToObject<int>();

                if (activeNode.Type == (long)NodeType.Test)
                {
                    // The "project" case builds a StatisticProjectSetting from the setting fetched
                    // for the active node's own ID and passes an empty data folder.
                    if (testType.ToLower() == "project")
                    {
                        TestSetting projSetting = null;
                        MelviRix.Message.ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
                        {
                            client.GetProject(activeNode.ID, out projSetting);
                        });

                        if (error == ErrorCode.OK && projSetting != null)
                        {
                            ITestExtendable project = new StatisticProjectSetting(projSetting);
                            SystemData sysdata = this.MakeSystemData(TestServerDataModel.DataModel);
                            if (project.MakeReportData("", obj, sysdata))
                            {
                                obj["结果"] = true;
                            }
                        }
                    }
                    else
                    {
                        List<TestNode> testNodes = null;
                        MelviRix.Message.ErrorCode error = TestServiceExecutor.Execute((TestServiceClient client) =>
                        {
                            client.GetTestNodes(activeNode.ID, out testNodes);
                        });

                        if (error == ErrorCode.OK && testNodes != null)
                        {
                            // The search starts at the active node's place in the list returned
                            // for its ID and walks backwards. An ID missing from the list leaves
                            // obj unchanged.
                            int idx = testNodes.FindIndex((node) => { return node.ID == activeNode.ID; });
                            if (idx >= 0)
                            {
                                int position = 1;
                                // position counts only earlier tests that are finished and whose
                                // name part (split[1]) equals the requested type; other tests are
                                // skipped without counting. Example: relPos 2 with matching
                                // finished tests at idx−1 and idx−3 picks idx−3. The loop stops
                                // there even if that test's data fails.
                                for (int i = idx - 1; i >= 0; i--)
                                {
                                    TestSetting testSetting = null;
                                    error = TestServiceExecutor.Execute((TestServiceClient client) =>
                                    {
                                        client.GetTest(testNodes[i].ID, out testSetting);
                                    });

                                    if (error == ErrorCode.OK && testSetting != null && TestRunnerStatusHelper.IsTestFinished(testSetting.Status))
                                    {
                                        string[] split = TestSetting.SplitSettingParam(testSetting.InnerName);
                                        if (split[1] == testType)
                                        {
                                            if (position == relPos)
                                            {
                                                var test = TestSettingFactory.CreateTestSetting(testSetting);

                                                if (test != null)
                                                {
                                                    SystemData sysdata = this.MakeSystemData(TestServerDataModel.DataModel);
                                                    var isOk = test.MakeReportData("", obj, sysdata);
                                                    if (isOk)
                                                    {
                                                        obj["结果"] = true;
                                                    }
                                                }
                                                break;
                                            }
                                            else
                                            {
                                                position++;
                                            }
                                        }
                                    }
                                } // end for
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Builds the SystemData handed to MakeReportData: parentName, the interval list, name/ID
        /// lists with IDs cast to int, and the trend time mode. The time mode always comes from
        /// TestServerDataModel.DataModel, not from model. Outside automation, benches, devices and
        /// users come from model. In automation only devices are filled, from OfflineDataModel, and
        /// the bench and user lists stay empty.
        /// </summary>
        private MelviRix.Test.Base.SystemData MakeSystemData(IServerDataModel model, string parentName = "")
        {
            MelviRix.Test.Base.SystemData data = new MelviRix.Test.Base.SystemData
            {
                parentName = parentName,
                intervalList = MelviRix.Test.Panel.ComboBoxDataItem.MakeIntervals(),
                benchList = new List<NameValueItem>(),
                deviceList = new List<NameValueItem>(),
                userList = new List<NameValueItem>(),
                timeMode = TestServerDataModel.DataModel.AppSetting.TrendGraphTimeMode
            };
            if (!automation)
            {
                foreach (var item in model.BencheList)
                {
                    data.benchList.Add(new NameValueItem(item.Name, (int)item.ID));
                }
                foreach (var item in model.DeviceList)
                {
                    data.deviceList.Add(new NameValueItem(item.Name, (int)item.ID));
                }
                foreach (var item in model.UserList)
                {
                    data.userList.Add(new NameValueItem(item.Name, (int)item.ID));
                }
            }
            else
            {
                foreach (var item in OfflineDataModel.DataModel.DeviceList)
                {
                    data.deviceList.Add(new NameValueItem(item.Name, (int)item.ID));
                }
            }

            return data;
        }
        #endregion

        #region Action
        /// <summary>
        /// 是否选中 OfflineData节点
        /// </summary>
        /// <returns></returns>
        private bool IsOfflineNodeSelected()
        {
            // Both the ID and ParentID must match; a node whose ID equals SubOffline under any
            // other parent does not count.
            return activeNode.ID == (long)NodeType.SubOffline && activeNode.ParentID == (long)NodeType.None;
        }
        #endregion

        #region Event Handler
        /// <summary>
        /// Acts once per login. logined is cleared before the UI work is posted, so further calls
        /// do nothing until it is set again. On the UI thread at ContextIdle it resets the work
        /// panels and closes windows from index 2 on, sparing this one and the two loading windows.
        /// It then goes offline, shows TESTSERVER_FATAL and calls OnLogin.
        /// </summary>
        private void OnTestServerFatalError()
        {
            if (logined)
            {
                logined = false;

                base.Dispatcher.BeginInvoke(new Action(() =>
                {
                    workPanelSelector.ResetPanel();
                    for (int i = 2; i < App.Current.Windows.Count; i++)
                    {
                        Window win = App.Current.Windows[i];
                        if (win != this && win != loadingWaitWnd && win != this.loadingProgressWnd)
                        {
                            win.Close();
                        }
                    }

                    OnOffline();

                    MessageDialog.ShowError(this, ErrorCode.TESTSERVER_FATAL);

                    OnLogin(this, null);

                }), DispatcherPriority.ContextIdle, new object[0]);
            }
        }

        private void UpdateCurrentUserInfo()
        {
            // The name shows only while logged in with a current user; otherwise the label is
            // cleared.
            if (logined && TestServerDataModel.DataModel.CurrentUser != null)
            {
                lableCurrentUser.Content = TestServerDataModel.DataModel.CurrentUser.Name;
            }
            else
            {
                lableCurrentUser.Content = "";
            }
        }

        /// <summary>
        /// freeSize is shown in units of 1024³ with three decimals, so 5368709120 gives "5.000G";
        /// zero, negatives and long.MaxValue clear the text.
        /// </summary>
        private void UpdateHardDiskFreeSpaceInfo(long freeSize)
        {
            if (freeSize > 0 && freeSize != long.MaxValue)
            {
                lableFreeDisk.Content = (freeSize * 1.0 / 1024 / 1024 / 1024).ToString("F3") + "G";
            }
            else
            {
                lableFreeDisk.Content = "";
            }

            // Red below 100 × 1024² (104857599 is red, as is any zero or negative value),
            // otherwise the LabelForeground brush of the first merged dictionary; long.MaxValue is
            // not red.
            if ((freeSize * 1.0 / 1024 / 1024) < 100)
            {
                lableFreeDisk.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                lableFreeDisk.Foreground = (SolidColorBrush)Application.Current.Resources.MergedDictionaries[0]["LabelForeground"];
            }

        }

        /// <summary>
        /// Returns the ID of the test behind the active work panel, or −1 when there is no panel,
        /// it is not an ITestRunner or it has no setting.
        /// </summary>
        private long GetActiveTestID()
        {
            long testID = -1;
            if (workPanelSelector.ActivePanel != null)
            {
                if (workPanelSelector.ActivePanel is ITestRunner)
                {
                    ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                    TestSetting setting = runner.GetTestSetting();
                    if (setting != null)
                    {
                        testID = setting.ID;
                    }
                }
            }
            return testID;
        }
        #endregion Event Handler
        #region Clone
        /// <summary>
        /// Stores the active node in cloneObj for a later paste. Types with a registered node
        /// handler are copied as nodes first. Otherwise project sub-folders and projects get their
        /// own copy calls, a test copies the setting of the current work panel, and any other type
        /// copies nothing.
        /// </summary>
        private void ExecuteCopy()
        {
            if (activeNode == null)
            {
                return;
            }

            if (this.GetNodeHandler(this.activeNode.Type) != null)
            {
                this.cloneObj.CloneNode(this.activeNode);
                return;
            }

            switch ((NodeType)this.activeNode.Type)
            {
                case NodeType.ProjectSubFolder:
                    {
                        this.cloneObj.CloneTestDirectory(this.activeNode);
                        return;
                    }
                case NodeType.Test:
                    {
                        break;
                    }
                case NodeType.Project:
                    {
                        this.cloneObj.CloneProject(this.activeNode);
                        return;
                    }
                default:
                    {
                        return;
                    }
            }

            this.cloneObj.CloneTestSetting(this.workPanelSelector);
            return;
        }

        private void ExecutePaste()
        {
            if (activeNode == null)
            {
                return;
            }

            long newParentID = -1L;
            NodeType updateNodeType = NodeType.None;
            ErrorCode error;
            // Three targets. With a copied test setting and active type 17, the paste goes to the
            // selected item's parent with its siblings. With a copied setting and active type 4,
            // or a copied node whose type differs from the active node, it goes into the active
            // node with its children. Otherwise it goes into the active node with the selected
            // item's siblings. In the middle test && binds tighter than ||.
            if (this.cloneObj.cloneTestSetting != null && this.activeNode.Type == 17L)
            {
                error = this.cloneObj.ExecutePaste(this.navigator.SelectedItem.Parent.Node, this.navigator.SelectedItem.Parent.ChildNodeList, out updateNodeType, out newParentID);
            }
            else if (this.cloneObj.cloneTestSetting != null && this.activeNode.Type == 4L || this.cloneObj.cloneNode != null && this.activeNode.Type != this.cloneObj.cloneNode.Type)
            {

                error = this.cloneObj.ExecutePaste(this.activeNode, this.activeSubNodes, out updateNodeType, out newParentID);
            }
            else
            {
                error = this.cloneObj.ExecutePaste(this.activeNode, this.navigator.SelectedItem.Parent.ChildNodeList, out updateNodeType, out newParentID);
            }
            if (error != ErrorCode.OK)
            {
                MessageDialog.ShowError(this, error);
            }
            else
            {
                // Same split for reloading: a paste into the active node reloads that node,
                // otherwise its parent is reloaded. The navigator then moves to the pasted type
                // under newParentID.
                if (updateNodeType == NodeType.Test && this.activeNode.Type == 4L || (this.cloneObj.cloneNode != null && this.activeNode.Type != this.cloneObj.cloneNode.Type))
                {
                    this.navigator.ReloadDataModel(this.activeNode.Type, this.activeNode.ID);
                    this.navigator.UpdateDataModel((long)updateNodeType, newParentID, false, "Home");
                }
                else
                {
                    this.navigator.ReloadDataModel(this.activeNode.ParentType, this.activeNode.ParentID);
                    this.navigator.UpdateDataModel((long)updateNodeType, newParentID, false, "Home");
                }
            }
            // Runs after failed pastes too: any paste reporting a Test node type shows
            // OemTestNotExec whenever the OEMName setting is non-empty.
            if (ConfigurationManager.AppSettings["OEMName"].Length > 0 && updateNodeType == NodeType.Test)
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.OemTestNotExec);
            }
            return;
        }
        #endregion
        #region Monitor Config
        // monitor config
        private void InitializeGroupMonitorViewSetting()
        {
            // Both files sit directly under workFolder, and both are read with
            // WWavePanelEx.GetGroupMonitorViewSetting, the trend file included.
            WWavePanelEx.WaveMonitorViewSetting = WWavePanelEx.GetGroupMonitorViewSetting(workFolder + "\\" + waveMonitorViewSettingFile);
            WTrendPanelEx.TrendMonitorViewSetting = WWavePanelEx.GetGroupMonitorViewSetting(workFolder + "\\" + trendMonitorViewSettingFile);
        }

        private void SaveMonitorViewSetting()
        {
            // Writes each panel type's static setting back to the same two files that
            // InitializeGroupMonitorViewSetting reads.
            WWavePanelEx.SaveMonitorViewSetting(workFolder + "\\" + waveMonitorViewSettingFile, WWavePanelEx.WaveMonitorViewSetting);
            WTrendPanelEx.SaveMonitorViewSetting(workFolder + "\\" + trendMonitorViewSettingFile, WTrendPanelEx.TrendMonitorViewSetting);
        }
        #endregion
        #region folder
        /// <summary>
        /// Returns true when the folder already exists or was created; any exception gives false
        /// without a message.
        /// </summary>
        private static bool CreateFolder(string folder)
        {
            bool isOk = false;

            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                isOk = true;
            }
            catch
            {
            }

            return isOk;
        }

        /// <summary>
        /// Deletes only files directly in folder and leaves subfolders. Files that cannot be
        /// deleted are skipped, and a missing folder does nothing.
        /// </summary>
        private static void CleanFolder(string folder)
        {
            if (Directory.Exists(folder))
            {
                foreach (var f in Directory.GetFiles(folder))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    { }
                }
            }
        }
        #endregion
    }
}
