/*
 * Shows the stop-condition list kept by the test service in a grid, and lets the user add, edit or
 * delete entries through a modal dialog. Every change is sent to the service through
 * TestServiceExecutor. After a successful call, the whole list is fetched again rather than
 * patched locally, and IsModified is raised so the host can tell that something changed. A failed
 * call leaves the grid as it was and shows the error code to the user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;


using Xceed.Wpf.Toolkit;

using CustomWindow;

using MelviRix;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.TestServer;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// ConditionSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ConditionSettingPanel : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts false and becomes true only after an add, update or delete call returns SUCCESS.
        /// It is never reset here, and it does not raise PropertyChanged.
        /// </summary>
        public bool IsModified
        {
            get; private set;
        }

        /// <summary>
        /// Replaced as a whole by LoadSetting on every reload. Because of that, PropertyChanged is
        /// raised for this property rather than relying on collection change events.
        /// </summary>
        public ObservableCollection<ConditionSetting> ConditionView
        {
            get; set;
        }

        public ConditionSettingPanel()
        {
            InitializeComponent();
            IsModified = false;

            // The list is loaded before DataContext is set, so the first binding pass already sees
            // the fetched collection.
            LoadSetting();

            DataContext = this;
        }

        /// <summary>
        /// Edit and delete both act on the selected row, so they are only enabled while a row is
        /// selected.
        /// </summary>
        private void OnSelectItemChanged(Object sender, SelectionChangedEventArgs e)
        {
            if (dgStopCondition.SelectedItem != null)
            {
                btnEdit.IsEnabled = true;
                btnDelete.IsEnabled = true;
            }
            else
            {
                btnEdit.IsEnabled = false;
                btnDelete.IsEnabled = false;
            }
        }

        private void OnAdd(Object sender, RoutedEventArgs e)
        {
            // New entries start from the defaults in CreateSetting, including ID -1.
            ConditionSetting setting = CreateSetting();
            
            StopConditionPanel panel = new StopConditionPanel(setting, false);

            // The last argument is the dialog's OK handler and delegates to panel.OnOk.
            CustomDialog dialog = new CustomDialog(Application.Current.MainWindow, Resource.IDS_StopConditionDialog, true,
                            panel, (o) => { return panel.OnOk(); })
                                    {
                                        Width = 950,
                                        Height = 360
                                    };

            bool? returnValue = dialog.ShowDialog();
            if (returnValue.HasValue && returnValue.Value)
            {
                long addedID = 0;

                // The edited result is read back from the panel, not from the local copy passed
                // in.
                setting = panel.StopCondition;

                // The ID returned in addedID is not used. The new entry appears through the
                // LoadSetting reload instead.
                ErrorCode err = TestServiceExecutor.Execute(
                    (client) => { client.AddCondition(setting, out addedID); }
                    );
                if (ErrorCode.SUCCESS == err)
                {
                    LoadSetting();

                    IsModified = true;
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, err);
                }
            }
        }

        private void OnEdit(Object sender, RoutedEventArgs e)
        {
            ConditionSetting stopCondition = dgStopCondition.SelectedItem as ConditionSetting;
            if (stopCondition != null)
            {
                // The selected grid item itself is handed to the dialog panel. The grid only shows
                // server data again after the LoadSetting call below.
                StopConditionPanel panel = new StopConditionPanel(stopCondition, false);

                CustomDialog dialog = new CustomDialog(Application.Current.MainWindow,
                        "停止条件",
                        true,
                        panel,
                        (o) => { return panel.OnOk(); })
                {
                    Width = 950,
                    Height = 360
                };

                bool? returnValue = dialog.ShowDialog();
                if (returnValue.HasValue && returnValue.Value)
                {
                    stopCondition = panel.StopCondition;

                    ErrorCode err = TestServiceExecutor.Execute(
                        (client) => { client.UpdateCondition(stopCondition); }
                        );

                    if (ErrorCode.SUCCESS == err)
                    {
                        LoadSetting();

                        IsModified = true;
                    }
                    else
                    {
                        MessageDialog.ShowError(Application.Current.MainWindow, err);
                    }
                }
            }
        }

        private void OnDelete(Object sender, RoutedEventArgs e)
        {
            ConditionSetting stopCondition = dgStopCondition.SelectedItem as ConditionSetting;
            // Deletion goes ahead only when a row is selected and the user confirms a warning that
            // names the entry.
            if (stopCondition != null && MessageDialog.ShowWarning(
                Application.Current.MainWindow, MelviRix.Message.WarningCode.TEST_DELETE,
                stopCondition.Name))
            {
                ErrorCode err = TestServiceExecutor.Execute(
                    (client) => { client.DeleteCondition(stopCondition.ID); }
                    );

                if (ErrorCode.SUCCESS == err)
                {
                    LoadSetting();

                    IsModified = true;
                }
                else
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, err);
                }
            }
        }

        /// <summary>
        /// The local is named stopCondition, but the object is a plain ConditionSetting. RunTime is
        /// four hours (TimeSpan(4, 0, 0)), and Parameter starts empty.
        /// </summary>
        private ConditionSetting CreateSetting()
        {
            ConditionSetting stopCondition = new ConditionSetting()
            {
                ID = -1,
                Name = "Condition",
                Description = "",
                ReferCriterion = "",
                Type = ConditionType.VALUE,
                WithoutTempUp = true,
                WithoutObviousChange = false,
                HasValueDiff = false,
                OnlyNotified = false,

                ValueLimit = 1,
                Parameter = "",

                RunTime = new TimeSpan(4, 0, 0),
                SampleDataNum = 3,
                SampleDataInterval = 900,
                SampleTimePercent = 20
            };

            return stopCondition;
        }

        private void LoadSetting()
        {
            ObservableCollection<ConditionSetting> conditionList = null;

            // The error code from this call is not checked. The only sign of success is whether
            // conditionList was filled.
            TestServiceExecutor.Execute((client) =>
            {
                client.GetConditionList(out conditionList);
            });

            if (conditionList != null)
            {
                // wrap parameter
                for (int i = 0; i < conditionList.Count; i++)
                {
                    // Each item's Parameter is overwritten with a value built by
                    // ConditionParameterMaker from that item, replacing whatever the service
                    // returned.
                    conditionList[i].Parameter = 
                        ConditionParameterMaker.MakeConditionParameter(conditionList[i]);
                }
            }

            // When nothing was returned, ConditionView keeps its previous collection. The
            // notification below is still raised either way.
            if (conditionList != null)
            {
                ConditionView = conditionList;
            }
            NotifyPropertyChanged("ConditionView");
        }

        private void NotifyPropertyChanged(string info)
        {
            // The check skips raising the event when nothing has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
