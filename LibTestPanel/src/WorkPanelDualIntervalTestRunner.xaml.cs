/*
 * Runs a test that records two data streams, shows them in two linked trend monitors (trendMonitor
 * for the main provider, dualTrendMonitor for the dual provider) and grades each row of a result
 * grid against an editable formula. Setup builds the data model and subscribes to its events, and
 * Open loads the test, resets both monitors to an empty provider and compiles the test script.
 * Each provider-ready event then configures its own monitor. The constructor routes mark, alarm,
 * range and cursor events from both monitors back into the one data model. Mark ownership is kept
 * apart by group masks 1 and 2, and cursors are synced between monitors by converting data numbers
 * through timestamps. Start, Stop and Cancel drive the run, Stop grades and saves results before
 * stopping, and the exports read the cursor range of both monitors.
 */
using CustomWindow;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Graph.Trend;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.Test.Logic.CustomFormula;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelviRix.Test.Panel {
    /// <summary>
    ///  常规分段测试（为舒适性测试开发的面板）
    /// </summary>
    public partial class WorkPanelDualIntervalTestRunner : UserControl, IWorkPanel, ITestRunner {
        /// <summary>
        /// Group mask stamped on marks created in the main monitor; OnMarkUpdated sends stored
        /// marks carrying exactly this mask to trendMonitor.
        /// </summary>
        private const long TrendGroupMask = 1L;
        /// <summary>
        /// Group mask stamped on marks created in the dual monitor; OnMarkUpdated rewrites it to
        /// TrendGroupMask before appending such a mark to dualTrendMonitor, and the dual
        /// MarkValueChanged handler writes it back before saving.
        /// </summary>
        private const long DualTrendGroupMask = 2L;

        /// <summary>
        /// Created in Setup and dereferenced by nearly every handler and interface member, so Setup
        /// has to run before Open, Start or any monitor callback fires.
        /// </summary>
        private WorkPanelDualIntervalTestRunnerDataModel dataModel;
        /// <summary>
        /// Handler passed to Setup; it is stored here and is not invoked anywhere in this class.
        /// </summary>
        private PanelEventHandler panelEvent;
        /// <summary>
        /// Built on the first MakeRangeMath call and reused afterwards; Close only closes its
        /// dialog and leaves this reference in place.
        /// </summary>
        private WDataStatisticsPanel statisticsPanel;
        /// <summary>
        /// Most recent script message dialog; Stop and Cancel hide it when one has been shown.
        /// </summary>
        private ScriptMessageDialog messageDialog;

        /// <summary>
        /// Set to the local clock each time Start runs, whether or not the test actually started.
        /// </summary>
        private DateTime testStartTime = DateTime.MinValue;

        /// <summary>
        /// Wires both monitors' callbacks. The two sets of handlers mirror each other and differ
        /// only in the group mask they stamp, the block loader they call and which monitor they
        /// resize or sync. The delegates read dataModel only when they fire, so it may still be
        /// null while the constructor runs.
        /// </summary>
        public WorkPanelDualIntervalTestRunner() {
            InitializeComponent();

            panelEvent = null;
            StatusChanged = null;

            // setup trend monitor
            trendMonitor.AppendMarkEvent = delegate (object s, int monitorGroupNo, long dataNo, long groupMask, string mark) {
                DataMark afterMark;
                // The groupMask argument supplied by the monitor is ignored and TrendGroupMask is
                // used instead, which ties the new mark to the main stream. The mark returned in
                // afterMark is discarded.
                ErrorCode errorCode = dataModel.AddMark(dataNo, mark, out afterMark, TrendGroupMask);
                if (errorCode != MelviRix.Message.ErrorCode.INFO_NoError)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
                }
            };

            trendMonitor.DeleteMarkEvent = delegate (object s, int monitorGroupNo, int groupNo, long start, long end) {
                // Removes stored marks in [start, end] for this monitor's mask. The drawn mark is
                // deleted only when the model reports success, so the display never drops a mark
                // that is still stored.
                ErrorCode errorCode = dataModel.RemoveMark(TrendGroupMask, start, end);
                if (errorCode == ErrorCode.INFO_NoError)
                {
                    trendMonitor.DeleteMark(monitorGroupNo, 0, start, end);
                }
            };

            trendMonitor.MarkValueChanged = delegate (object s, EventArgs e) {
                MarkBase mark = s as MarkBase;
                if (mark != null) {
                    // Main-monitor marks are saved with whatever mask GetDataMark returns. The
                    // dual handler below, by contrast, forces its mask back to 2.
                    dataModel.UpdateMark(mark.GetDataMark());
                }
            };

            trendMonitor.AlarmAckEvent = delegate (object s, EventArgs args) {
                // Acknowledgement needs the AckAlarm permission. Clearing AlarmShowHold before
                // calling OnAlarmStatusChanged makes that method disable the ack button and stop
                // the alarm sound on both monitors.
                if (CanAckAlarm()) {
                    dataModel.AckAlarm();
                    dataModel.AlarmShowHold = false;
                    OnAlarmStatusChanged(s, args);
                }
            };

            trendMonitor.DetailSettingEvent = delegate (object s, EventArgs args) {
                // Both monitors open the same display setting dialog, which edits the combined
                // setting for the two streams.
                OnEditDisplaySetting(s, args);
            };

            trendMonitor.RangeChangedEvent = delegate (object sender, long rangeA, long rangeB, int trendIndex) {
                // Loads the newly visible block asynchronously, and only then redraws one data
                // number past each edge (a range of 100..200 is drawn as 99..201). The cursor
                // readout is refreshed only when both cursors are placed, meaning neither is
                // negative.
                dataModel.LoadDataBlockAsync(rangeA, rangeB, delegate () {
                    trendMonitor.DrawAlarmAndData((WTrendControl)sender, rangeA - 1, rangeB + 1);

                    long cursorA;
                    long cursorB;
                    trendMonitor.GetCursor(out cursorA, out cursorB);
                    if (cursorA >= 0 && cursorB >= 0) {
                        trendMonitor.UpdateStatusCursor(cursorA, cursorB);
                    }
                }, trendIndex);
            };

            // Reuses the same handler the model raises for new data, so a show request simply
            // redraws with the latest data.
            trendMonitor.ShowTrendEvent = OnDataUpdated;

            // Keeps the dual monitor's cursors on the same instants as the main monitor's. Each
            // main data number is turned into a timestamp by the main provider and back into a
            // data number by the dual provider. For example, if the dual origin is number 0 at
            // 10:00:00 with a 0.5 s interval, a main cursor at 10:00:03 maps to dual number 6.
            trendMonitor.CursorChangedEvent = delegate (object s, long cursorA, long cursorB) {
                IDataProvider trendProvider = trendMonitor.GetDataProvider();
                IDataProvider wTrendProvider = dualTrendMonitor.GetDataProvider();

                if (trendProvider != null &&
                    wTrendProvider != null &&
                    trendProvider.Tags != null &&
                    wTrendProvider.Tags != null &&
                    cursorA >= 0 && cursorB >= 0) {

                    DateTime time1 = ConvertDataNoToTime(trendProvider, cursorA);
                    DateTime time2 = ConvertDataNoToTime(trendProvider, cursorB);

                    long newCursorA = ConvertDataTimeToNo(wTrendProvider, time1);
                    long newCursorB = ConvertDataTimeToNo(wTrendProvider, time2);

                    long wTrendCursorA;
                    long wTrendCursorB;
                    dualTrendMonitor.GetCursor(out wTrendCursorA, out wTrendCursorB);

                    // A mapped cursor that is negative (for example -1 when conversion is not
                    // possible) or at or beyond the dual provider's NextNo leaves the dual cursors
                    // untouched. Both cursors have to be in range for either to move.
                    if (newCursorA >= 0 && newCursorA < wTrendProvider.NextNo &&
                        newCursorB >= 0 && newCursorB < wTrendProvider.NextNo) {

                        // Skipped when the dual cursors already sit on the mapped positions.
                        if (newCursorA != wTrendCursorA || newCursorB != wTrendCursorB) {
                            dualTrendMonitor.UpdateCursor(newCursorA, newCursorB);
                        }

                    }
                }
            };

            trendMonitor.MaxWindowEvent = delegate (object s, EventArgs e) {
                // Maximizing the main monitor collapses the dual monitor's grid row to zero
                // pixels, and restoring gives it back one star share of the height.
                rdDualTrendMonitor.Height = new GridLength(0, GridUnitType.Pixel);
            };

            trendMonitor.RestoreWindowEvent = delegate (object s, EventArgs e) {
                rdDualTrendMonitor.Height = new GridLength(1, GridUnitType.Star);
            };

            // setup dual trend monitor (wave trend monitor)
            dualTrendMonitor.AppendMarkEvent = delegate (object s, int monitorGroupNo, long dataNo, long groupMask, string mark) {
                DataMark afterMark;
                // Same as the main handler, but the mark is stored under DualTrendGroupMask so
                // OnMarkUpdated can route it back to this monitor.
                ErrorCode errorCode = dataModel.AddMark(dataNo, mark, out afterMark, DualTrendGroupMask);
                if (errorCode != MelviRix.Message.ErrorCode.INFO_NoError)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, errorCode);
                }
            };

            dualTrendMonitor.DeleteMarkEvent = delegate (object s, int monitorGroupNo, int groupNo, long start, long end) {
                // Removes only dual-stream marks in [start, end], and erases the drawn mark only
                // after the model reports success.
                ErrorCode errorCode = dataModel.RemoveMark(DualTrendGroupMask, start, end);
                if (errorCode == ErrorCode.INFO_NoError)
                {
                    dualTrendMonitor.DeleteMark(monitorGroupNo, 0, start, end);
                }
            };

            dualTrendMonitor.MarkValueChanged = delegate (object s, EventArgs e) {
                MarkBase mark = s as MarkBase;
                if (mark != null) {
                    DataMark m = mark.GetDataMark();
                    // Marks shown in this monitor were rewritten to TrendGroupMask by
                    // OnMarkUpdated. Restoring DualTrendGroupMask here keeps the edited mark with
                    // the dual stream, so it is not reassigned to the main monitor on the next
                    // replay.
                    m.groupMask = DualTrendGroupMask;
                    dataModel.UpdateMark(m);
                }
            };

            dualTrendMonitor.AlarmAckEvent = delegate (object s, EventArgs args) {
                // Same acknowledgement path as the main monitor, so acknowledging from either
                // monitor clears the hold and updates both.
                if (CanAckAlarm()) {
                    dataModel.AckAlarm();
                    dataModel.AlarmShowHold = false;
                    OnAlarmStatusChanged(s, args);
                }
            };

            dualTrendMonitor.DetailSettingEvent = delegate (object s, EventArgs args) {
                OnEditDisplaySetting(s, args);
            };

            dualTrendMonitor.RangeChangedEvent = delegate (object sender, long rangeA, long rangeB, int trendIndex) {
                // Dual counterpart of the main range handler. It loads through
                // LoadDualDataBlockAsync and redraws one data number beyond each edge once the
                // block has arrived.
                dataModel.LoadDualDataBlockAsync(rangeA, rangeB, delegate () {
                    dualTrendMonitor.DrawAlarmAndData((WTrendControl)sender, rangeA - 1, rangeB + 1);

                    long cursorA;
                    long cursorB;
                    dualTrendMonitor.GetCursor(out cursorA, out cursorB);
                    if (cursorA >= 0 && cursorB >= 0) {
                        dualTrendMonitor.UpdateStatusCursor(cursorA, cursorB);
                    }

                }, trendIndex);
            };

            // Show requests on the dual monitor redraw it with its latest data.
            dualTrendMonitor.ShowTrendEvent = OnDualDataUpdated;

            // Reverse of the main cursor sync. Dual data numbers become timestamps through the
            // dual provider and are mapped to main data numbers, which are applied only when both
            // fall in [0, NextNo) of the main provider and differ from its current cursors.
            dualTrendMonitor.CursorChangedEvent = delegate (object s, long cursorA, long cursorB) {
                IDataProvider trendProvider = trendMonitor.GetDataProvider();
                IDataProvider wTrendProvider = dualTrendMonitor.GetDataProvider();

                if (trendProvider != null &&
                    wTrendProvider != null &&
                    trendProvider.Tags != null &&
                    wTrendProvider.Tags != null &&
                    cursorA >= 0 && cursorB >= 0) {

                    DateTime time1 = ConvertDataNoToTime(wTrendProvider, cursorA);
                    DateTime time2 = ConvertDataNoToTime(wTrendProvider, cursorB);

                    long newCursorA = ConvertDataTimeToNo(trendProvider, time1);
                    long newCursorB = ConvertDataTimeToNo(trendProvider, time2);

                    long trendCursorA;
                    long trendCursorB;
                    trendMonitor.GetCursor(out trendCursorA, out trendCursorB);

                    if (newCursorA >= 0 && newCursorA < trendProvider.NextNo &&
                        newCursorB >= 0 && newCursorB < trendProvider.NextNo) {

                        if (newCursorA != trendCursorA || newCursorB != trendCursorB) {
                            trendMonitor.UpdateCursor(newCursorA, newCursorB);
                        }

                    }
                }
            };

            dualTrendMonitor.MaxWindowEvent = delegate (object s, EventArgs e) {
                // Maximizing the dual monitor collapses the main monitor's row, and restoring it
                // gives that row one star share again.
                rdTrendMonitor.Height = new GridLength(0, GridUnitType.Pixel);
            };

            dualTrendMonitor.RestoreWindowEvent = delegate (object s, EventArgs e) {
                rdTrendMonitor.Height = new GridLength(1, GridUnitType.Star);
            };
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {

        }

        /// <summary>
        /// Both monitors re-run their automatic layout whenever the panel is resized.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e) {
            LayoutMonitorPanel();
        }

        /// <summary>
        /// Configures the main monitor once the model's main provider is ready. While a test runs,
        /// it first hides the main window's busy indicator, but only if that window implements
        /// IBusyIndicator. The combined display setting is split into the two per-monitor settings,
        /// and only the main one is used here. Its scale is clamped to bounds derived from the main
        /// provider's interval and whether the test is finished.
        /// </summary>
        private void OnDataProviderReady(object sender, EventArgs e) {
            if (dataModel.IsTestRunning()) {
                IBusyIndicator busyIndicator = Application.Current.MainWindow as IBusyIndicator;
                if (busyIndicator != null) {
                    busyIndicator.HideProgressIndicator();
                }
            }

            DisplaySetting displaySetting = dataModel.GetDisplaySetting();
            DisplaySetting trendDisplaySetting;
            DisplaySetting dualTrendDisplaySetting;
            dataModel.MakeDualDisplaySetting(displaySetting, out trendDisplaySetting, out dualTrendDisplaySetting);

            int maxScale;
            int minScale;
            IDataProvider provider = dataModel.GetDataProvider();
            dataModel.CalcMinMaxScale(provider.Interval, dataModel.IsTestFinished(), out minScale, out maxScale);
            dataModel.LimitScale(trendDisplaySetting, minScale, maxScale);

            // read display config
            GroupMonitorType displayType = GroupMonitorType.Single_4To1;
            // The app setting GroupMonitorType overrides the Single_4To1 default only when it
            // parses as an integer. Any integer is cast, including one that matches no enum
            // member, and such a value falls through to Group_Merge below.
            string displayTypeStr = ConfigurationManager.AppSettings["GroupMonitorType"];
            if (!string.IsNullOrEmpty(displayTypeStr)) {
                int value = 0;
                if (Int32.TryParse(displayTypeStr, out value)) {
                    displayType = (GroupMonitorType)value;
                }
            }

            int trendMonitorDisplayType = (int)TrendDisplayType.Group;
            if (displayType == GroupMonitorType.Single) {
                trendMonitorDisplayType = (int)TrendDisplayType.Single;
            } else if (displayType == GroupMonitorType.Single_4To1) {
                trendMonitorDisplayType = (int)TrendDisplayType.Group;
            } else {
                trendMonitorDisplayType = (int)TrendDisplayType.Group_Merge;
            }

            // Setup gets the running and finished flags before Start. Dynamic updating is switched
            // on only for an unfinished test, so a finished test is shown statically.
            trendMonitor.Setup(provider, trendDisplaySetting, dataModel.IsTestRunning(), dataModel.IsTestFinished(), trendMonitorDisplayType);
            trendMonitor.SetMinScale(minScale);
            trendMonitor.SetMaxScale(maxScale);
            trendMonitor.Start();
            trendMonitor.AutoLayout();

            if (!dataModel.IsTestFinished()) {
                trendMonitor.SetUpdateMode(UpdateMode.Dynamic_Normal);
            }
        }

        private void OnDataUpdated(object sender, EventArgs e) {
            trendMonitor.UpdateData();
        }

        /// <summary>
        /// Dual counterpart of OnDataProviderReady. It clamps the dual setting using the dual
        /// provider's interval, reads the same GroupMonitorType setting and does not touch the busy
        /// indicator.
        /// </summary>
        private void OnDualDataProviderReady(object sender, EventArgs e) {
            DisplaySetting displaySetting = dataModel.GetDisplaySetting();
            DisplaySetting trendDisplaySetting;
            DisplaySetting dualTrendDisplaySetting;
            dataModel.MakeDualDisplaySetting(displaySetting, out trendDisplaySetting, out dualTrendDisplaySetting);

            IDataProvider dualProvider = dataModel.GetDualDataProvider();
            int maxScale;
            int minScale;
            dataModel.CalcMinMaxScale(dualProvider.Interval, dataModel.IsTestFinished(), out minScale, out maxScale);
            dataModel.LimitScale(dualTrendDisplaySetting, minScale, maxScale);

            // read display config
            GroupMonitorType displayType = GroupMonitorType.Single_4To1;
            string displayTypeStr = ConfigurationManager.AppSettings["GroupMonitorType"];
            if (!string.IsNullOrEmpty(displayTypeStr)) {
                int value = 0;
                if (Int32.TryParse(displayTypeStr, out value)) {
                    displayType = (GroupMonitorType)value;
                }
            }

            int trendMonitorDisplayType = (int)TrendDisplayType.Group;
            if (displayType == GroupMonitorType.Single) {
                trendMonitorDisplayType = (int)TrendDisplayType.Single;
            } else if (displayType == GroupMonitorType.Single_4To1) {
                trendMonitorDisplayType = (int)TrendDisplayType.Group;
            } else {
                trendMonitorDisplayType = (int)TrendDisplayType.Group_Merge;
            }

            dualTrendMonitor.Setup(dualProvider, dualTrendDisplaySetting, dataModel.IsTestRunning(), dataModel.IsTestFinished(), trendMonitorDisplayType);
            dualTrendMonitor.SetMinScale(minScale);
            dualTrendMonitor.SetMaxScale(maxScale);
            dualTrendMonitor.Start();
            dualTrendMonitor.AutoLayout();

            if (!dataModel.IsTestFinished()) {
                dualTrendMonitor.SetUpdateMode(UpdateMode.Dynamic_Normal);
            }
        }

        private void OnDualDataUpdated(object sender, EventArgs e) {
            dualTrendMonitor.UpdateData();
        }

        /// <summary>
        /// Replays stored marks from startIndex to endIndex inclusive, all read from the main
        /// provider, which holds the marks of both streams. A mark with mask 1 goes to trendMonitor
        /// and one with mask 2 goes to dualTrendMonitor relabelled as mask 1. A mark with any other
        /// mask, or one GetMark cannot read, is skipped. An endIndex below startIndex, such as -1
        /// when there are no marks, does nothing.
        /// </summary>
        private void OnMarkUpdated(object sender, int startIndex, int endIndex) {
            for (int i = startIndex; i <= endIndex; i++) {
                DataMark mark = new DataMark();
                if (dataModel.GetDataProvider().GetMark(i, ref mark)) {
                    if (mark.groupMask == TrendGroupMask) {
                        trendMonitor.AppendMark(mark);
                    } else if (mark.groupMask == DualTrendGroupMask) {
                        mark.groupMask = TrendGroupMask;
                        dualTrendMonitor.AppendMark(mark);
                    }
                }
            }
        }

        /// <summary>
        /// Converts each device status by explicit cast into the monitor control's DeviceStatus
        /// type and gives the same list to both monitors.
        /// </summary>
        private void OnDeviceStatusChanged(object sender, EventArgs e) {
            List<DeviceCommStatus> devStatus = dataModel.GetDeviceStatus();
            List<MelviRix.WPF.Controls.Monitor.DeviceStatus> deviceStatus = new List<MelviRix.WPF.Controls.Monitor.DeviceStatus>();
            foreach (DeviceCommStatus status in devStatus) {
                deviceStatus.Add((MelviRix.WPF.Controls.Monitor.DeviceStatus)status);
            }

            trendMonitor.UpdateDeviceStatus(deviceStatus);
            dualTrendMonitor.UpdateDeviceStatus(deviceStatus);
        }

        /// <summary>
        /// On both monitors the ack button is enabled exactly while AlarmShowHold is set. The alarm
        /// sound plays only when the hold is set and the AlarmSound app setting is on, and is
        /// stopped otherwise.
        /// </summary>
        private void OnAlarmStatusChanged(object sender, EventArgs e) {
            trendMonitor.SetAlarmAckEnable(dataModel.AlarmShowHold);
            if (dataModel.AlarmShowHold && dataModel.ServerDataModel.AppSetting.AlarmSound) {
                trendMonitor.PlayAlarmSound();
            } else {
                trendMonitor.StopAlarmSound();
            }

            dualTrendMonitor.SetAlarmAckEnable(dataModel.AlarmShowHold);
            if (dataModel.AlarmShowHold && dataModel.ServerDataModel.AppSetting.AlarmSound) {
                dualTrendMonitor.PlayAlarmSound();
            } else {
                dualTrendMonitor.StopAlarmSound();
            }
        }
        
        /// <summary>
        /// Does nothing unless both providers and the display setting are available. The dialog
        /// edits a clone, so Cancel leaves the active setting untouched. On OK the clone is stored
        /// in the model, split again for each monitor, and both monitors are set up with it before
        /// every stored mark is replayed.
        /// </summary>
        private void OnEditDisplaySetting(object sender, EventArgs e) {
            IDataProvider trendProvider = dataModel.GetDataProvider();
            IDataProvider dualTrendProvider = dataModel.GetDualDataProvider();
            DisplaySetting displaySetting = dataModel.GetDisplaySetting();

            if (trendProvider != null && displaySetting != null && dualTrendProvider != null) {
                int groupNoIndex = 0;                                                                                                                                       // 当前选中的组编号
                DisplaySetting clonedDisplaySetting = DisplaySettingHelper.Clone(displaySetting);

                DisplaySettingPanel panel = new DisplaySettingPanel(2, 1000, 1);   // 定义用户配置界面
                // The providers are listed main first, dual second. SelectTagInMonitorGroup
                // depends on this order when it picks the tag source for a group.
                panel.Setup(new List<IDataProvider>() { trendProvider, dualTrendProvider },
                            clonedDisplaySetting,
                            displaySetting.labelMode,
                            groupNoIndex,
                            true,
                            SelectTagInMonitorGroup);

                // The validation delegate always returns true, so OK is accepted without further
                // checks.
                CustomDialog dlg = new CustomDialog(Application.Current.MainWindow, Resource.IDS_DisplaySetting, true, panel, delegate (object s) { return true; }) { Width = 1000, Height = 530 };
                bool? exitCode = dlg.ShowDialog();

                if (exitCode != null && exitCode == true) {
                    // The chosen active group is read into a local here and is not used
                    // afterwards.
                    groupNoIndex = panel.ActiveGroupNo;
                    displaySetting = clonedDisplaySetting;

                    dataModel.SetDisplaySetting(displaySetting);

                    DisplaySetting trendDisplaySetting;
                    DisplaySetting dualTrendDisplaySetting;
                    dataModel.MakeDualDisplaySetting(displaySetting, out trendDisplaySetting, out dualTrendDisplaySetting);
                    trendMonitor.Setup(trendProvider, trendDisplaySetting, dataModel.IsTestRunning(), dataModel.IsTestFinished(), -1);
                    dualTrendMonitor.Setup(dualTrendProvider, dualTrendDisplaySetting, dataModel.IsTestRunning(), dataModel.IsTestFinished(), -1);
                    OnMarkUpdated(this, 0, trendProvider.MarkNum - 1);
                }
            }
        }
        /// <summary>
        /// Tag picker callback for the display setting dialog. Group 0 lists tags from providers[0]
        /// and any other group from providers[1], so at least two providers are needed whenever
        /// groupNo is not 0. On OK it returns the picked tag, or an empty list if none was picked.
        /// On cancel it returns the previously selected tag, or an empty list if that is null.
        /// </summary>
        public static List<TagInfo> SelectTagInMonitorGroup(List<IDataProvider> providers, TagInfo selectedTag, LabelMode mode, int groupNo, GetTagGroupNameHandler groupTypeFunc = null, bool reused = false) {
            List<IDataProvider> parameterProviders = new List<IDataProvider>();
            if (groupNo == 0) {
                parameterProviders.Add(providers[0]);
            } else {
                parameterProviders.Add(providers[1]);
            }

            TagSelectPanel panel = new TagSelectPanel(parameterProviders, selectedTag, mode);
            CustomDialog dlg = new CustomDialog(Application.Current.MainWindow, Resource.IDS_Channel, false, panel, null) { Width = 520, Height = 400 };
            panel.SetOwner(dlg);

            List<TagInfo> selectedTags = new List<TagInfo>();
            bool? exitCode = dlg.ShowDialog();

            if (exitCode != null && exitCode == true) {
                if (panel.selectedTag != null) {
                    selectedTags.Add(panel.selectedTag);
                }
            } else if (selectedTag != null) {
                selectedTags.Add(selectedTag);
            }

            return selectedTags;
        }

        /// <summary>
        /// Edits the formula of the grid row that contains the clicked button. On OK both the
        /// condition and its expression text are stored, with an empty string when the condition is
        /// null. The row is graded again and reselected whether or not the dialog was confirmed.
        /// </summary>
        private void btFormula_Click(object sender, RoutedEventArgs e) {
            DataGridRow row = GetParentObject<DataGridRow>((Button)sender);

            TestMetricItem item = (TestMetricItem)row.Item;
            WFormulaPanel panel = new WFormulaPanel();
            panel.SetupFormulaPanel(item.TestCheckCondition);
            string titleText = Resource.IDS_EditFormula;

            CustomDialog inputDlg = new CustomDialog(Application.Current.MainWindow, titleText, true, panel, null) { Width = 670, Height = 380 };
            bool? exitCode = inputDlg.ShowDialog();                                                 // 编辑参数

            // True only when the dialog returned true; null and false both count as cancelled.
            if (exitCode.GetValueOrDefault() == true && exitCode.HasValue) {
                item.TestCheckCondition = panel.GetCurrentFormula();
                item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty;
            }

            TestMetricItem selItem = (TestMetricItem)row.Item;
            UpdateResult(selItem);
            dataGridResult.SelectedItem = selItem;
        }

        /// <summary>
        /// Copies one formula to many rows. With nothing selected, the first row of the data source
        /// is the source and every other row is overwritten. With a selection, the first entry of
        /// SelectedItems is the source and the rest of the selection is overwritten. Each target
        /// receives formula.Copy() and its expression text, or null and an empty string when the
        /// source has no formula. Each target is then graded again.
        /// </summary>
        private void btBatchCopy_Click(object sender, RoutedEventArgs e) {
            IFormula formula = null;

            // Both branches start copying at index 1, so the source row itself is never graded
            // here. An empty data source does nothing.
            if (dataGridResult.SelectedItem == null) {
                // select all summary items
                if (dataModel.DISetting.dataSource.Count > 0) {
                    formula = dataModel.DISetting.dataSource[0].TestCheckCondition;

                    for (int i = 1; i < dataModel.DISetting.dataSource.Count; i++) {
                        dataModel.DISetting.dataSource[i].TestFormula = formula != null ? formula.FormulaExpression : string.Empty;
                        dataModel.DISetting.dataSource[i].TestCheckCondition = formula != null ? formula.Copy() : null;
                        UpdateResult(dataModel.DISetting.dataSource[i]);
                    }
                }
            } else {
                // apply to selected summary items
                TestMetricItem[] items = new TestMetricItem[dataGridResult.SelectedItems.Count];
                dataGridResult.SelectedItems.CopyTo(items, 0);
                formula = items[0].TestCheckCondition;

                for (int i = 1; i < items.Count(); i++) {
                    items[i].TestCheckCondition = formula != null ? formula.Copy() : null;
                    items[i].TestFormula = formula != null ? formula.FormulaExpression : string.Empty;
                    UpdateResult(items[i]);
                }
            }
        }

        /// <summary>
        /// Grades the row again when its formula text box loses focus. Stop moves the focus away on
        /// purpose so this fires for a box still being edited.
        /// </summary>
        private void tbFormula_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            DataGridRow row = GetParentObject<DataGridRow>((TextBox)sender);
            TestMetricItem item = (TestMetricItem)row.Item;
            UpdateResult(item);
        }

        /// <summary>
        /// Errors from saving the setting are shown with this control's Name as context, and
        /// nothing else happens on failure.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e) {
            ErrorCode result = TryUpdateSetting();
            if (result != ErrorCode.INFO_NoError) {
                MessageDialog.ShowError(Application.Current.MainWindow, result, this.Name);
            }
        }

        /// <summary>
        /// Walks up the visual tree starting at obj's parent, so obj itself is never matched.
        /// Returns the first ancestor of type T, or null when the root is reached without a match.
        /// </summary>
        private T GetParentObject<T>(DependencyObject obj) where T : FrameworkElement {
            DependencyObject parentObject = System.Windows.Media.VisualTreeHelper.GetParent(obj);

            while (parentObject != null) {
                if (parentObject is T) {
                    return (T)parentObject;
                }

                parentObject = System.Windows.Media.VisualTreeHelper.GetParent(parentObject);
            }

            return default(T);
        }

        /// <summary>
        /// Splits the setting's InnerName into two keys, looks up the test entry in the test
        /// config, reads the script path from it and loads the script. If no entry is found,
        /// TestScript keeps its current value.
        /// </summary>
        private void SetupScript() {
            string[] strSetting = TestSetting.SplitSettingParam(dataModel.Setting.InnerName);
            JToken testSetting = TestConfigFile.GetTest(strSetting[0], strSetting[1]);

            if (testSetting != null) {
                string script = testSetting["初始数据"]["脚本路径"].Value<string>();
                dataModel.TestScript = LoadTestScript(script);
            }
        }

        /// <summary>
        /// The path is resolved against the folder of the running executable's main module. A
        /// missing file, an empty file or a failed compilation all produce null. Any exception is
        /// logged and also produces null, so callers always get either an instance or null.
        /// </summary>
        private ITestScript LoadTestScript(string relativePath) {
            ITestScript instance = null;
            string code = "";
            string filePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), relativePath);

            try {
                if (File.Exists(filePath)) {
                    code = File.ReadAllText(filePath);
                }

                if (code.Length > 0) {
                    Assembly assembly = RunScriptTool.CompileCode(new string[] { code });
                    if (assembly != null) {
                        instance = RunScriptTool.MakeTestScriptInterface(assembly);
                    }
                }
            } catch (Exception ex) {
                instance = null;
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
            }

            return instance;
        }

        /// <summary>
        /// Grades one row. The result stays null unless MeasureValue is non-blank, parses as a
        /// double in the current culture, a condition is set and its parameters are valid. NaN,
        /// which TryParse accepts, also leaves it null. For example, "12.5" against a condition
        /// whose CheckResult(12.5) is true gives the match text.
        /// </summary>
        private void UpdateResult(TestMetricItem item) {
            bool? result = null;

            if (!string.IsNullOrWhiteSpace(item.MeasureValue) && item.TestCheckCondition != null) {
                // evaluate result
                double metricValue;
                if (Double.TryParse(item.MeasureValue, out metricValue) && item.TestCheckCondition.CheckParamValid()) {
                    if (double.IsNaN(metricValue)) {
                        result = null;
                    } else {
                        result = item.TestCheckCondition.CheckResult(metricValue);
                    }
                }
            }

            // TestResult is written only when the setting has formulas. Otherwise the previous
            // text stays even if the grade changed.
            if (dataModel.DISetting.HasFormula) {
                string AfterStandardCallTest22 = Resource.IDS_MatchStandard;
                string NGStandardCallTest22 = Resource.IDS_NoMatchStandard;
                if (!result.HasValue) {
                    item.TestResult = string.Empty;
                } else if (result == true) {
                    item.TestResult = AfterStandardCallTest22;
                } else {
                    item.TestResult = NGStandardCallTest22;
                }
            }

            item.TestCheckCondition = item.TestCheckCondition;      // for rebind the formula expression to pop up a new dialog
            item.TestFormula = item.TestCheckCondition != null ? item.TestCheckCondition.FormulaExpression : string.Empty;
        }

        /// <summary>
        /// Grades every row currently in the grid. Each item must be a TestMetricItem or the cast
        /// throws.
        /// </summary>
        private void UpdateResult() { // 计算结果

            foreach (object obj in dataGridResult.Items) {
                UpdateResult((TestMetricItem)obj);
            }
        }

        /// <summary>
        /// Scale bound of 100 units per 0.1 s that fits in one sample interval, clamped to [100,
        /// 1000]. An interval of 0.05 gives 100 * 2 = 200. An interval of 0.5 truncates 0.2 to 0
        /// and is raised to 100. An interval of 0.0001 gives about 100000 and is capped at 1000.
        /// </summary>
        private static int CalcMaxScale(double interval) {
            int unitScale = 100;                  // 0.1 second
            int maxScale = 1000;                  // 100 second(1000 * unitScale)

            int newMaxScale = unitScale * (int)(0.1 / interval);
            if (newMaxScale < unitScale) {
                newMaxScale = unitScale;
            }

            if (newMaxScale > maxScale) {
                newMaxScale = maxScale;
            }

            return newMaxScale;
        }

        /// <summary>
        /// Points both monitors at one shared, empty in-memory provider with a fresh display
        /// setting, marked as not running and finished. This clears the old test's data before a
        /// new one opens or starts.
        /// </summary>
        private void ClearTrendMonitor() {
            IDataProvider dataProvider = new MemDataProvider();
            DisplaySetting displaySetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);

            trendMonitor.Setup(dataProvider, displaySetting, false, true, -1);
            dualTrendMonitor.Setup(dataProvider, displaySetting, false, true, -1);
        }

        private void LayoutMonitorPanel() {
            trendMonitor.AutoLayout();
            dualTrendMonitor.AutoLayout();
        }

        /// <summary>
        /// Chooses the layout from the run bits of status. Created shows only the start tip.
        /// Finished and Abnormal show the monitors, plus the grid and Save button when the data
        /// source has rows, in playback mode. Any other run state shows the same but switches to
        /// realtime and keeps Save hidden. The alarm ack and mark permissions are applied to
        /// trendMonitor only, and the layout is always recomputed at the end.
        /// </summary>
        private void UpdateTestStatus(TestRunStatus status) {
            if ((status & TestRunStatus.RunMask) == TestRunStatus.Created) {
                labelStartTestTip.Visibility = Visibility.Visible;
                panelTitleBar.Visibility = Visibility.Collapsed;
                monitorPanel.Visibility = Visibility.Collapsed;
                dataGridResult.Visibility = Visibility.Collapsed;
                btnSave.Visibility = Visibility.Collapsed;
            } else if ((status & TestRunStatus.RunMask) == TestRunStatus.Finished ||
                       (status & TestRunStatus.RunMask) == TestRunStatus.Abnormal) {
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;
                dataGridResult.Visibility = (dataModel.DISetting.dataSource.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
                btnSave.Visibility = (dataModel.DISetting.dataSource.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
                SetMode(false);
                trendMonitor.SetAlarmAckEnable(false);
                trendMonitor.SetAppendMarkEnable(CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(CanAppendMark());
            } else {
                labelStartTestTip.Visibility = Visibility.Collapsed;
                panelTitleBar.Visibility = Visibility.Visible;
                monitorPanel.Visibility = Visibility.Visible;
                dataGridResult.Visibility = (dataModel.DISetting.dataSource.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
                btnSave.Visibility = Visibility.Collapsed;
                SetMode(true);
                trendMonitor.SetAlarmAckEnable(false);
                trendMonitor.SetAppendMarkEnable(CanAppendMark());
                trendMonitor.SetDeleteMarkEnable(CanAppendMark());
            }

            LayoutMonitorPanel();
        }

        /// <summary>
        /// Builds the device list shown by both monitors. A DeviceType that does not parse becomes
        /// type 0 before the type name and short address are made, and every device starts as Busy
        /// until status updates arrive.
        /// </summary>
        private void SetupDeviceStatusList() {
            List<DeviceSetting> devices = dataModel.GetDeviceInfo();
            List<MelviRix.WPF.Controls.Monitor.DeviceInfo> info = new List<MelviRix.WPF.Controls.Monitor.DeviceInfo>();
            foreach (DeviceSetting dev in devices) {
                int type = 0;
                Int32.TryParse(dev.DeviceType, out type);

                string name = DeviceHelper.GetDeviceTypeName(type, dev.Address);
                string address = DeviceHelper.MakeShortAdress(type, dev.Address);
                info.Add(new MelviRix.WPF.Controls.Monitor.DeviceInfo() { Name = dev.Name, DevType = name, Address = address, Status = MelviRix.WPF.Controls.Monitor.DeviceStatus.Busy });
            }

            trendMonitor.SetupDeviceStatus(info);
            dualTrendMonitor.SetupDeviceStatus(info);
        }

        /// <summary>
        /// Tells the user the test ended only when the run bits say Running and the condition bits
        /// say StopConditionMatched.
        /// </summary>
        private void CheckStopCondition(TestRunStatus status) { // 检查手动停止条件
            if ((status & TestRunStatus.RunMask) == TestRunStatus.Running &&
                (status & TestRunStatus.ConditionMask) == TestRunStatus.StopConditionMatched) {
                MessageDialog.ShowMessage(Application.Current.MainWindow, MessageCode.INFO_StandardCallTestEnded);
            }
        }

        /// <summary>
        /// False when no user is logged in. The same permission also governs deleting marks in
        /// UpdateTestStatus.
        /// </summary>
        private bool CanAppendMark() {
            bool permitted = false;
            if (dataModel.ServerDataModel.CurrentUser != null) {                               // 查看当前用户的权限(有权限才可以添加标记
                permitted = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AddMark);
            }
            return permitted;
        }

        /// <summary>
        /// False when no user is logged in; both monitors' ack handlers check this before clearing
        /// the alarm hold.
        /// </summary>
        private bool CanAckAlarm() {
            bool permitted = false;
            if (dataModel.ServerDataModel.CurrentUser != null) {
                permitted = dataModel.ServerDataModel.CurrentUser.IsPermitted(PermissionType.AckAlarm);
            }
            return permitted;
        }

        /// <summary>
        /// 实时监测/历史回放模式切换
        /// </summary>
        /// <param name="isRealtime"></param>
        public void SetMode(bool isRealtime) {
            // Switches both monitors together, so they are always in the same realtime or playback
            // mode.
            trendMonitor.SetMode(isRealtime);
            dualTrendMonitor.SetMode(isRealtime);
        }

        /// <summary>
        /// The server copy is updated silently only after StoreTestSetting returns true. The error
        /// code comes from the service executor.
        /// </summary>
        private ErrorCode TryUpdateSetting() {                                          // 更新Server端的数据
            ErrorCode result = ErrorCode.INFO_NoError;

            bool succeed = dataModel.StoreTestSetting();
            if (succeed) {
                result = TestServiceExecutor.Execute(delegate (TestServiceClient client) {
                    client.UpdateTestSilently(dataModel.DISetting.GetCompleteSetting());
                });
            }

            return result;
        }
        /// <summary>
        /// With silient false the full setting is sent through UpdateTest, otherwise through
        /// UpdateTestSilently. Stop uses the non-silent form and proceeds only if it returns
        /// INFO_NoError.
        /// </summary>
        private ErrorCode SaveContent(bool silient = false) {
            return TestServiceExecutor.Execute(delegate (TestServiceClient client) {
                if (!silient) {
                    client.UpdateTest(dataModel.DISetting.GetCompleteSetting());
                } else {
                    client.UpdateTestSilently(dataModel.DISetting.GetCompleteSetting());
                }
            });
        }
        /// <summary>
        /// The out parameter is always assigned by GetTime, so the MinValue default is overwritten,
        /// and GetTime's own return value is not checked.
        /// </summary>
        private static DateTime ConvertDataNoToTime(IDataProvider provider, long no) {
            DateTime timeData = DateTime.MinValue;
            provider.GetTime(no, out timeData);

            return timeData;
        }
        /// <summary>
        /// Data number = elapsed seconds since OriginTime / Interval + OriginNo, truncated toward
        /// zero. With OriginNo 100 and Interval 0.5, a time 3 s after the origin gives 106. Returns
        /// -1 when the provider is null, has no tags or has a non-positive interval. The callers
        /// reject negative or out-of-range results.
        /// </summary>
        private static long ConvertDataTimeToNo(IDataProvider provider, DateTime time) {
            long no = -1;

            if (provider != null && provider.Tags != null &&
                provider.Interval > 0.0 && provider.TagNum > 0) {
                no = (long)(((time - provider.OriginTime).TotalSeconds / provider.Interval) + provider.OriginNo);
            }

            return no;
        }
        #region "implement IWorkPanel"
        /// <summary>
        /// Accepts only node type 17.
        /// </summary>
        public bool IsSupportedNodeType(long nodeType) {
            return nodeType == 17;
        }

        public bool IsSupportedPanelMode(WorkPanelMode mode) {
            return mode == WorkPanelMode.Work;
        }

        public bool IsSupportedSubType(string subType) {
            // The subtype must match this exact, case-sensitive string.
            return subType == "DualIntervalTestSetting";
        }

        public bool CanClose() {
            return true;
        }

        public TestRunStatus GetStatus() {
            return dataModel.TestStatus;
        }

        /// <summary>
        /// On success, in this order: fill the device list, clear both monitors, load the script,
        /// bind the result grid and set the data context. On failure only an error dialog is shown
        /// and the previous bindings are kept.
        /// </summary>
        public void Open() {
            ErrorCode result = dataModel.OpenTest();
            if (result == ErrorCode.INFO_NoError) {
                SetupDeviceStatusList();

                // clear monitor status
                ClearTrendMonitor();

                // setup script
                SetupScript();

                // bind summary result table
                dataGridResult.ItemsSource = dataModel.DISetting.dataSource;

                this.DataContext = dataModel;
            } else {
                MessageDialog.ShowError(Application.Current.MainWindow, result);
            }
        }

        /// <summary>
        /// Both monitors are stopped before the model closes the test. The layout then returns to
        /// the Created state, both monitors are reset, and the statistics dialog is closed if one
        /// was ever created.
        /// </summary>
        public void Close() {
            trendMonitor.Stop();
            dualTrendMonitor.Stop();
            dataModel.CloseTest();
            UpdateTestStatus(TestRunStatus.Created);
            trendMonitor.Reset();
            dualTrendMonitor.Reset();

            if (statisticsPanel != null) {
                statisticsPanel.CloseDialog();
            }
        }

        /// <summary>
        /// Creates a new data model for the node and subscribes every panel handler to it. Calling
        /// Setup again builds another model and leaves the earlier one's subscriptions in place.
        /// </summary>
        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null) {
            dataModel = new WorkPanelDualIntervalTestRunnerDataModel(serverDataModel, node, mode);
            dataModel.OnDataProviderReady += OnDataProviderReady;
            dataModel.OnDataUpdated += OnDataUpdated;
            dataModel.OnDualDataProviderReady += OnDualDataProviderReady;
            dataModel.OnDualDataUpdated += OnDualDataUpdated;
            dataModel.OnMarkUpdated += OnMarkUpdated;
            dataModel.OnDeviceStatusChanged += OnDeviceStatusChanged;
            dataModel.OnAlarmStatusChanged += OnAlarmStatusChanged;

            // The layout refresh and StatusChanged are skipped when the test is finished but has
            // no data provider. A jump from None straight to a finished state refreshes the layout
            // again and raises StatusChanged again, so that one change can raise it twice.
            dataModel.OnStatusChanged += delegate (object sender, TestRunStatus oldStatus, TestRunStatus newStatus) {
                if (!(dataModel.IsTestFinished() && dataModel.GetDataProvider() == null)) {
                    UpdateTestStatus(dataModel.TestStatus);
                    CheckStopCondition(dataModel.TestStatus);

                    if (StatusChanged != null) {
                        StatusChanged(this, null);
                    }
                }

                if (oldStatus == TestRunStatus.None && TestRunnerStatusHelper.IsTestFinished(newStatus)) {
                    // 从开始状态 => 完成状态(手动修改状态) 忽略中间状态
                    UpdateTestStatus(dataModel.TestStatus);
                    if (StatusChanged != null) {
                        StatusChanged(this, null);
                    }
                }
            };

            // bind event for setting changed
            dataModel.SettingChangeEvent = delegate (object sender, EventArgs e) {
                // The model may replace its data source when the setting changes, so the grid is
                // rebound to the current collection.
                dataGridResult.ItemsSource = dataModel.DISetting.dataSource;                // 绑定更新源
            };

            // If the user declines to continue despite communication errors, the test is cancelled
            // through the same path as Cancel.
            dataModel.OnTestStartTimeout += delegate (object a, EventArgs b) {
                if (!MessageDialog.ShowWarning(Application.Current.MainWindow, "试验连接的仪表中有通信错误，是否继续测试？")) {        // 通知客户端弹出警告对话框
                    Cancel();
                }
            };

            dataModel.RunScriptErrorEvent += delegate (object sender, string msg) {
                MessageDialog.ShowError(Application.Current.MainWindow, msg);
            };

            // A new dialog is created for each message that asks to be shown, and messageDialog
            // keeps only the latest one for Stop and Cancel to hide.
            dataModel.OnScriptMessagEvent += delegate (object sender, EventArgs e) {
                MelviRix.Test.Script.Message msg = dataModel.ScriptMessage;
                if (msg.showMessage) {
                    messageDialog = new ScriptMessageDialog();
                    messageDialog.ShowDialog(Application.Current.MainWindow, msg);
                }
            };

            // other members
            this.panelEvent = panelEvent;

            // init
            labelStartTestTip.Visibility = Visibility.Collapsed;
            // The grid stays empty until Open binds the model's data source.
            dataGridResult.ItemsSource = null;
            this.DataContext = dataModel;
        }

        /// <summary>
        /// Raised with null arguments after status-driven layout updates.
        /// </summary>
        public EventHandler StatusChanged { get; set; }
        public EventHandler AutoStartNext { get; set; }

        //////////////////////////////////////////////////////////////////////////
        // test control action
        public ErrorCode Start() {
            // Both monitors are cleared before starting. An empty channel group returns
            // INFO_InvalidChannelSetting without contacting the model.
            ErrorCode result = ErrorCode.INFO_NoError;

            ClearTrendMonitor();

            if (!dataModel.IsEmptyGroupChannel()) {
                result = dataModel.StartTest();
            } else {
                result = ErrorCode.INFO_InvalidChannelSetting;
            }

            testStartTime = DateTime.Now;
            return result;
        }

        /// <summary>
        /// Only the main monitor's alarm sound is stopped here.
        /// </summary>
        public ErrorCode Stop() {
            trendMonitor.StopAlarmSound();

            // Moving keyboard focus away lets a formula text box still being edited raise
            // LostKeyboardFocus and grade its row before results are collected.
            tbDummy.Focus();

            // Takes the grid's current collection as the data source (null if it is not an
            // ObservableCollection of TestMetricItem) and grades every row before saving.
            dataModel.DISetting.dataSource = dataGridResult.ItemsSource as ObservableCollection<TestMetricItem>;
            UpdateResult();                                                 // UpdateResult函数 判断 计算结果

            if (messageDialog != null) {
                messageDialog.HideDialog();
            }

            // The test is stopped only after a successful non-silent save. If saving fails, its
            // error is returned and StopTest is not called.
            ErrorCode errorCode = SaveContent(false);
            if (errorCode == ErrorCode.INFO_NoError) {
                errorCode = dataModel.StopTest();
            }

            return errorCode;
        }
        /// <summary>
        /// A running test is cancelled; any other state is reset through the model instead.
        /// </summary>
        public ErrorCode Cancel() {
            trendMonitor.StopAlarmSound();

            ErrorCode result = ErrorCode.INFO_NoError;

            if (dataModel.IsTestRunning()) {
                result = dataModel.CancelTest();
            } else {
                result = dataModel.ResetTest();
            }

            if (messageDialog != null) {
                messageDialog.HideDialog();
            }
            return result;
        }
        /// <summary>
        /// Exports the setting first. Both monitors must report a selected range capped at the
        /// process data capacity, and otherwise no monitor data is written. The dual range is
        /// written first, and the main export runs in its completion callback with the same Guid
        /// and the dual range as well.
        /// </summary>
        public void ExportBinary(string path) {
            dataModel.ExportSettingBinary(path);

            // export monitor data
            // save binary data set, time range is trendMonitor's time range and save to X axis's time range
            int totalMaxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();                 // 最大缓存
            long cursorA = -1;
            long cursorB = -1;
            long wCursorA = -1;
            long wCursorB = -1;

            bool succeed = trendMonitor.GetSelectedDataRange(out cursorA, out cursorB, totalMaxDataNum);      // 实时捕获波形图下面的数据域范围
            if (succeed) {
                succeed = dualTrendMonitor.GetSelectedDataRange(out wCursorA, out wCursorB, totalMaxDataNum);
            }

            if (succeed) {
                Guid startGuid = Guid.NewGuid();
                dataModel.ExportDualTrendBinary(path, wCursorA, wCursorB, startGuid, delegate () {
                    dataModel.ExportTrendBinary(path, cursorA, cursorB, wCursorA, wCursorB, startGuid, null);
                });
            }
        }

        /// <summary>
        /// Writes the main stream to name-1 and the dual stream to name-2 next to the requested
        /// file, so run.csv becomes run-1.csv and run-2.csv. The second file is started from the
        /// first export's callback. exportPath on the caller's setting is changed in place and ends
        /// as the -2 path.
        /// </summary>
        public void ExportCSV(CSVExportSetting csvSetting) {
            string path = Path.GetDirectoryName(csvSetting.exportPath);
            string fileName = Path.GetFileNameWithoutExtension(csvSetting.exportPath);
            string ext = Path.GetExtension(csvSetting.exportPath);

            // export monitor data
            // save binary data set, time range is trendMonitor's time range and save to X axis's time range
            int totalMaxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            long cursorA = -1;
            long cursorB = -1;
            long wCursorA = -1;
            long wCursorB = -1;

            bool succeed = trendMonitor.GetSelectedDataRange(out cursorA, out cursorB, totalMaxDataNum);
            if (succeed) {
                succeed = dualTrendMonitor.GetSelectedDataRange(out wCursorA, out wCursorB, totalMaxDataNum);
            }

            if (succeed) {
                csvSetting.exportPath = Path.Combine(path, fileName + "-1" + ext);
                // trendMonitor's data
                dataModel.ExportTrendCSV(csvSetting, cursorA, cursorB, csvSetting.skipDataNum, csvSetting.stepDataNum, delegate () {
                    csvSetting.exportPath = Path.Combine(path, fileName + "-2" + ext);
                    // wTrendMonitor's data
                    dataModel.ExportDualTrendCSV(csvSetting, wCursorA, wCursorB, csvSetting.skipDataNum, csvSetting.stepDataNum, null);
                });
            }
        }

        /// <summary>
        /// Does nothing; CanMakeStatistic reports false.
        /// </summary>
        public void MakeStatistic() {

        }

        /// <summary>
        /// Without a path, the image goes to the work folder under the setting's trend picture
        /// name. All data blocks are requested with no callback before drawing.
        /// </summary>
        public void ExportImage(string path = "") {
            if (path == "") {
                path = Path.Combine(dataModel.WorkFolder, dataModel.Setting.MakeTrendPicFileName());
            }
            dataModel.LoadAllDataBlock(null);

            // save current ChannelNoConvertor and change it to another one
            ChannelNoConvertHandler oldConvertor = TagInfoUtility.ChannelNoConvertor;
            // Images are saved from trendMonitor only. While they are saved, the global channel
            // label converter is swapped for one that prefixes the device name, and the previous
            // converter is put back afterwards.
            List<DeviceSetting> devices = dataModel.GetDeviceInfo();
            TagInfoUtility.ChannelNoConvertor = delegate (TagInfo tag) {
                int dIndex = tag.devIndex;
                string devName = "";

                if (dIndex >= 0 && dIndex < devices.Count) {
                    devName = devices[dIndex].Name;
                }

                // Uses the tag's device channel number when it is positive, and otherwise the
                // channel info number. The device name is added only when devIndex is within the
                // device list.
                string chLabel = ChannelLabelMaker.MakeDevChannelLabel((uint)(tag.devChNo > 0 ? tag.devChNo : tag.channelInfo.no));
                string label = "";
                if (!string.IsNullOrEmpty(devName)) {
                    label = devName + " " + chLabel;
                } else {
                    label = chLabel;
                }
                return label;
            };

            trendMonitor.SaveTrendImages(path, 1280, 768); // 可缩放更大

            // restore ChannelNoConvertor
            TagInfoUtility.ChannelNoConvertor = oldConvertor;
        }

        /// <summary>
        /// The report contents are produced by the data model from the system data and the given
        /// JSON object.
        /// </summary>
        public void MakeReportData(JToken obj, SystemData sysData) {
            dataModel.GenerateReport(sysData, obj);
        }

        public string GetDataFolder() {
            return dataModel.WorkFolder;
        }

        /// <summary>
        /// StoreExtData runs first so the returned setting carries the current grid data.
        /// </summary>
        public TestSetting GetTestSetting() {
            dataModel.DISetting.StoreExtData();
            return dataModel.Setting;
        }
        public DisplaySetting GetDispSetting() {
            return dataModel.GetDisplaySetting();
        }

        public IDataProvider GetDataProvider() {
            return dataModel.GetDataProvider() ;
        }

        public bool CanMakeStatistic() {
            return false;
        }

        public bool CanExportCSV() {
            return true;
        }

        public bool CanExportBinary() {
            return true;
        }

        /// <summary>
        /// Range statistics over both monitors' selected ranges. The panel and its recalculate
        /// handler are created once. The capacity captured by that handler comes from the first
        /// call.
        /// </summary>
        public void MakeRangeMath() {
            int totalMaxDataNum = WorkPanelTestRunnerDataModel.GetProcessDataNumCapacity();
            if (statisticsPanel == null) {
                // The panel's constructor flag is true only when the server's product mode is
                // "ToiletCover".
                statisticsPanel = new WDataStatisticsPanel(dataModel.ServerDataModel.ProductMode == "ToiletCover");

                // Recalculates with the monitors' current ranges and active group. The panel stays
                // disabled until results arrive, and nothing runs unless both ranges are
                // available.
                statisticsPanel.ReCalculateEvent += delegate (object sender, EventArgs args) {
                    long cursorA = -1;
                    long cursorB = -1;
                    long wCursorA = -1;
                    long wCursorB = -1;

                    bool succeed = trendMonitor.GetSelectedDataRange(out cursorA, out cursorB, totalMaxDataNum);
                    if (succeed) {
                        succeed = dualTrendMonitor.GetSelectedDataRange(out wCursorA, out wCursorB, totalMaxDataNum);
                    }

                    if (succeed) {
                        int groupNoIndex = trendMonitor.GetActiveGroupNo();
                        statisticsPanel.IsEnabled = false;
                        dataModel.GenerateStatistic(groupNoIndex, cursorA, cursorB, wCursorA, wCursorB, delegate (List<StatisticResult> results) {
                            DisplaySetting displaySetting = dataModel.GetDisplaySetting();
                            statisticsPanel.Setup(results, displaySetting.labelMode, displaySetting.timeMode);
                            statisticsPanel.IsEnabled = true;
                        });
                    }
                };
            }

            // When the panel is not visible, results are computed first and then shown in a
            // non-modal resizable dialog 580 pixels wide per valid result, so two valid results
            // give a width of 1160. When it is visible, it is asked to calculate again.
            if (!statisticsPanel.IsVisible) {
                long cursorA = -1;
                long cursorB = -1;
                long wCursorA = -1;
                long wCursorB = -1;

                bool succeed = trendMonitor.GetSelectedDataRange(out cursorA, out cursorB, totalMaxDataNum);
                if (succeed) {
                    succeed = dualTrendMonitor.GetSelectedDataRange(out wCursorA, out wCursorB, totalMaxDataNum);
                }

                if (succeed) {
                    int groupNoIndex = trendMonitor.GetActiveGroupNo();
                    dataModel.GenerateStatistic(groupNoIndex, cursorA, cursorB, wCursorA, wCursorB, delegate (List<StatisticResult> results) {
                        // The close button is hidden; the dialog is stored on the panel so it can
                        // be brought to front and closed from Close.
                        CustomResizableDialog dlg = new CustomResizableDialog(Application.Current.MainWindow, "区间数据统计", false, statisticsPanel, null) { Width = 580 * MultiIntervalStatisticPanel.CalcValidResultNum(results), Height = 400 };
                        dlg.CloseButtonVisible = Visibility.Collapsed;
                        // 给统计面板设置附属对话框
                        statisticsPanel.Dialog = dlg;
                        dlg.Show();

                        DisplaySetting displaySetting = dataModel.GetDisplaySetting();
                        statisticsPanel.Setup(results, displaySetting.labelMode, displaySetting.timeMode);
                    });
                }
            } else {
                statisticsPanel.Calculate();
            }

            // Dialog is set only inside the asynchronous callback, so on the very first call it
            // may still be null here.
            if (statisticsPanel.Dialog != null) {
                statisticsPanel.BringToFront();
            }
        }

        public bool CanMakeRangeMath() {
            return true;
        }
        public bool CanMakeReport() {
            return false;
        }
        #endregion
    }
}
