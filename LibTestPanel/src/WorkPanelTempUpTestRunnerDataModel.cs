/*
 * Extends the shared test-runner data model for temperature-rise tests by wrapping the test
 * setting in a TempUpTestSetting. Statistics and reports use the cursors of the first display
 * group as their x range. For online tests the display setting is kept on the test server instead
 * of in the data file: OpenTest fetches it and CloseTest sends it back. Offline data loads its
 * display setting through the base class, and saving only reports success.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using MelviRix.Message;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;
using MelviRix.Monitor;
using System;
using System.Resources;
using System.IO;
using System.Reflection;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel
{
    class WorkPanelTempUpTestRunnerDataModel : WorkPanelTestRunnerDataModel
    {
        private TempUpTestSetting setting;
        private int activeGroupNo;

        /// <summary>
        /// Setting reads as null until a setting has been assigned. Assigning null is ignored and
        /// keeps the previous setting. A non-null value is wrapped, passed to TestInfo, and
        /// announced to bindings as a TestInfo change.
        /// </summary>
        public override TestSetting Setting
        {
            get
            {
                if (setting != null)
                {
                    return setting.Setting;
                }
                else
                {
                    return null;
                }
            }
            protected set
            {
                if (value != null)
                {
                    setting = new TempUpTestSetting(value);
                    TestInfo.SetSetting(setting.Setting);
                    OnPropertyChanged("TestInfo");
                }
            }
        }

        public int ActiveGroupNo
        {
            get { return activeGroupNo; }
            set
            {
                activeGroupNo = value;
                OnPropertyChanged("ActiveGroupNo");
            }
        }

        public WorkPanelTempUpTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
            : base(serverDataModel, node, mode)
        {
            setting = null;
            activeGroupNo = 1;
        }

        public override String MakeDataFileRelativePath()
        {
            // Online tests use the path built by the setting, or an empty path when there is none.
            // Offline data uses the offline path's file name with a ptf extension, e.g. a path
            // ending in run1.dat gives run1.ptf.
            string path = "";
            if (!IsOfflineData())
            {
                if (setting != null)
                {
                    path = setting.Setting.MakeTrendDataFilePath();
                }
            }
            else
            {
                path = Path.GetFileName(Path.ChangeExtension(ServerDataModel.OfflineTestDataPath, "ptf"));
            }
            return path;
        }

        public override void ExecStatistic()
        {
            ExecAllDataAction(() =>
            {
                ExecStatisticImpl();
            });
        }

        public override void GenerateReport(SystemData sysData, JToken obj)
        {
            // Only the first display group's cursors A and B are passed to the report as its x
            // range.
            var xAxisA = displaySetting.groups[0].cursorA;
            var xAxisB = displaySetting.groups[0].cursorB;
            TempUpTestReportGenerator.GenerateReport(
                setting, displaySetting, provider, sysData, WorkFolder, obj, xAxisA, xAxisB);
        }

        public override ErrorCode ResetTest()
        {
            // Needs a wrapped setting: its status info is cleared and its extra data stored before
            // the base reset. The test status is refreshed only when the base reset succeeds.
            setting.ResetStatusInfo();
            setting.StoreExtData();
            ResetDisplaySetting();
            ErrorCode error = base.ResetTest();
            if (error == ErrorCode.NoError)
            {
                UpdateTestStatus();
            }
            return error;
        }

        public override ErrorCode CancelTest()
        {
            ResetDisplaySetting();
            return base.CancelTest();
        }

        public override ErrorCode OpenTest()
        {
            // A server error while fetching replaces the base result, so OpenTest can fail even
            // after the base open succeeded.
            ErrorCode ret = base.OpenTest();
            if (!IsOfflineData() && ret == ErrorCode.NoError)
            {
                //该部分为显示专用的，
                //如实时显示，客户端退出后在重新连接客户端，显示设置丢失，从服务端恢复显示参数，
                //因为存在服务端重启，客户端保持及时状态的可能性
                byte[] data = null;
                ret = TestServiceExecutor.Execute((client) =>
                {
                    client.GetTestDisplaySetting(Node.ID, out data);
                });
                if (ret == ErrorCode.NoError)
                {
                    // A null payload keeps the current display setting. The application settings
                    // are then copied over a parsed one.
                    if (data != null)
                    {
                        displaySetting.Parse(data, false);
                        CopyAppSettingToDisplaySetting(displaySetting);
                    }
                }
            }
            return ret;
        }

        public override ErrorCode CloseTest()
        {
            if (!IsOfflineData())
            {
                byte[] data = displaySetting.GetBytes();
                if (data != null && Setting != null)
                {
                    // The upload's result is not checked; the base close result is returned either
                    // way.
                    TestServiceExecutor.Execute((client) =>
                    {
                        client.UpdateTestDisplaySetting(Setting.ID, data);
                    });
                }
            }
            return base.CloseTest();
        }

        /// <summary>
        /// Nothing is built here, unlike in the base class; online display settings come from the
        /// server in OpenTest.
        /// </summary>
        protected override void ConstructDisplaySetting()
        { }

        protected override bool LoadDisplaySetting()
        {
            bool success = true;
            if (IsOfflineData())
            {
                success = base.LoadDisplaySetting();
            }
            return success;
        }

        protected override bool SaveDisplaySetting()
        {
            //通过修改处理文件显示设置，会造成图形打开方使打开时该文件被拒绝。
            //为了明确测试数据打开方式，分离了显示设置和测试数据文件，
            //显示设置可以导入、导出，测试数据不再变化（脱机下修改报告设置相关内容除外）。
            return true;
        }

        /// <summary>
        /// Sets every display group back to one data point per line; reset and cancel both call it.
        /// </summary>
        protected void ResetDisplaySetting()
        {
            for (int i = 0; i < displaySetting.groups.Length; ++i)
            {
                displaySetting.groups[i].dataPerLine = 1;
            }
        }

        private void ExecStatisticImpl()
        {
            // The dialog title comes from the panel's resource table. ExecStatistic runs this
            // inside ExecAllDataAction, and the dialog is shown modally.
            ResourceManager resManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            string title = resManager.GetString("IDS_StatisticDialogTitle");

            //测试单x轴设定只有通道1有效
            var xAxisA = displaySetting.groups[0].cursorA;
            var xAxisB = displaySetting.groups[0].cursorB;
            var panel = new TempUpTestStatisticPanel(provider, setting, ServerDataModel, xAxisA, xAxisB);
            var dlg = new CustomWindow.CustomResizableDialog(Application.Current.MainWindow, title, false, panel)
            {
                Width = 1100,
                Height = 430
            };
            dlg.ShowDialog();
        }
    }
}
