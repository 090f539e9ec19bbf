/*
 * Provides the data model for a manual test work panel, built on the test runner model. Data file
 * path, statistics, reporting, display settings and the history provider all become no-ops that
 * report success. Setting reads from a ManualTestSetting wrapper when one exists and otherwise
 * falls back to the node itself. Assigning a non-null setting rebuilds that wrapper, hands it to
 * TestInfo and notifies listeners. ResetTest clears and stores the wrapper's state before running
 * the base reset.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Controls;
using MelviRix.Test.Base;

using MelviRix.Test.Logic;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Message;

using MelviRix.ReportWrapper;
using System.Configuration;

namespace MelviRix.Test.Panel.ManualTest
{
    /// <summary>
    /// WorkPanelManualTest數據模型
    /// </summary>
    class WorkPanelManualTestDataModel : WorkPanelTestRunnerDataModel
    {
        public ManualTestSetting MTSetting { get; set; }

        /// <summary>
        /// Until a setting has been assigned, the getter returns the node cast to TestSetting,
        /// which is null when the node is some other type.
        /// </summary>
        public override TestSetting Setting 
        { 
            get
            {
                if (MTSetting != null)
                {
                    return MTSetting.Setting;
                }
                else
                {
                    return this.Node as TestSetting;
                }
            } 

            protected set
            {
                // A null assignment is ignored, so MTSetting, TestInfo and listeners keep the
                // previous setting.
                if (value != null)
                {
                    // The stored setting is the one the wrapper exposes, so TestInfo receives
                    // MTSetting.Setting rather than the raw value passed in.
                    MTSetting = new ManualTestSetting(value);
                    this.TestInfo.SetSetting(MTSetting.Setting);
                    OnPropertyChanged("TestInfo");

                    if(SettingChangeEvent != null)
                    {
                        SettingChangeEvent(this, null);
                    }
                    
                }
            }
        }

        /// <summary>
        /// This is a public field cleared by both constructors, so handlers must be attached after
        /// construction; handlers receive null as their EventArgs.
        /// </summary>
        public EventHandler SettingChangeEvent = null;
        public string OwnerName { get; private set; }

        private bool isResultReadOnly = false;
        public bool IsResultReadOnly
        {
            get {
                return isResultReadOnly;
            }
            set {
                // Change notification is raised on every set, even when the value is unchanged.
                isResultReadOnly = value;
                OnPropertyChanged("IsResultReadOnly");
            }
        }

        public WorkPanelManualTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            this.OwnerName = ownerName;
            SettingChangeEvent = null;
        }

        /// <summary>
        /// This overload leaves OwnerName null.
        /// </summary>
        public WorkPanelManualTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
    : base(serverDataModel, node, mode)
        {
            SettingChangeEvent = null;
        }

        /// <summary>
        /// 生成資料檔案。
        /// </summary>
        /// <returns>空字串。</returns>
        public override string MakeDataFileRelativePath()
        {
            return string.Empty;
        }

        /// <summary>
        /// 執行統計分析處理。沒事。
        /// </summary>
        public override void ExecStatistic()
        {
        }

        /// <summary>
        /// 生成報表。沒事。
        /// </summary>
        /// <param name="sysData">系統資訊。</param>
        /// <param name="obj">報表製作資訊。</param>
        public override void GenerateReport(SystemData sysData, JToken obj)
        {
        }

        /// <summary>
        /// 讀取監看資料設定檔。沒事。
        /// </summary>
        /// <returns>true:成功。false:失敗。</returns>
        protected override bool LoadDisplaySetting()
        {
            return true;
        }

        /// <summary>
        /// 保存監看資料設定檔。沒事。
        /// </summary>
        /// <returns>true:成功。false:失敗。</returns>
        protected override bool SaveDisplaySetting()
        {
            return true;
        }

        /// <summary>
        /// 建立歷史資料提供者。沒事。
        /// </summary>
        /// <returns>錯誤代碼。</returns>
        protected override ErrorCode ConstructHistoryDataProvider(out IDataProvider provider)
        {
            provider = null;

            // Callers get success with a null provider, so they must handle having no history
            // data.
            return ErrorCode.NONE;
        }

        /// <summary>
        /// 重設現有手動測試所有狀態，恢復回尚未測試狀態。
        /// </summary>
        /// <returns>錯誤代碼。</returns>
        public override ErrorCode ResetTest()
        {
            // Requires MTSetting to have been assigned through Setting first. The wrapper's status
            // is cleared and stored before the base reset runs.
            this.MTSetting.ResetStatusInfo();
            this.MTSetting.StoreExtData();

            ErrorCode errorCode = base.ResetTest();
            
            // The test status is refreshed only when the base reset returns NONE; on failure the
            // error code is passed back unchanged.
            if(errorCode == ErrorCode.NONE)
            {
                UpdateTestStatus();
            }

            return errorCode;
        }
    }
}
