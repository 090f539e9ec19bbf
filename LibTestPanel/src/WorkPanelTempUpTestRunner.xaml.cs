/*
 * Runs a temperature-rise test and shows its trend, device status, alarms and marks in
 * trendMonitor. Setup must be called before anything else, because it creates the data model and
 * subscribes this control to its events. The monitor callbacks wired in the constructor also reach
 * into that model. The model drives the display: provider ready configures and starts the monitor,
 * then data, mark, device and alarm events push their changes into it. The runner, export and
 * statistics members forward to the data model, and most of them work on the range the monitor
 * reports as selected.
 */
using MelviRix.Test.Base;
using MelviRix.Message;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;
using MelviRix.Monitor;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel
{
    public partial class WorkPanelTempUpTestRunner : UserControl, IWorkPanel, ITestRunner, ITestRecoverable, IExportTrendImage
    {
        private WorkPanelTempUpTestRunnerDataModel dataModel;
        private PanelEventHandler panelEvent;
		private bool showDataBlockView;
        private WDataStatisticsPanel statisticsPanel;

        /// <summary>
        /// Each lambda reads the dataModel field when the monitor raises it, not when it is wired
        /// here. A monitor event fired before Setup therefore finds no data model.
        /// </summary>
        public WorkPanelTempUpTestRunner()
        {
            InitializeComponent();
            panelEvent = null;
            StatusChanged = null;
            trendMonitor.AppendMarkEvent = (s, groupNo, dataNo, groupMask, title) =>
            {
                DataMark mark;
                // Only the error path is handled here: a failure is shown to the user, and the
                // mark returned through out is not used by this handler.
                ErrorCode error = dataModel.AddMark(dataNo, title, out mark, groupMask);
                if (error != ErrorCode.NoError)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, error);
                }
            };
            trendMonitor.DeleteMarkEvent = (s, monitorGroupNo, groupNo, start, end) =>
            {
                // The group number becomes a one-bit mask, e.g. group 3 gives 1L << 3 = 8. The
                // monitor erases its marks only after the data model has removed them, so the
                // display never drops marks the model still keeps.
                long groupMask = 1L << groupNo;
                if (dataModel.RemoveMark(groupMask, start, end) == ErrorCode.NoError)
                {
                    trendMonitor.DeleteMark(monitorGroupNo, groupNo, start, end);
                }
            };
            trendMonitor.MarkValueChanged = (s, e) =>
            {
                // Only senders of the graph's MarkBase type are written back to the data model;
                // any other sender is ignored.
                var mark = s as MelviRix.Graph.Trend.MarkBase;
                if (mark != null)
                {
                    dataModel.UpdateMark(mark.GetDataMark());
                }
            };
            trendMonitor.AlarmAckEvent = (s, args) =>
            {
                // Acknowledging requires the AckAlarm permission. Clearing AlarmShowHold and then
                // rerunning OnAlarmStatusChanged disables the acknowledge control and takes the
                // branch that stops the alarm sound.
                if (CanAckAlarm())
                {
                    dataModel.AckAlarm();
                    dataModel.AlarmShowHold = false;
                    OnAlarmStatusChanged(s, args);
                }
            };
            trendMonitor.DetailSettingEvent = (s, args) =>
            {
                OnEditDisplaySetting(s, args);
            };
            trendMonitor.RangeChangedEvent = (sender, rangeA, rangeB, trendIndex) =>
            {
                // Blocks for the new range load asynchronously. The callback redraws with one
                // index of margin on each side (rangeA - 1 to rangeB + 1). It refreshes the cursor
                // status only when both cursors are set, that is, neither is negative.
                dataModel.LoadDataBlockAsync(rangeA, rangeB, () =>
                {
                    trendMonitor.DrawAlarmAndData((MelviRix.WPF.Controls.Monitor.WTrendControl)sender, rangeA - 1, rangeB + 1);
                    long start, end;
                    trendMonitor.GetCursor(out start, out end);
                    if (start >= 0 && end >= 0)
                    {
                        trendMonitor.UpdateStatusCursor(start, end);
                    }
                }, trendIndex);
            };
            trendMonitor.ShowTrendEvent = OnDataUpdated;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        { }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            LayoutMonitorPanel();
        }

        /// <summary>
        /// Runs once the data model has a provider. For a running test it first hides the main
        /// window's busy indicator when the window supports one. The display scale is clamped to
        /// the range the model computes from the sampling interval, and the monitor gets the same
        /// limits before Setup and Start.
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e)
        {
            var display = dataModel.GetDisplaySetting();
            var provider = dataModel.GetDataProvider();
            int minScale, maxScale;
            if (dataModel.IsTestRunning())
            {
                var mw = Application.Current.MainWindow as IBusyIndicator;
                if (mw != null)
                {
                    mw.HideProgressIndicator();
                }
            }
            dataModel.CalcMinMaxScale(provider.Interval, dataModel.IsTestFinished(), out minScale, out maxScale);
            dataModel.LimitScale(display, minScale, maxScale);

            trendMonitor.SetMinScale(minScale);
            trendMonitor.SetMaxScale(maxScale);
            trendMonitor.Setup(provider, display, dataModel.IsTestRunning(), dataModel.IsTestFinished());
            trendMonitor.Start();
            trendMonitor.AutoLayout();
            // Unfinished tests switch the monitor to appending mode so that new samples extend the
            // trend; finished tests keep the mode Setup chose.
            if (!dataModel.IsTestFinished())
            {
                trendMonitor.SetUpdateMode(MelviRix.Graph.Trend.UpdateMode.Appending);
            }
        }

        private void OnDataUpdated(object sender, EventArgs e)
        {
            trendMonitor.UpdateData();
        }

        /// <summary>
        /// Copies marks startIndex through endIndex, both inclusive, from the provider into the
        /// monitor. Indices the provider has no mark for are skipped, and nothing is copied when
        /// startIndex is greater than endIndex.
        /// </summary>
        private void OnMarkUpdated(object sender, int startIndex, int endIndex)
        {
            for (int i = startIndex; i <= endIndex; i++)
            {
                DataMark mark = new DataMark();
                if (dataModel.GetDataProvider().GetMark(i, ref mark))
                {
                    trendMonitor.AppendMark(mark);
                }
            }
        }

        private void OnDeviceStatusChanged(object sender, EventArgs e)
        {
            // The monitor list is rebuilt from scratch on every change, in the same order as the
            // data model's list.
            List<MelviRix.Test.Base.DeviceCommStatus> statusList = dataModel.GetDeviceStatus();
            List<MelviRix.WPF.Controls.Monitor.DeviceStatus> monitorStatusList = new List<MelviRix.WPF.Controls.Monitor.DeviceStatus>();
            foreach (var elem in statusList)
            {
                // Each test-side status is added to the monitor list through a cast between
                // the two types (the same values).
                monitorStatusList.Add((MelviRix.WPF.Controls.Monitor.DeviceStatus)elem);
            }
            trendMonitor.UpdateDeviceStatus(monitorStatusList);
        }

        private void OnAlarmStatusChanged(object sender, EventArgs e)
        {
            // The acknowledge control follows AlarmShowHold. Sound plays only while an alarm is
            // held and the application setting enables alarm sound; every other combination stops
            // it.
            trendMonitor.SetAlarmAckEnable(dataModel.AlarmShowHold);

            if (dataModel.AlarmShowHold && dataModel.ServerDataModel.AppSetting.AlarmSound)
            {
                trendMonitor.PlayAlarmSound();
            }
            else
            {
                trendMonitor.StopAlarmSound();
            }
        }

        private void OnEditDisplaySetting(object sender, EventArgs e)
        {
            // Both provider and display setting must exist, otherwise the edit is skipped
            // silently.
            var provider = dataModel.GetDataProvider();
            var display = dataModel.GetDisplaySetting();
            if (provider != null && display != null)
            {
                int activeGroupNo = 0;
                // The dialog edits a clone, so cancelling leaves the live display setting
                // untouched.
                var newDisplay = DisplaySettingHelper.Clone(display);
                var displayPanel = new DisplaySettingPanel(4, 1000, 1);
                var providers = new List<IDataProvider>();
                providers.Add(provider);
                displayPanel.Setup(providers, newDisplay, display.labelMode, activeGroupNo);

                CustomWindow.CustomDialog dialog = new CustomWindow.CustomDialog(
                    Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, displayPanel, ok =>
                    {
                        // The dialog's accept check always returns true, so OK is never refused by
                        // this callback.
                        return true;
                    })
                {
                    Width = 1000, Height = 530
                };
                if (dialog.ShowDialog() == true)
                {
                    // On OK the clone replaces the live setting in the model and the monitor is
                    // set up again. All MarkNum marks, from 0 to MarkNum - 1, are then appended to
                    // it once more.
                    activeGroupNo = displayPanel.ActiveGroupNo;
                    display = newDisplay;
                    dataModel.SetDisplaySetting(display);
                    trendMonitor.Setup(provider, display, dataModel.IsTestRunning(), dataModel.IsTestFinished());
                    OnMarkUpdated(this, 0, (int)provider.MarkNum - 1);
                }
            }
        }


        /// <summary>
        /// Multiplies 100 by how many whole intervals fit into 0.1, then clamps the result to
        /// 100..1000. Interval 0.001 gives 100 * 100 = 10000, clamped to 1000. Interval 1 truncates
        /// to 0 and is raised to 100.
        /// </summary>
        private static int CalcMaxScale(double interval)
        {
            int minScaleV = 100;
            int maxScaleV = 1000;
            int maxScale = minScaleV * (int)(0.1 / interval);
            if (maxScale < minScaleV)
            {
                maxScale = minScaleV;
            }
            if (maxScale > maxScaleV)
            {
                maxScale = maxScaleV;
            }
            return maxScale;
        }

        private void ClearTrendMonitor()
        {
            // Blanks the monitor by setting it up with an empty in-memory provider and a default
            // display, flagged as not running and finished.
            IDataProvider provider = new MemDataProvider();
            DisplaySetting display = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            trendMonitor.Setup(provider, display, false, true);
        }

        private void LayoutMonitorPanel()
        {
            trendMonitor.AutoLayout();
        }

        private void UpdateTestStatus(TestRunStatus status)
        {
            // Created shows only the start tip and hides the title bar and monitor. Every other
            // state shows the monitor instead.
            if (status.GetState() == TestRunStatus.Created)
            {
                labelStartTestTip.Visibility = Visibility.Visible;
                panelTitleBar.Visibility = Visibility.Collapsed;
                monitorPanel.Visibility = Visibility.Collapsed;
            }
            else if (status.GetState() == TestRunStatus.Running ||
                     status.GetState() == TestRunStatus.TestPausing)
            {
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;
                // While running or pausing, SetMode gets false; every later state in the else
                // branch passes true.
                SetMode(false);
                // Alarm acknowledge is disabled on each status change. Mark add and delete both
                // follow the AddMark permission alone.
                trendMonitor.SetAlarmAckEnable(false);
                trendMonitor.SetAppendMarkEnable(CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(CanAppendMark());
            }
            else
            {
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;
                SetMode(true);
                trendMonitor.SetAlarmAckEnable(false);
                trendMonitor.SetAppendMarkEnable(CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(CanAppendMark());
            }
            LayoutMonitorPanel();
        }

        private void SetupDeviceStatusList()
        {
            List<MelviRix.Test.Base.DeviceSetting> deviceList = dataModel.GetDeviceInfo();
            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> monitorDeviceList = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();
            foreach (var elem in deviceList)
            {
                int devType = 0;
                // DeviceType is text. When it does not parse, TryParse leaves devType at 0, and
                // the name and short address are made for type 0.
                int.TryParse(elem.DeviceType, out devType);
                string devName = DeviceHelper.GetDeviceTypeName(devType, elem.Address);
                string devAddr = DeviceHelper.MakeShortAdress(devType, elem.Address);
                monitorDeviceList.Add(new MelviRix.WPF.Controls.Monitor.DeviceInfo()
                {
                    Name = elem.Name,
                    DevType = devName,
                    Address = devAddr,
                    Status = MelviRix.WPF.Controls.Monitor.DeviceStatus.Ready
                });
            }
            trendMonitor.SetupDeviceStatus(monitorDeviceList);
        }

        /// <summary>
        /// Returns true when there is no data model or setting, when there are no groups, or when
        /// every group has zero channels. A single channel in any group makes it false.
        /// </summary>
        private bool IsEmptyGroupChannel()
        {
            bool empty = true;
            if (dataModel != null && dataModel.Setting != null)
            {
                foreach (var elem in dataModel.Setting.Groups)
                {
                    if (elem.Channels.Count > 0)
                    {
                        empty = false;
                        break;
                    }
                }
            }
            return empty;
        }

        private void CheckStopCondition(TestRunStatus status)
        {
            // Only a finish caused by a matched stop condition shows the message; finishes for any
            // other reason stay silent.
            if (status.GetState() == TestRunStatus.Finished &&
                status.GetStopReason() == TestRunStatus.StopConditionMatched)
            {
                MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.Message1005);
            }
        }

        /// <summary>
        /// Both permission checks deny when no user is logged in.
        /// </summary>
        private bool CanAppendMark()
        {
            bool ret = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                ret = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AddMark);
            }
            return ret;
        }

        private bool CanAckAlarm()
        {
            bool ret = false;
            if (dataModel.ServerDataModel.CurrentUser != null)
            {
                ret = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AckAlarm);
            }
            return ret;
        }

        #region IWorkPanel.
        public void SetMode(bool isRealtime)
        {
            trendMonitor.SetMode(isRealtime);
        }

        public void Open()
        {
            // The device list and the blank monitor are set up only when opening succeeds; on an
            // error the panel is left as it was.
            ErrorCode error = dataModel.OpenTest();
            if (error != ErrorCode.NoError)
            {
                MessageDialog.ShowError(Application.Current.MainWindow, error);
            }
            else
            {
                SetupDeviceStatusList();
                ClearTrendMonitor();
            }
        }

        public void Close()
        {
            // The monitor is stopped before the test closes. The layout then goes back to the
            // Created view and the monitor is reset. A statistics dialog that has been created is
            // closed as well.
            trendMonitor.Stop();
            dataModel.CloseTest();
            UpdateTestStatus(TestRunStatus.Created);
            trendMonitor.Reset();
            if (statisticsPanel != null)
            {
                statisticsPanel.CloseDialog();
            }
        }

        /// <summary>
        /// Each call builds a new data model and subscribes this control's handlers to it. Every
        /// other member and monitor callback depends on the dataModel field this sets.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes,
                          WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
            dataModel = new WorkPanelTempUpTestRunnerDataModel(serverDataModel, node, mode);
            dataModel.OnDataProviderReady += new EventHandler(OnDataProviderReady);
            dataModel.OnDataUpdated += new EventHandler(OnDataUpdated);
            dataModel.OnMarkUpdated += new UpdateMarkHandler(OnMarkUpdated);
            dataModel.OnDeviceStatusChanged += new EventHandler(OnDeviceStatusChanged);
            dataModel.OnAlarmStatusChanged += new EventHandler(OnAlarmStatusChanged);
            dataModel.OnStatusChanged += (o, last, last2) =>
            {
                // Status changes are ignored when the test is finished and there is no provider.
                // Otherwise the layout is updated, the stop-condition message may show, and
                // StatusChanged is raised with null arguments.
                if (!dataModel.IsTestFinished() || dataModel.GetDataProvider() != null)
                {
                    UpdateTestStatus(dataModel.TestStatus);
                    CheckStopCondition(dataModel.TestStatus);
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, null);
                    }
                }
            };
            dataModel.OnTestStartTimeout += (o, args) =>
            {
                // When the warning dialog returns false, the test is cancelled through Cancel,
                // which also stops the alarm sound.
                if (!MessageDialog.ShowWarning(Application.Current.MainWindow, WarningCode.Message2017))
                {
                    Cancel();
                }
            };
            this.panelEvent = panelEvent;
            showDataBlockView = !serverDataModel.AppSetting.HideDataLoadProcess;
            labelStartTestTip.Visibility = Visibility.Collapsed;
            // Bindings in the view read from the data model.
            this.DataContext = dataModel;
        }

        public bool IsSupportedNodeType(long nodeType)
        {
            // Only node type 17, subtype TempUpTestSetting and Work mode are accepted by this
            // panel.
            return (nodeType == 17);
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Work;
        }

        public bool IsSupportedSubType(string subType)
        {
            return (subType == "TempUpTestSetting");
        }

        public bool CanClose()
        {
            return true;
        }
        #endregion

        #region ITestRunner.
        public TestRunStatus GetStatus()
        {
            return dataModel.TestStatus;
        }

        public EventHandler StatusChanged { get; set; }

        public EventHandler AutoStartNext { get; set; }

        public ErrorCode Start()
        {
            ErrorCode ret = ErrorCode.NoError;
            // The monitor is blanked even when the start is then refused. A setting without any
            // channel returns Message3036 and never calls StartTest.
            ClearTrendMonitor();
            if (!IsEmptyGroupChannel())
            {
                ret = dataModel.StartTest();
            }
            else
            {
                ret = ErrorCode.Message3036;
            }
            return ret;
        }

        public ErrorCode Stop()
        {
            trendMonitor.StopAlarmSound();
            // The alarm sound is silenced and the monitor's maximum scale is raised to 10000
            // before the data model stops the test.
            trendMonitor.SetMaxScale(10000);
            return dataModel.StopTest();
        }

        public ErrorCode Pause()
        {
            trendMonitor.StopAlarmSound();
            return dataModel.PauseTest();
        }

        public ErrorCode Resume()
        {
            ErrorCode ret = ErrorCode.NoError;
            // Resume uses the same empty-channel check as Start but leaves the monitor as it is.
            if (!IsEmptyGroupChannel())
            {
                ret = dataModel.ResumeTest();
            }
            else
            {
                ret = ErrorCode.Message3036;
            }
            return ret;
        }

        public bool CanPause()
        {
            return true;
        }

        public ErrorCode Cancel()
        {
            trendMonitor.StopAlarmSound();
            ErrorCode ret = ErrorCode.NoError;
            // A running test is cancelled; in any other state the test is reset instead.
            if (dataModel.IsTestRunning())
            {
                ret = dataModel.CancelTest();
            }
            else
            {
                ret = dataModel.ResetTest();
            }
            return ret;
        }
        #endregion

        #region IExportData.
        public void ExportBinary(string path)
        {
            dataModel.ExportBinary(path);
        }

        public void ExportCSV(CSVExportSetting csvSetting)
        {
            // Exports only when the monitor reports a selected range, capped at the process data
            // capacity. The skip and step counts come from the CSV setting itself.
            int totalMaxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            long start, end;
            if (trendMonitor.GetSelectedDataRange(out start, out end, totalMaxDataNum))
            {
                dataModel.ExportCSV(csvSetting, start, end, csvSetting.skipDataNum, csvSetting.stepDataNum);
            }
        }
        #endregion

        #region IGraphicData.
        public void MakeStatistic()
        {
            dataModel.ExecStatistic();
        }

        public void ExportImage(string path = "")
        {
            // An empty path falls back to the work folder combined with the file name the test
            // setting builds.
            if (path == "")
            {
                path = Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
            }
            //全部数据块加载
            dataModel.LoadAllDataBlock(null);

            // The global ChannelNoConvertor is swapped for one that labels tags by this test's
            // devices and is put back after saving. Other users of TagInfoUtility then get their
            // own labels again.
            var convertor = TagInfoUtility.ChannelNoConvertor;
            var devices = dataModel.GetDeviceInfo();
            TagInfoUtility.ChannelNoConvertor = (tag) =>
            {
                int devIndex = tag.devIndex;
                string devName = "";
                // A devIndex outside the device list gives an empty name, so the label becomes the
                // channel label alone.
                if (devIndex >= 0 && devIndex < devices.Count)
                {
                    devName = devices[devIndex].Name;
                }
                // The device channel number is used when it is positive; otherwise the label is
                // made from the channel info number.
                string chLabel = MelviRix.Test.Base.ChannelLabelMaker.MakeDevChannelLabel((uint)(tag.devChNo > 0 ? tag.devChNo : tag.channelInfo.no));
                string tagLabel = "";
                if (!string.IsNullOrEmpty(devName))
                {
                    tagLabel = devName + " " + chLabel;
                }
                else
                {
                    tagLabel = chLabel;
                }
                return tagLabel;
            };

            // Trend images are rendered at 1280 by 768.
            trendMonitor.SaveTrendImages(path, 1280, 768);

            TagInfoUtility.ChannelNoConvertor = convertor;
        }

        public void MakeReportData(JToken obj, SystemData sysData)
        {
            dataModel.GenerateReport(sysData, obj);
        }
        #endregion

        #region IDataAccess.
        public string GetDataFolder()
        {
            return dataModel.WorkFolder;
        }

        public TestSetting GetTestSetting()
        {
            return dataModel.Setting;
        }

        public DisplaySetting GetDispSetting()
        {
            return dataModel.GetDisplaySetting();
        }

        public IDataProvider GetDataProvider()
        {
            return dataModel.GetDataProvider();
        }
        #endregion

        #region IGraphicDataAccess.
        public bool CanMakeStatistic()
        {
            return true;
        }

        public bool CanExportCSV()
        {
            return true;
        }

        public bool CanExportBinary()
        {
            return true;
        }

        public void MakeRangeMath()
        {
            int totalMaxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            // The statistics panel is created on first use and kept afterwards.
            if (statisticsPanel == null)
            {
                statisticsPanel = new WDataStatisticsPanel(dataModel.ServerDataModel.ProductMode == "ToiletCover");
                // Its recalculate handler disables the panel while statistics for the focused
                // trend and selected range are computed, then fills the panel and enables it
                // again.
                statisticsPanel.ReCalculateEvent += new EventHandler((sender, args) =>
                {
                    long start, end;
                    if (trendMonitor.GetSelectedDataRange(out start, out end, totalMaxDataNum))
                    {
                        int trendIndex = trendMonitor.FocusTrendIndex;
                        statisticsPanel.IsEnabled = false;
                        dataModel.GenerateStatistic(trendIndex, start, end, results =>
                        {
                            var display = dataModel.GetDisplaySetting();
                            statisticsPanel.Setup(results, display.labelMode, display.timeMode);
                            statisticsPanel.IsEnabled = true;
                        });
                    }
                });
            }
            // When the panel is hidden, a dialog is built once results arrive. Its width is 580
            // per valid result, e.g. 3 valid results give 1740. When the panel is visible, it
            // simply recalculates in place.
            if (!statisticsPanel.IsVisible)
            {
                long start, end;
                if (trendMonitor.GetSelectedDataRange(out start, out end, totalMaxDataNum))
                {
                    int trendIndex = trendMonitor.FocusTrendIndex;
                    dataModel.GenerateStatistic(trendIndex, start, end, results =>
                    {
                        var dialog = new CustomWindow.CustomResizableDialog(Application.Current.MainWindow, Resource.IDS_Statistic, false, statisticsPanel)
                        {
                            Width = MultiIntervalStatisticPanel.CalcValidResultNum(results) * 580,
                            Height = 400
                        };
                        dialog.CloseButtonVisible = Visibility.Collapsed;
                        statisticsPanel.Dialog = dialog;
                        dialog.Show();

                        var display = dataModel.GetDisplaySetting();
                        statisticsPanel.Setup(results, display.labelMode, display.timeMode);
                    });
                }
            }
            else
            {
                statisticsPanel.Calculate();
            }
            // The panel is brought to the front only once a dialog has been attached to it.
            if (statisticsPanel.Dialog != null)
            {
                statisticsPanel.BringToFront();
            }
        }

        public bool CanMakeRangeMath()
        {
            return true;
        }

        public bool CanMakeReport()
        {
            return true;
        }

        public void ExportTrendImage(string path, bool cursorRange)
        {
            int totalMaxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            long start, end;
            if (trendMonitor.GetSelectedDataRange(out start, out end, totalMaxDataNum))
            {
                // The selected cursor range is normalised before the data model runs the drawing
                // action over it. The bitmap is saved only when the monitor produced one.
                MelviRix.Monitor.CursorHelper.CheckCursor(ref start, ref end);
                dataModel.ExecAllDataAction(start, end, () =>
                {
                    var bmp = trendMonitor.MakeTrendBmp(cursorRange);
                    if (bmp != null)
                    {
                        bmp.Save(path);
                    }
                }, 0);
            }
        }
        #endregion
    }

}
