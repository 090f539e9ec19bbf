/*
 * Handles the main window's toolbar and ribbon clicks, and recomputes which toolbar buttons and
 * menu items are visible or enabled. The report handlers share one flow: they may pick a template,
 * then show a save dialog whose filter depends on ProductMode, derive PDF or Word from the chosen
 * extension, and pass the active ITestRunner panel to the online or offline report maker. The
 * settings handlers edit a clone of the shared TestServerDataModel setting inside a CustomDialog,
 * and write it back only when the dialog returns true. UpdateToolBar reads activeNode, logined,
 * the active work panel and the current user's permissions, and calls the group updates in a fixed
 * order so its closing View/Edit/Delete overrides win.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Platform;
using MelviRix.Test.Base;
using MelviRix.Test.Editor;
using MelviRix.Test.Logic;
using MelviRix.Test.Navigation;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using CustomWindow;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Xceed.Wpf.Toolkit;
using System.Timers;
using TestServerDataModel = IxvoTro.TestServerDataModel;
using Path = System.IO.Path;

namespace IxvoTro
{
    public partial class MainWindow : EssentialWindow, IBusyIndicator
    {
        #region ClickEvent
        /// <summary>
        /// Builds a Report-kind document. The template picker opens only when left Ctrl is held at
        /// the moment of the click; otherwise an empty template path is passed on.
        /// </summary>
        private void OnMakeTestReport(object sender, RoutedEventArgs e)
        {
            String templateFilePath = "";
            // Only the left Ctrl key is checked; holding right Ctrl does not open the template
            // picker.
            if(Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                templateFilePath = MakeTemplateFilePath();
            }
            var dlg = new System.Windows.Forms.SaveFileDialog();
            // In "UL" product mode the save dialog offers only the PDF filter resource; every
            // other mode gets the general report filter.
            if (TestServerDataModel.DataModel.ProductMode == "UL")
            {
                dlg.Filter = Resource.IDS_ReportPDFFilter;
            }
            else
            {
                dlg.Filter = Resource.IDS_ReportFileFilter;
            }

            dlg.FileName = "TestReport";
            var result = dlg.ShowDialog();
            var reportFilePath = dlg.FileName;
            // The document kind comes from the extension, compared in upper case so ".pdf" and
            // ".PDF" match. For example, "D:\out\TestReport.pdf" gives DocKind.PDF, while
            // "TestReport.docx" or a name with no extension falls to DocKind.Word.
            var kind = Path.GetExtension(reportFilePath).ToUpper() == ".PDF" ? DocKind.PDF : DocKind.Word;
            // Work is done only when the user confirmed and the active panel implements
            // ITestRunner; in any other case the click does nothing and shows no message.
            if (result == System.Windows.Forms.DialogResult.OK && workPanelSelector.ActivePanel != null)
            {
                if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
                {
                    ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;

                    // Offline nodes go to the offline report maker, which also receives
                    // OfflineDataModel's offline test setting. Both paths pass the name of the
                    // selected navigator item's parent.
                    if (!IsOfflineNodeSelected())
                    {
                        MakeTestReportAsync(runner, TemplateKind.Report, navigator.SelectedItem.Parent.Name,
                            reportFilePath, templateFilePath, kind);
                    }
                    else
                    {
                        MakeOfflineTestReportAsync(runner, OfflineDataModel.DataModel.OfflineTestSetting, TemplateKind.Report, navigator.SelectedItem.Parent.Name,
                            reportFilePath, templateFilePath, kind);
                    }
                }
            }
        }

        /// <summary>
        /// Same report flow, except the template picker always opens first. If the user cancels it,
        /// the path comes back empty and no save dialog is shown.
        /// </summary>
        private void OnMakeTestReportCustom(object sender, RoutedEventArgs e)
        {
            string templateFilePath = MakeTemplateFilePath();

            if(!String.IsNullOrEmpty(templateFilePath))
            {
                var dlg = new System.Windows.Forms.SaveFileDialog();
                if (TestServerDataModel.DataModel.ProductMode == "UL")
                {
                    dlg.Filter = Resource.IDS_ReportPDFFilter;
                }
                else
                {
                    dlg.Filter = Resource.IDS_ReportFileFilter;
                }

                dlg.FileName = "TestReport";
                // Unlike the other two report handlers, the save dialog here starts in the user's
                // Personal (Documents) folder.
                dlg.InitialDirectory = Environment.GetFolderPath(
                         Environment.SpecialFolder.Personal);
                var result = dlg.ShowDialog();
                var reportFilePath = dlg.FileName;
                var kind = Path.GetExtension(reportFilePath).ToUpper() == ".PDF" ? DocKind.PDF : DocKind.Word;

                if (result == System.Windows.Forms.DialogResult.OK && workPanelSelector.ActivePanel != null)
                {
                    if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
                    {
                        ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;

                        if (!IsOfflineNodeSelected())
                        {
                            MakeTestReportAsync(runner, TemplateKind.Report, navigator.SelectedItem.Parent.Name,
                                reportFilePath, templateFilePath, kind);
                        }
                        else
                        {
                            MakeOfflineTestReportAsync(runner, OfflineDataModel.DataModel.OfflineTestSetting, TemplateKind.Report, navigator.SelectedItem.Parent.Name,
                                reportFilePath, templateFilePath, kind);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as OnMakeTestReport, but it passes TemplateKind.Record; the default file name
        /// is still "TestReport".
        /// </summary>
        private void OnMakeTestRecord(object sender, RoutedEventArgs e)
        {
            String templateFilePath = "";
            if(Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                templateFilePath = MakeTemplateFilePath();
            }
            var dlg = new System.Windows.Forms.SaveFileDialog();
            if (TestServerDataModel.DataModel.ProductMode == "UL")
            {
                dlg.Filter = Resource.IDS_ReportPDFFilter;
            }
            else
            {
               dlg.Filter = Resource.IDS_ReportFileFilter;
            }
           
            dlg.FileName = "TestReport";
            var result = dlg.ShowDialog();
            var reportFilePath = dlg.FileName;
            var kind = Path.GetExtension(reportFilePath).ToUpper() == ".PDF" ? DocKind.PDF : DocKind.Word;
            if (result == System.Windows.Forms.DialogResult.OK && workPanelSelector.ActivePanel != null)
            {
                if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
                {
                    ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;

                    if (!IsOfflineNodeSelected())
                    {
                        MakeTestReportAsync(runner, TemplateKind.Record, navigator.SelectedItem.Parent.Name,
                            reportFilePath, templateFilePath, kind);
                    }
                    else
                    {
                        MakeOfflineTestReportAsync(runner, OfflineDataModel.DataModel.OfflineTestSetting, TemplateKind.Record, navigator.SelectedItem.Parent.Name,
                            reportFilePath, templateFilePath, kind);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a picker in the "template" folder beside the running executable. For example, an
        /// exe at C:\App\Client.exe gives C:\App\template. Returns the chosen path, or an empty
        /// string if the user cancels.
        /// </summary>
        private string MakeTemplateFilePath()
        {
            var dlg1 = new System.Windows.Forms.OpenFileDialog();
            dlg1.Filter = Resource.IDS_ReportTemplateFilter;
            // The directory comes from the process's main module rather than the working
            // directory, so the starting folder does not depend on where the app was launched
            // from.
            string exefilePath = Process.GetCurrentProcess().MainModule.FileName;
            dlg1.InitialDirectory = Path.GetDirectoryName(exefilePath) + "\\template";
            string templateFilePath = "";
            if (dlg1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                templateFilePath = dlg1.FileName;
            }
            return templateFilePath;
        }

        /// <summary>
        /// Edits a clone of BackupSetting, so cancelling the dialog leaves the shared model
        /// unchanged.
        /// </summary>
        private void OnBackup(object sender, RoutedEventArgs e)
        {
            var setting = TestServerDataModel.DataModel.BackupSetting.Clone();
            var panel = new BackupSettingPanel(setting);
            var ok = new OkClickedHandler(sender0 =>
            {
                // The folder must literally end with "\backup", and the comparison is
                // case-sensitive. "D:\data\backup" passes, while "D:\data\Backup" or
                // "D:\data\backup\" is rejected and the handler returns false.
                if (!setting.BackupFolder.EndsWith("\\backup"))
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.IDS_DISK_ROOT_NOT_BACKUP);
                    return false;
                }
                // Folder existence is checked on the server side through TestServiceExecutor; the
                // handler returns true only when that check returns SUCCESS.
                var ec = TestServiceExecutor.Execute(client => client.CheckDirExistance(setting.BackupFolder));
                if (ec != ErrorCode.SUCCESS)
                {
                    MessageDialog.ShowError(this, ec);
                }
                return ec == ErrorCode.SUCCESS;
            });
            var dlg = new CustomDialog(this, Resource.IDS_BackupDlgTitle, true, panel, ok) { Width = 629, Height = 249 };
            var result = dlg.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // The local model takes the new setting before the server call. If
                // SetBackupSetting then fails, the error is shown but the local model already
                // holds the edited values.
                TestServerDataModel.DataModel.BackupSetting = setting;
                var ec = TestServiceExecutor.Execute(client => client.SetBackupSetting(setting));
                if (ec != ErrorCode.SUCCESS)
                {
                    MessageDialog.ShowError(this, ec);
                }
            }
        }

        /// <summary>
        /// Edits a clone of SystemSetting, and also seeds the panel with client-only AppSetting
        /// values and the current display language.
        /// </summary>
        private void OnSystemSetting(object sender, RoutedEventArgs e)
        {
            SystemSetting setting = TestServerDataModel.DataModel.SystemSetting.Clone();
            // Users without ManageSystemSetting still get the dialog; the flag is passed to the
            // panel and later decides whether the server setting is sent.
            var allowModifyingSystemSetting = TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ManageSystemSetting);
            var panel = new SystemSettingPanel(setting, allowModifyingSystemSetting);
            panel.IsAlarmSound = TestServerDataModel.DataModel.AppSetting.AlarmSound;
            panel.IsHideDataLoadProcess = TestServerDataModel.DataModel.AppSetting.HideDataLoadProcess;
            panel.TrendGraphTimeMode = TestServerDataModel.DataModel.AppSetting.TrendGraphTimeMode;
            panel.labelMode = TestServerDataModel.DataModel.AppSetting.ChLableMode;
            panel.DispLanguage = (int)SystemSetting.Setting.GetSystemLanguage();
            
            var ok = new OkClickedHandler(sender0 =>
            {
                // OK is accepted only if the server confirms the data folder exists.
                var ec = TestServiceExecutor.Execute(client => client.CheckDirExistance(setting.DataFolder));
                if (ec != ErrorCode.SUCCESS)
                {
                    MessageDialog.ShowError(this, ec);
                }
                return ec == ErrorCode.SUCCESS;
            });
            var dlg = new CustomDialog(this, Resource.IDS_SystemDlgTitle, true, panel, ok) { Width = 629, Height = 440};
            var result = dlg.ShowDialog();
            if (result.HasValue && result.Value)
            {
                var ec = ErrorCode.SUCCESS;
                // Without the permission, ec stays SUCCESS and the edited server-side clone is
                // simply dropped. The local AppSetting and config writes below run whether or not
                // the server call succeeded.
                if (allowModifyingSystemSetting)
                    ec = TestServiceExecutor.Execute(client => client.SetSystemSetting(setting));
                if (ec != ErrorCode.SUCCESS)
                {
                    MessageDialog.ShowError(this, ec);
                }
                TestServerDataModel.DataModel.AppSetting.AlarmSound = panel.IsAlarmSound;
                TestServerDataModel.DataModel.AppSetting.HideDataLoadProcess = panel.IsHideDataLoadProcess; ;
                TestServerDataModel.DataModel.AppSetting.TrendGraphTimeMode = panel.TrendGraphTimeMode;
                TestServerDataModel.DataModel.AppSetting.ChLableMode = panel.labelMode;
                // Client preferences are stored in workFolder\appSettingFile using Unicode
                // (UTF-16) encoding.
                TestServerDataModel.DataModel.AppSetting.Save(this.workFolder + "\\" + appSettingFile, Encoding.Unicode);

                // Writes SkinStyle and Language into the executable's own config file. Both keys
                // must already exist there, because the Settings indexer returns null for a
                // missing key.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings["SkinStyle"].Value = panel.SkinStyle.ToString();
                config.AppSettings.Settings["Language"].Value = panel.DispLanguage.ToString();
                config.Save();
                // Refreshing the section makes later ConfigurationManager.AppSettings reads, such
                // as the DisableReport and AutoStartNextTest lookups in the toolbar update, see
                // the saved values instead of cached ones.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        /// <summary>
        /// The panel loads its current values in Setup, and the OK handler's result is whatever
        /// panel.SaveSetting returns. The dialog's own result is not used afterwards.
        /// </summary>
        private void OnMailServerSetting(object sender, RoutedEventArgs e)
        {
            var panel = new WorkPanelMailServerConfig();
            panel.Setup();

            var ok = new OkClickedHandler(sender0 =>
            {
                return panel.SaveSetting();
            });
            var dlg = new CustomDialog(this, Resource.IDS_MailSetting, true, panel, ok) { Width = 900, Height = 450 };
            var result = dlg.ShowDialog();
        }

        /// <summary>
        /// Forwards the scroll event to messageManager, which owns the message box behaviour.
        /// </summary>
        private void OnMessageBoxScrolled(object sender, ScrollEventArgs e)
        {
            messageManager.OnMessageBoxScrolled(sender, e);
        }
        #endregion ClickEvent

        /// <summary>
        /// Marking the event handled stops the ribbon's context menu from opening.
        /// </summary>
        private void Ribbon_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true;
        }

        #region Toolbar & Menu

        /// <summary>
        /// Recomputes every toolbar group from activeNode. The two overrides at the end must come
        /// after UpdateGroupTestOperation, because that method also sets ButtonEdit and
        /// ButtonDelete.
        /// </summary>
        private void UpdateToolBar()
        {
            UpdateToolTab((NodeType)activeNode.Type);
            UpdateGroupServer();
            String strSubType = "";
            if (activeNode is TestNode)
            {
                strSubType = (activeNode as TestNode).ClassName;
            }
            UpdateGroupManagement((NodeType)activeNode.Type, strSubType);
            UpdateGroupEnable((NodeType)activeNode.Type);
            UpdateGroupTestOperation((NodeType)activeNode.Type);
            // A test node that sits directly under the root gets View, Edit and Delete disabled.
            if ((activeNode.Type == (long)NodeType.Test) && (activeNode.ParentType == (long)NodeType.Root))
            {
                ButtonView.IsEnabled = false;
                ButtonEdit.IsEnabled = false;
                ButtonDelete.IsEnabled = false;
            }
            // A running test always gets View enabled and Edit/Delete disabled. Because this check
            // comes second, a running root-level test ends up with View enabled again.
            if ((activeNode is TestNode) && (activeNode as TestNode).Status == TestRunStatus.Running)
            {
                ButtonView.IsEnabled = true;
                ButtonEdit.IsEnabled = false;
                ButtonDelete.IsEnabled = false;
            }
        }

        /// <summary>
        /// The Test tab appears only for test node types. The management, edit and tool groups
        /// require a login; file and data operation groups are always shown.
        /// </summary>
        private void UpdateToolTab(NodeType type)
        {
            TabTest.Visibility = IsTestNode(type) ? Visibility.Visible : Visibility.Collapsed;
            GroupFile.Visibility = Visibility.Visible;
            GroupManagement.Visibility = logined ? Visibility.Visible : Visibility.Collapsed;
            GroupEdit.Visibility = logined ? Visibility.Visible : Visibility.Collapsed;
            GroupTool.Visibility = logined ? Visibility.Visible : Visibility.Collapsed;
            GroupDataOperation.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Login and logout are mutually exclusive. Refresh and the export/import menu items are
        /// visible only while logged in.
        /// </summary>
        private void UpdateGroupServer()
        {
            ButtonLogin.Visibility = logined ? Visibility.Collapsed : Visibility.Visible;
            ButtonLogout.Visibility = logined ? Visibility.Visible : Visibility.Collapsed;
            ButtonRefresh.Visibility = logined ? Visibility.Visible : Visibility.Collapsed;
            MenuItemLogin.IsEnabled = !logined;
            MenuItemLogout.IsEnabled = logined;
            MenuItemExportData.Visibility = logined ? Visibility.Visible : Visibility.Collapsed;
            MenuItemImportData.Visibility = logined ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// When no handler is registered for the node type, visibility follows a fixed list of node
        /// types. Otherwise the handler decides: a positive subfolder or subnode type shows the
        /// matching create button, and CanDoAction decides export and import.
        /// </summary>
        private void UpdateGroupManagement(NodeType type, String subType)
        {
            INodeHandler handler = GetNodeHandler(activeNode.Type);
            if (handler == null)
            {
                ButtonCreateDir.Visibility = (type == NodeType.ProjectFolder || type == NodeType.ProjectSubFolder) ? Visibility.Visible : Visibility.Collapsed;
                ButtonCreateSubItem.Visibility = (type == NodeType.ProjectSubFolder || type == NodeType.Project || type == NodeType.BenchFolder || type == NodeType.DeviceFolder || type == NodeType.UserFolder || type == NodeType.RoleFolder)
                    ? Visibility.Visible : Visibility.Collapsed;
                int nDisableProjectReport = 0;
                // DisableReport is read from appSettings. A missing or non-numeric value parses to
                // 0, which allows the project report; a value such as "1" hides it.
                // TempUpProjectSetting projects never show the button.
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableReport"], out nDisableProjectReport);
                ButtonProjectReport.Visibility = (type == NodeType.Project && subType != nameof(TempUpProjectSetting) && nDisableProjectReport == 0) ? Visibility.Visible : Visibility.Collapsed;
                // Export follows the project report button, so setting DisableReport also disables
                // export on project nodes.
                MenuItemExportData.IsEnabled = ButtonProjectReport.Visibility == Visibility.Visible || type == NodeType.PermitFolder || type == NodeType.ProjectSubFolder;
                MenuItemImportData.IsEnabled = type == NodeType.PermitFolder || type == NodeType.ProjectSubFolder;
            }
            else
            {
                ButtonCreateDir.Visibility = (handler.GetSubFolderType() > 0) ? Visibility.Visible : Visibility.Collapsed;
                ButtonCreateSubItem.Visibility = (handler.GetSubNodeType() > 0) ? Visibility.Visible : Visibility.Collapsed;
                MenuItemExportData.IsEnabled = handler.CanDoAction(activeNode, NodeActionType.Export);
                MenuItemImportData.IsEnabled = handler.CanDoAction(activeNode, NodeActionType.Import);
            }
        }
        /// <summary>
        /// Acts only for test node types with an ITestRunner as the active panel; in every other
        /// case the test buttons keep whatever state they already had.
        /// </summary>
        private void UpdateGroupTestOperation(NodeType type)
        {
            if (IsTestNode(type) && workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner runner = workPanelSelector.ActivePanel as ITestRunner;
                TestRunStatus status = runner.GetStatus();

                // Start requires a test still in the created state, a login, and the StartStop
                // permission; auto-start uses the same enabled state.
                ButtonStartTest.IsEnabled = status.IsTestCreated() && logined && (TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop));
                int nAutoStartNextTest = 0;
                // An AutoStartNextTest value of "1" shows auto-start for every runner. Otherwise
                // only the trend statistic runners and tests with the customized or
                // customized-manual setting show it.
                int.TryParse(System.Configuration.ConfigurationManager.AppSettings["AutoStartNextTest"], out nAutoStartNextTest);
                var customizedTestSetting = runner.GetTestSetting() != null && (runner.GetTestSetting().ClassName == nameof(CustomizedTestSetting) || runner.GetTestSetting().ClassName == nameof(CustomizedManualTestSetting));
                ButtonAutoStartTest.Visibility = ((runner is WorkPanelTrendStatisticTestRunner || runner is WorkPanelTrendWaveStatisticTestRunner) || customizedTestSetting || nAutoStartNextTest == 1) ? Visibility.Visible : Visibility.Collapsed;
                ButtonAutoStartTest.IsEnabled = ButtonStartTest.IsEnabled;
                // Pause and Resume exist only for ITestRecoverable panels. Their visibility
                // repeats their enabled conditions, so each button is visible exactly when it is
                // enabled.
                ITestRecoverable recoverable = workPanelSelector.ActivePanel as ITestRecoverable;
                if (recoverable != null)
                {
                    ButtonPauseTest.IsEnabled = recoverable.CanPause() && status.IsTestRunning() && (logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop));
                    ButtonResumeTest.IsEnabled = recoverable.CanPause() && status.IsTestPausing() && (logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop));
                    ButtonPauseTest.Visibility = Visibility.Collapsed;
                    ButtonResumeTest.Visibility = Visibility.Collapsed;

                    if (recoverable.CanPause())
                    {
                        if (status.IsTestRunning() && logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop))
                        {
                            ButtonPauseTest.Visibility = Visibility.Visible;
                        }
                        if (status.IsTestPausing() && logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop))
                        {
                            ButtonResumeTest.Visibility = Visibility.Visible;
                        }
                    }
                }
                else
                {
                    ButtonPauseTest.Visibility = Visibility.Collapsed;
                    ButtonResumeTest.Visibility = Visibility.Collapsed;
                }

                if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
                {
                    // In "UL" mode, cancelling a running test needs StartStop, and cancelling a
                    // finished test needs admin. Other modes allow either case with StartStop.
                    // Offline nodes never allow cancel.
                    if (TestServerDataModel.DataModel.ProductMode == "UL")
                    {
                        ButtonCancelTest.IsEnabled = ((status.IsTestRunning() && !IsOfflineNodeSelected() &&
                        (logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop))) ||
                        (status.IsTestFinished() && !IsOfflineNodeSelected() &&
                        (logined && TestServerDataModel.DataModel.CurrentUser.IsAdmin)));
                    }
                    else
                    {
                        ButtonCancelTest.IsEnabled = (status.IsTestRunning() || status.IsTestFinished()) && !IsOfflineNodeSelected() && (logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop));
                    }
                    // Stop is available only while the test is running, for a logged-in user with
                    // StartStop.
                    ButtonStopTest.IsEnabled = (status.IsTestRunning()) && (logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.StartStop));
                }
                else
                {
                    ButtonCancelTest.IsEnabled = false;
                    ButtonStopTest.IsEnabled = false;
                }

                // Binary export is shown only for finished tests whose runner supports it. CSV
                // export is shown in any state other than created.
                bool allowExportingData = logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ExportData);
                ButtonExportBinary.Visibility = allowExportingData && (status.IsTestFinished() && runner.CanExportBinary()) ? Visibility.Visible : Visibility.Collapsed;
                ButtonExportCSV.Visibility = allowExportingData && (!status.IsTestCreated() && runner.CanExportCSV()) ? Visibility.Visible : Visibility.Collapsed;

                bool allowExportingBmp = logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.ExportData);
                // Bitmap export requires the runner to implement IExportTrendImage and the test to
                // have left the created state.
                ButtonExportBmp.Visibility = allowExportingBmp && !(status.IsTestCreated()) && (runner is IExportTrendImage) ? Visibility.Visible : Visibility.Collapsed;

                // The mask status & 15 keeps the low four bits, so any higher flag bits are
                // ignored when comparing against Finished or Abnormal. Enabling also needs the
                // CreateReport permission, while visibility depends only on CanMakeReport.
                ButtonReport.IsEnabled = (((int)status & 15) == (int)TestRunStatus.Finished || ((int)status & 15) == (int)TestRunStatus.Abnormal) && (logined && TestServerDataModel.DataModel.CurrentUser.IsPermitted(PermissionType.CreateReport));
                ButtonReport.Visibility = (runner as ITestRunner).CanMakeReport() ? Visibility.Visible : Visibility.Collapsed;
                // Statistics are offered only after the test has left the created and running
                // states, and only for online nodes whose runner supports them.
                ButtonStatistic.Visibility = ((int)status & 15) != (int)TestRunStatus.Created && ((int)status & 15) != (int)TestRunStatus.Running && (runner as ITestRunner).CanMakeStatistic() && !IsOfflineNodeSelected() ? Visibility.Visible : Visibility.Collapsed;
                // Range math is allowed while running as well as after finishing or abnormal end,
                // but not for offline nodes.
                ButtonMath.Visibility = (((int)status & 15) == (int)TestRunStatus.Finished || ((int)status & 15) == (int)TestRunStatus.Abnormal ||
                    ((int)status & 15) == (int)TestRunStatus.Running) && ((runner as ITestRunner).CanMakeRangeMath()
                    && !IsOfflineNodeSelected()) ? Visibility.Visible : Visibility.Collapsed;
                // Edit is blocked while the test runs and on offline nodes; the delete rules below
                // start from this value.
                ButtonEdit.IsEnabled = !(status.IsTestRunning()) && !IsOfflineNodeSelected();

                if (TestServerDataModel.DataModel.ProductMode == "UL")
                {
                    // In "UL" mode, deletion also needs one of three cases: a created test, a
                    // finished test deleted by an admin, or a current user ID that matches the
                    // test setting's OwnerID.
                    ButtonDelete.IsEnabled = ButtonEdit.IsEnabled && ((status.IsTestCreated()) || ((status.IsTestFinished() && TestServerDataModel.DataModel.CurrentUser.IsAdmin) ||
                    TestServerDataModel.DataModel.CurrentUser.ID == runner.GetTestSetting().OwnerID));
                }
                else
                {
                    // Outside "UL" mode, delete follows Edit, which already excludes running
                    // tests.
                    ButtonDelete.IsEnabled = ButtonEdit.IsEnabled && !status.IsTestRunning();
                }
            }
        }
        #endregion Toolbar & Menu
    }
}
