/*
 * Runs a manual test from a work panel and keeps its DORVOVIK setting in step with the running
 * script. StartTest clears the test's data folder, asks the test service to start the node's test
 * and, only on success, builds and starts a script runner. Each timer tick, OnExecute runs the
 * script while the test is running and raises events for the panel. The Setting property and the
 * DORVOVIKSetting wrapper share state: assigning Setting replaces the wrapper, updates TestInfo
 * and notifies listeners.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Script;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Panel model for a manual test: runs the test's script on each timer tick and copies script
    /// parameters back into the DORVOVIK settings.
    /// </summary>
    public class WorkPanelManualTestDataModel : WorkPanelTestRunnerDataModel
    {
        public DORVOVIKManualTestSetting DORVOVIKSetting { get; set; }
        public override TestSetting Setting
        {
            // With no DORVOVIK wrapper yet, the setting falls back to the node itself, cast to
            // TestSetting; this yields null if the node is another type.
            get { return (DORVOVIKSetting != null) ? DORVOVIKSetting.Setting : Node as TestSetting; }
            protected set
            {
                // A null value is ignored, so the current DORVOVIK wrapper and TestInfo stay as they
                // are.
                if (value != null)
                {
                    // Each assignment builds a new wrapper, so code still holding the old
                    // DORVOVIKSetting no longer sees later changes.
                    DORVOVIKSetting = new DORVOVIKManualTestSetting(value);
                    TestInfo.SetSetting(DORVOVIKSetting.Setting);
                    OnPropertyChanged("TestInfo");
                    SettingChangeEvent?.Invoke(this, null);
                }
            }
        }

        public string OwnerName { get; private set; }

        private bool isResultReadOnly;

        public bool IsResultReadOnly
        {
            get { return isResultReadOnly; }
            set
            {
                isResultReadOnly = value;
                OnPropertyChanged("IsResultReadOnly");
            }
        }

        public ITestScript TestScript { get; set; }
        protected TestScriptRunner scriptRunner;
        public EventHandler OnTestAutoStopEvent;
        public EventHandler OnScriptMessagEvent;
        public RunScriptMessageEventHandler RunScriptErrorEvent;
        public EventHandler SettingChangeEvent;
        protected MelviRix.Test.Script.Message scriptMessage = new MelviRix.Test.Script.Message("", false, MessageType.Info, false, false, 0, false, false, false, false);
        public MelviRix.Test.Script.Message ScriptMessage
        {
            get { return scriptMessage; }
        }
        /// <summary>
        /// The script writes into this object on every execution, and OnExecute then copies its ten
        /// values into DORVOVIKSetting.
        /// </summary>
        public ParamData Param { get; set; } = new ParamData();
        public WorkPanelManualTestDataModel(IServerDataModel serverDataModel, Node node
            , List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            this.OwnerName = ownerName;
            SettingChangeEvent = null;
        }

        public override ErrorCode StartTest()
        {
            // Clearing the folder and Initialize run before the service call, so files from an
            // earlier run are gone even if the start fails.
            ClearTestFolder();
            Initialize();
            ErrorCode result;
            result = TestServiceExecutor.Execute(client =>
            {
                result = client.StartTest(Node.ID);
            });
            if (result == ErrorCode.Success)
            {
                // A fresh message resets every flag left from a previous run before the script is
                // rebuilt.
                scriptMessage = new MelviRix.Test.Script.Message("", false, MessageType.Info, false, false, 0, false, false, false, false);
                SetupScript();
                StartScript();
            }
            return result;
        }

        public override ErrorCode StopTest()
        {
            StopScript();
            return base.StopTest();
        }

        public override ErrorCode CancelTest()
        {
            StopScript();
            return base.CancelTest();
        }

        /// <summary>
        /// Fetches the project by the current Setting's ID and, on success with a non-null result,
        /// assigning Setting rebuilds the wrapper; a null result leaves everything unchanged but
        /// still returns the service code.
        /// </summary>
        public ErrorCode LoadSetting()
        {
            TestSetting ts = null;
            ErrorCode result = TestServiceExecutor.Execute(client =>
            {
                client.GetProject(Setting.ID, out ts);
            });
            if (result == ErrorCode.Success&& ts!=null)
            {
                Setting = ts;
            }
            return result;
        }

        protected override void OnExecute()
        {
            // A runner exists only after SetupScript found a non-null TestScript, so a test
            // without a script still counts ticks and refreshes status.
            if (TestRunnerStatusHelper.IsTestRunning(testStatus) && scriptRunner != null)
            {
                bool autoStop = false;
                List<int> repeatSteps = new List<int>();
                // Cleared before each run so the message event shows a message only if the script
                // set it on this tick.
                scriptMessage.showMessage = false;
                scriptRunner.ExecuteScript(ref autoStop, ref repeatSteps, ref scriptMessage, Param);
                // The button and dialog flags are reset after the script has read them, so each
                // click reaches one script execution only.
                scriptMessage.cancelButtonClicked = false;
                scriptMessage.closeButtonClicked = false;
                scriptMessage.okButtonClicked = false;
                scriptMessage.dialogClosed = false;
                OnScriptMessagEvent?.Invoke(this, null);

                // On auto-stop the parameters are not copied back.
                if (autoStop)
                {
                    OnTestAutoStopEvent?.Invoke(this, null);
                }
                else
                {
                    DORVOVIKSetting.Param01 = Param.Param01;
                    DORVOVIKSetting.Param02 = Param.Param02;
                    DORVOVIKSetting.Param03 = Param.Param03;
                    DORVOVIKSetting.Param04 = Param.Param04;
                    DORVOVIKSetting.Param05 = Param.Param05;
                    DORVOVIKSetting.Param06 = Param.Param06;
                    DORVOVIKSetting.Param07 = Param.Param07;
                    DORVOVIKSetting.Param08 = Param.Param08;
                    DORVOVIKSetting.Param09 = Param.Param09;
                    DORVOVIKSetting.Param10 = Param.Param10;
                    // Change notifications are raised only after all ten values are assigned, so
                    // listeners never see a half-copied set.
                    DORVOVIKSetting.OnPropertyChanged("Param01");
                    DORVOVIKSetting.OnPropertyChanged("Param02");
                    DORVOVIKSetting.OnPropertyChanged("Param03");
                    DORVOVIKSetting.OnPropertyChanged("Param04");
                    DORVOVIKSetting.OnPropertyChanged("Param05");
                    DORVOVIKSetting.OnPropertyChanged("Param06");
                    DORVOVIKSetting.OnPropertyChanged("Param07");
                    DORVOVIKSetting.OnPropertyChanged("Param08");
                    DORVOVIKSetting.OnPropertyChanged("Param09");
                    DORVOVIKSetting.OnPropertyChanged("Param10");
                }
            }
            // Counts every tick whether or not the test runs; ticks 5, 10, 15 and so on refresh
            // the status.
            timerCount++;
            if (timerCount % 5 == 0)
            {
                UpdateTestStatus();
            }
        }

        public override string MakeDataFileRelativePath()
        {
            return string.Empty;
        }

        public override void ExecStatistic()
        {
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }

        protected override bool LoadDisplaySetting()
        {
            return true;
        }
        protected override bool SaveDisplaySetting()
        {
            return true;
        }

        /// <summary>
        /// No history provider is built, so callers receive null together with Success.
        /// </summary>
        protected override ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
        {
            provider = null;
            return ErrorCode.Success;
        }

        public override ErrorCode ResetTest()
        {
            // Status info is cleared and stored before the base reset, and the status is refreshed
            // only if that reset succeeds.
            DORVOVIKSetting.ResetStatusInfo();
            DORVOVIKSetting.StoreExtData();
            ErrorCode result = base.ResetTest();
            if(result == ErrorCode.Success)
            {
                UpdateTestStatus();
            }
            return result;
        }
        private void ClearTestFolder()
        {
            // The two parts are joined by plain string concatenation, so any separator must come
            // from one of them.
            string targetPath = ServerDataModel.SystemSetting.DataFolder + Setting.MakeRelativeFilePath();
            try
            {
                if (Directory.Exists(targetPath))
                {
                    // Only files directly in the folder are deleted; subfolders and the folder
                    // itself are kept.
                    string[] files = Directory.GetFiles(targetPath);
                    foreach (string filePath in files)
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception is logged and swallowed, so StartTest continues, and files deleted
                // before the failure stay deleted.
                LogWriter.Instance.WriteToLog(exception);
            }
        }
        protected virtual void StartScript()
        {
            // Does nothing until SetupScript has created a runner.
            scriptRunner?.StartScript();
        }

        protected virtual void StopScript()
        {
            scriptRunner?.StopScript();
        }

        protected virtual void SetupScript()
        {
            // Maps each item's standard value to its parsed measured value, skipping duplicates
            // and unparsable values, so the first parsable item per key wins: items (A,"x"),
            // (A,"2"), (A,"3") give A = 2.
            Dictionary<string, double> extraData = new Dictionary<string, double>();
            foreach (ManualTestDataItem item in DORVOVIKSetting.dataSource)
            {
                double value = 0;
                if (!extraData.ContainsKey(item.TestStandardValue) && double.TryParse(item.TestMeasuredValue, out value))
                {
                    extraData.Add(item.TestStandardValue, value);
                }
            }
            // With no script, scriptRunner keeps whatever runner an earlier call built, or stays
            // null.
            if (TestScript != null)
            {
                scriptRunner = new TestScriptRunner();
                // Forwards runner errors through this model's RunScriptErrorEvent, read when the
                // error is raised, so handlers attached after setup still receive them.
                scriptRunner.RunScriptErrorEvent += (sender, args) =>
                {
                    RunScriptErrorEvent?.Invoke(sender, args);
                };
                scriptRunner.Setup(TestScript, null, extraData, null);
            }
        }
    }
}
