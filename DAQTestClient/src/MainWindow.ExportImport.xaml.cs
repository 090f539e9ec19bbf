/*
 * Adds the main window's data exchange and startup helpers: export and import of projects and
 * permits, copying trend statistics between a bench's tests, loading plugin handlers, fetching
 * report images, driving an alarm light, and running an offline export from the command line. Each
 * export and import stages its data on the server in a folder named \temp\ plus a yyyyMMddHHmmss
 * stamp under the server data folder, with a data.db inside it and a zip file beside it. On export
 * the test service writes data.db, then the file service zips the folder, streams the zip to a
 * local path and deletes both. On import the reverse happens: the zip is uploaded and unzipped,
 * the test service reads data.db, and the staging files are cleared. Test service plugins found by
 * LoadPlugin take part in project export and import, and each step's ErrorCode or bool decides
 * whether the next step runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CustomWindow;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using MelviRix.Message;
using MelviRix.Test.Logic;
using MelviRix.Test.Navigation;
using MelviRix.TestServer;
using MelviRix.FileService;

using MelviRix.ZENTATIX.LibAlarm;
using System.Configuration;
using Xceed.Wpf.Toolkit;
using MelviRix.Test.Condition;

namespace IxvoTro
{
    public partial class MainWindow : EssentialWindow, IBusyIndicator
    {
        /// <summary>
        /// Copies measured values from the first test of the active bench into the parameters of
        /// the bench's trend tests. It only acts when the active node is a bench and its first
        /// child test is a TrendStatisticTestSetting, whose dataSource metrics are the source.
        /// Returns the first failing ErrorCode, which also stops the loop. Otherwise it returns
        /// SUCCESS, and a node that is not a bench returns SUCCESS with nothing changed.
        /// </summary>
        private ErrorCode UpdateProjectTestParam()
        {
            var ret = ErrorCode.SUCCESS;
            if (activeNode.Type == (long)NodeType.Bench)
            {
                List<Node> testNodes = null;
                // Fetches the bench's child nodes of type Test. testNodes stays null if the call
                // does not assign it.
                ret = TestServiceExecutor.Execute((client) =>
                {
                    testNodes = client.GetNodeChildren(activeNode.ID, (long)NodeType.Test, false);
                });

                if (ret == ErrorCode.SUCCESS && testNodes != null)
                {
                    TestSetting testSetting = null;
                    ret = TestServiceExecutor.Execute((client) =>
                    {
                        // Index 0 is the source test: its setting class decides whether any
                        // copying happens at all.
                        testSetting = client.GetTestSetting(testNodes[0].ID);
                    });
                    if (ret == ErrorCode.SUCCESS && testSetting.ClassName == nameof(TrendStatisticTestSetting))
                    {
                        var ts = new TrendStatisticTestSetting(testSetting);
                        // ls keeps the source metrics. The loop below reassigns ts for each target
                        // test, so the source list must be taken out first.
                        var ls = ts.dataSource;
                        var n = testNodes.Count;

                        // The condition also tests ret, so the first failed fetch or update ends
                        // the pass and that code is returned.
                        for (int i = 0; ret == ErrorCode.SUCCESS && i < n; i++)
                        {
                            if (testNodes[i].ID != activeNode.ID)
                            {
                                ret = TestServiceExecutor.Execute((client) =>
                                {
                                    testSetting = client.GetTestSetting(testNodes[i].ID);
                                });
                                if (ret == ErrorCode.SUCCESS && testSetting.ClassName == nameof(TrendStatisticTestSetting))
                                {
                                    ts = new TrendStatisticTestSetting(testSetting);
                                    foreach (var item in ts.paramSource)
                                    {
                                        // A metric matches a parameter only when its Name equals
                                        // ParamName and its ItemType equals ParamType, and the
                                        // first match wins. For example, a parameter named X of
                                        // type T takes the MeasureValue of the first metric named
                                        // X of type T. Parameters with no match keep their old
                                        // value.
                                        var value = ls.Where(metricItem => metricItem.Name.Equals(item.ParamName) && metricItem.ItemType.Equals(item.ParamType)).FirstOrDefault();
                                        if (value != null)
                                        {
                                            item.ParamValue = value.MeasureValue;
                                        }
                                    }

                                    // Writes the whole modified setting back. Its result becomes
                                    // ret and can end the loop.
                                    ret = TestServiceExecutor.Execute((client) =>
                                    {
                                        client.UpdateTestSetting(ts);
                                    });
                                }
                                else if (ret == ErrorCode.SUCCESS && testSetting.ClassName == nameof(TrendWaveStatisticTestSetting))
                                {
                                    // Wave statistic tests get the same matching against the
                                    // source metrics. Tests of any other setting class are left
                                    // unchanged.
                                    var twsts = new TrendWaveStatisticTestSetting(testSetting);
                                    foreach (var item in twsts.paramSource)
                                    {
                                        var value = ls.Where(metricItem => metricItem.Name.Equals(item.ParamName) && metricItem.ItemType.Equals(item.ParamType)).FirstOrDefault();
                                        if (value != null)
                                        {
                                            item.ParamValue = value.MeasureValue;
                                        }
                                    }
                                    ret = TestServiceExecutor.Execute((client) =>
                                    {
                                        client.UpdateTestSetting(twsts);
                                    });
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Routes the export command by the active node's type. A node handler, if one exists, does
        /// the whole export. Otherwise a project exports itself, a project sub-folder exports its
        /// selected projects, and a permit folder exports permits. Other types do nothing.
        /// </summary>
        private void OnExportData(object sender, RoutedEventArgs e)
        {
            var handler = GetNodeHandler(activeNode.Type);

            if (handler == null)
            {
                List<long> ids = new List<long>();
                // ids collects project IDs: the active project alone, or only those selected nodes
                // that are projects. Other selected node types are ignored.
                if (activeNode.Type == (long)NodeType.Project)
                {
                    ids.Add(activeNode.ID);
                }
                else if (activeNode.Type == (long)NodeType.ProjectSubFolder
                    && selectedNodes != null && selectedNodes.Count > 0)
                {
                    foreach (var node in selectedNodes)
                    {
                        if (node.Type == (long)NodeType.Project)
                        {
                            ids.Add(node.ID);
                        }
                    }
                }

                // A sub-folder selection with no projects in it leaves ids empty, so no export
                // dialog is shown.
                if ((activeNode.Type == (long)NodeType.Project
                    || activeNode.Type == (long)NodeType.ProjectSubFolder) && ids.Count > 0)
                {
                    ExportProjects(ids);
                }
                if (activeNode.Type == (int)NodeType.PermitFolder)
                {
                    ExportPermits();
                    return;
                }
            }
            else
            {
                // The handler gets the active node and the server data folder and carries out the
                // export itself.
                handler.ExportNode(activeNode, TestServerDataModel.DataModel.SystemSetting.DataFolder);
            }
        }

        /// <summary>
        /// Mirrors OnExportData. A handler goes first; without one, a permit folder imports permits
        /// and a project sub-folder imports projects into itself. Any other node type without a
        /// handler does nothing.
        /// </summary>
        private void OnImportData(object sender, RoutedEventArgs e)
        {
            var handler = GetNodeHandler(activeNode.Type);

            if (handler == null)
            {
                if (activeNode.Type == (long)NodeType.PermitFolder)
                {
                    ImportPermits();
                    return;
                }
                if (activeNode.Type == (long)NodeType.ProjectSubFolder)
                {
                    ImportProjects();
                    return;
                }
            }
            else
            {
                handler.ImportToNode(activeNode, TestServerDataModel.DataModel.SystemSetting.DataFolder);
            }
        }

        /// <summary>
        /// Shows the export dialog and runs the export inside its OK callback, so the work happens
        /// while the modal dialog is still open. The callback sets path, ret and exported, and
        /// these are read after ShowDialog returns. If the user cancels, exported stays false and
        /// no message is shown.
        /// </summary>
        private void ExportProjects(List<long> projectIds)
        {
            ErrorCode ret = ErrorCode.SUCCESS;
            string path = "";
            bool exported = false;
            // The same panel type is built with true in ImportProjects. Here it starts with an
            // empty path and password, and overwrite is set.
            ProjectImmigratePanel panel = new ProjectImmigratePanel(false)
            {
                FilePath = "",
                IsOverwrite = true,
                Password = "",
            };
            var dialog = new CustomDialog(this, Resource.IDS_ExportProject, true, panel, new OkClickedHandler((object sender) =>
            {
                path = panel.FilePath;
                ret = ExportProjectsImpl(panel.FilePath, projectIds, panel.Password);
                exported = true;
                // The callback returns true whatever ExportProjectsImpl returned. The outcome is
                // reported from ret after the dialog closes.
                return true;
            }))
            {
                Width = 620,
                Height = 160,
            };
            dialog.ShowDialog();
            if (exported)
            {
                if (ret == ErrorCode.SUCCESS)
                {
                    MessageDialog.ShowMessage(this, MessageCode.INFO_PROJECT_EXPORT_OK, path);
                }
                else
                {
                    MessageDialog.ShowError(this, ret);
                }
            }
        }

        /// <summary>
        /// Exports permits to a file chosen in a save dialog, using the same server staging layout
        /// as project exports but with no password. Cancelling the dialog does nothing.
        /// </summary>
        private void ExportPermits()
        {
            ErrorCode ret = ErrorCode.SUCCESS;
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Filter = Resource.IDS_ExportPermitFilter;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The stamp has a resolution of one second and names both the staging folder and
                // its zip.
                string postfix = DateTime.Now.ToString("yyyyMMddHHmmss");
                string zipFile = string.Format("\\temp\\{0}.zip", postfix);
                string dataFolder = string.Format("\\temp\\{0}", postfix);
                // serverDBFile is the full server-side path given to the test service. dataFolder
                // and zipFile stay relative and are passed to the file service as virtual paths.
                string serverDBFile = TestServerDataModel.DataModel.SystemSetting.DataFolder + dataFolder + "\\data.db";
                ret = TestServiceExecutor.Execute((client) =>
                {
                    client.ExportPermits(serverDBFile);
                });

                // The download runs only after the server has written the database. A failed zip,
                // copy or folder cleanup is reported as E_ZIPFILE_FAIL.
                if (ret == ErrorCode.SUCCESS && !DownloadRemoteFolderToLocalZip(dataFolder, zipFile, dlg.FileName))
                {
                    ret = ErrorCode.E_ZIPFILE_FAIL;
                }

                if (ret == ErrorCode.SUCCESS)
                {
                    // Permits reuse the project export success message, filled with the chosen
                    // file name.
                    MessageDialog.ShowMessage(this, MessageCode.INFO_PROJECT_EXPORT_OK, dlg.FileName);
                }
                else
                {
                    MessageDialog.ShowError(this, ret);
                }
            }
        }
        /// <summary>
        /// Shows the import dialog and runs ImportProjectsImpl in its OK callback, importing into
        /// the project sub-folder that is the active node. On success, benches and devices are
        /// reloaded and the navigator tree is rebuilt. On failure, the error is shown.
        /// </summary>
        private void ImportProjects()
        {
            ErrorCode ret = ErrorCode.SUCCESS;
            bool imported = false;
            string path = "";
            ProjectImmigratePanel panel = new ProjectImmigratePanel(true)
            {
                FilePath = "",
                IsOverwrite = true,
                Password = "",
            };
            var dialog = new CustomDialog(this, Resource.IDS_ImportProject, true, panel, new OkClickedHandler((object sender) =>
            {
                path = panel.FilePath;
                // IsOverwrite is passed on to the test service and the plugin. The export path
                // does not read it.
                ret = ImportProjectsImpl(panel.FilePath, panel.IsOverwrite, panel.Password);
                imported = true;
                return true;
            }))
            {
                Width = 620,
                Height = 200,
            };
            dialog.ShowDialog();

            if (imported)
            {
                if (ret == ErrorCode.SUCCESS)
                {
                    TestServerDataModel.DataModel.LoadBenches();
                    TestServerDataModel.DataModel.LoadDevices();

                    // The active node's type and ID are copied before the navigator is sent to the
                    // root. The second UpdateDataModel call then returns to that same node with
                    // the reloaded data.
                    var oldType = activeNode.Type;
                    var oldID = activeNode.ID;
                    navigator.UpdateDataModel((long)NodeType.Root, 5319106141028005043L, true, "Home");
                    navigator.UpdateDataModel(oldType, oldID, true, "Home");
                    MessageDialog.ShowMessage(this, MessageCode.INFO_PROJECT_IMPORT_OK, path);
                }
                else
                {
                    MessageDialog.ShowError(this, ret);
                }
            }
        }
        /// <summary>
        /// Writes a zip of the given projects to path, protected with password. The test service
        /// writes the projects into data.db in a new staging folder, and a plugin, if loaded, adds
        /// its data for the same database path. The folder is then zipped, downloaded and removed
        /// on the server. A test service failure is returned as it is, while a plugin or zip
        /// failure becomes E_ZIPFILE_FAIL.
        /// </summary>
        private ErrorCode ExportProjectsImpl(string path, List<long> projectIds, string password)
        {
            var postfix = DateTime.Now.ToString("yyyyMMddHHmmss");
            var zipFile = string.Format("\\temp\\{0}.zip", postfix);
            var dataFolder = string.Format("\\temp\\{0}", postfix);
            string serverDBFile = TestServerDataModel.DataModel.SystemSetting.DataFolder + dataFolder + "\\data.db";

            var ret = TestServiceExecutor.Execute((client) =>
            {
                client.ExportProjects(projectIds, serverDBFile);
            });
            if (ret == ErrorCode.SUCCESS)
            {
                bool dataPrepared = true;
                // Without a plugin, the export goes on as if the plugin step had succeeded.
                if (testServicePlugin != null)
                {
                    dataPrepared = testServicePlugin.ExportProjects(projectIds, serverDBFile);
                }
                if (dataPrepared)
                {
                    dataPrepared = DownloadRemoteFolderToLocalZip(dataFolder, zipFile, path, password);
                }
                if (!dataPrepared)
                {
                    ret = ErrorCode.E_ZIPFILE_FAIL;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reverses ExportProjectsImpl. The local zip is uploaded and unzipped into a new staging
        /// folder. The test service then imports data.db under activeNode.RefID, and the plugin
        /// imports its data for the project IDs the service returned.
        /// </summary>
        private ErrorCode ImportProjectsImpl(string path, bool overwrite, string password)
        {
            ErrorCode ret = ErrorCode.SUCCESS;

            var postfix = DateTime.Now.ToString("yyyyMMddHHmmss");
            var zipFile = string.Format("\\temp\\{0}.zip", postfix);
            var dataFolder = string.Format("\\temp\\{0}", postfix);
            string serverDBFile = TestServerDataModel.DataModel.SystemSetting.DataFolder +
                dataFolder + "\\data.db";

            if (UploadLocalZipToRemoteFolder(path, password, dataFolder, zipFile))
            {
                var projectIds = new List<long>();
                ret = TestServiceExecutor.Execute((client) =>
                {
                    projectIds = client.ImportProjects(serverDBFile, activeNode.RefID, overwrite);
                });

                // The plugin runs only after the service import succeeded, and its own result is
                // not checked.
                if(ret == ErrorCode.SUCCESS && testServicePlugin != null)
                {
                    testServicePlugin.ImportProjects(serverDBFile, activeNode.RefID, projectIds, overwrite);
                }

                // Runs once the upload has succeeded, whatever the service returned. The result of
                // the cleanup is ignored.
                ClearRemoteZipFolder(dataFolder, zipFile);
            }
            else
            {
                // A missing local file, a failed upload or a failed unzip ends here with
                // E_ZIPFILE_FAIL, and the test service is never called.
                ret = ErrorCode.E_ZIPFILE_FAIL;
            }
            return ret;
        }
        /// <summary>
        /// Imports permits from a zip chosen in an open dialog. On success, users and roles are
        /// reloaded, the view is refreshed and a message names the file. Cancelling does nothing.
        /// </summary>
        private void ImportPermits()
        {
            ErrorCode ret = ErrorCode.SUCCESS;
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = Resource.IDS_ExportPermitFilter;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var postfix = DateTime.Now.ToString("yyyyMMddHHmmss");
                var zipFile = string.Format("\\temp\\{0}.zip", postfix);
                var dataFolder = string.Format("\\temp\\{0}", postfix);
                string serverDBFile = TestServerDataModel.DataModel.SystemSetting.DataFolder +
                    dataFolder + "\\data.db";

                // Permit archives are unpacked with an empty password, matching ExportPermits,
                // which zips them without one.
                if (UploadLocalZipToRemoteFolder(dlg.FileName, "", dataFolder, zipFile))
                {
                    ret = TestServiceExecutor.Execute((client) =>
                    {
                        client.ImportPermits(serverDBFile);
                    });
                    // Staging is cleared after the service call whether or not it succeeded.
                    ClearRemoteZipFolder(dataFolder, zipFile);
                }
                else
                {
                    ret = ErrorCode.E_ZIPFILE_FAIL;
                }

                if (ret == ErrorCode.SUCCESS)
                {
                    TestServerDataModel.DataModel.LoadUsers();
                    TestServerDataModel.DataModel.LoadRoles();
                    OnRefresh(this, null);
                    MessageDialog.ShowMessage(this, MessageCode.INFO_PROJECT_IMPORT_OK, dlg.FileName);
                }
                else
                {
                    MessageDialog.ShowError(this, ret);
                }
            }
        }

        /// <summary>
        /// Zips the server folder into virtualDataFile with an optional password, copies the zip to
        /// localZipFullPath, then deletes the zip and the folder on the server. It returns true
        /// only when the file service raised no error and both ZipFolder and the final DeleteFolder
        /// reported success. If zipping fails, nothing is copied or deleted.
        /// </summary>
        private bool DownloadRemoteFolderToLocalZip(string virtualDataFolder, string virtualDataFile, string localZipFullPath, string password = "")
        {
            bool ret = false;
            var exception = FileServiceExecutor.Execute((client) =>
            {
                ret = client.ZipFolder(virtualDataFolder, virtualDataFile, password);
                if (ret)
                {
                    var fileStream = client.GetFile(virtualDataFile);
                    if (fileStream != null)
                    {
                        // FileMode.Create replaces any existing file at the local path.
                        using (var localStream = new FileStream(localZipFullPath, FileMode.Create))
                        {
                            fileStream.CopyTo(localStream);
                        }
                        fileStream.Dispose();
                    }
                    client.DeleteFile(virtualDataFile);
                    // ret is overwritten here, so after a successful zip the returned value
                    // depends on the folder delete. The DeleteFile result is not used.
                    ret = client.DeleteFolder(virtualDataFolder);
                }
            });

            return exception == FileErrorCode.None && ret;
        }

        /// <summary>
        /// Sends a local zip to the server and unpacks it into virtualDataFolder. If the local file
        /// is missing, it returns false without contacting the file service.
        /// </summary>
        private bool UploadLocalZipToRemoteFolder(string localZipFullPath, string password, string virtualDataFolder, string virtualDataFile)
        {
            bool ret = File.Exists(localZipFullPath);
            FileErrorCode exception = FileErrorCode.None;
            if (ret)
            {
                exception = FileServiceExecutor.Execute((client) =>
                {
                    // The local stream is closed when PutFile returns, before UnZipFolder runs on
                    // the uploaded file.
                    using (var fileStream = new FileStream(localZipFullPath, FileMode.Open))
                    {
                        FileUploadMessage request = new FileUploadMessage()
                        {
                            VirtualPath = virtualDataFile,
                            DataStream = fileStream,
                        };
                        client.PutFile(request);
                    }

                    // The unzip result becomes ret. The method succeeds only when this is true and
                    // the file service reported FileErrorCode.None.
                    ret = client.UnZipFolder(virtualDataFolder, virtualDataFile, password);
                });
            }
            return exception == FileErrorCode.None && ret;
        }

        /// <summary>
        /// Deletes the staging zip and folder. Success depends on the folder delete and on no file
        /// service error, not on the file delete.
        /// </summary>
        private bool ClearRemoteZipFolder(string virtualDataFolder, string virtualDataFile)
        {
            bool ret = false;
            var exception = FileServiceExecutor.Execute((client) =>
            {
                client.DeleteFile(virtualDataFile);
                ret = client.DeleteFolder(virtualDataFolder);
            });

            return exception == FileErrorCode.None && ret;
        }

        /// <summary>
        /// Scans the Panels folder beside the running executable for DLLs and creates an instance
        /// of each type implementing INodeHandler or ITestServicePlugin. Handlers are added to
        /// nodeHandlers. For test service plugins, the last one found replaces any earlier one in
        /// testServicePlugin. A DLL that fails to load or to create a type is logged with its path
        /// and skipped. The outer catch logs errors outside that per-file handling.
        /// </summary>
        private void LoadPlugin()
        {
            string pluginPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Panels";
            try
            {
                if (Directory.Exists(pluginPath))
                {
                    string[] plugins = Directory.GetFiles(pluginPath, "*.dll");
                    foreach (string pluginName in plugins)
                    {
                        try
                        {
                            System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(pluginName);
                            if (assembly != null)
                            {
                                Type[] publicTypes = assembly.GetTypes();
                                for (int j = 0; j < publicTypes.Length; j++)
                                {
                                    // Interfaces are matched by name, and INodeHandler is tested
                                    // first. A type implementing both interfaces is therefore used
                                    // only as a node handler.
                                    if (publicTypes[j].GetInterface("INodeHandler") != null)
                                    {
                                        // Activator.CreateInstance needs a public parameterless
                                        // constructor. The as cast gives null when the type does
                                        // not convert to this INodeHandler, and such types are
                                        // skipped.
                                        var handler = Activator.CreateInstance(publicTypes[j]) as INodeHandler;
                                        if (handler != null)
                                        {
                                            nodeHandlers.Add(handler);
                                        }
                                    }
                                    else if (publicTypes[j].GetInterface("ITestServicePlugin") != null)
                                    {
                                        // Each matching type overwrites the field, so with several
                                        // plugins the last type scanned wins.
                                        var plugin = Activator.CreateInstance(publicTypes[j]) as ITestServicePlugin;
                                        if (plugin != null)
                                        {
                                            this.testServicePlugin = plugin;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MelviRix.Log.LogWriter.Instance
                                .WriteToLog(MelviRix.Log.EventLogEntryType.Error,
                                string.Format("Error happens when loading plugin: {0}, exception: {1}", pluginName, ex.ToString()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
            }
        }

        /// <summary>
        /// When this returns null, OnExportData and OnImportData fall back to their own project and
        /// permit handling.
        /// </summary>
        protected INodeHandler GetNodeHandler(long type)
        {
            return NodeHandlerFactory.GetHandler(type);
        }

        /// <summary>
        /// Returns the folder that holds a test's report data. With local access, that is the
        /// system data folder plus the setting's relative path. Otherwise a local folder under
        /// workFolder\Report is created, and the trend picture and wave pictures are downloaded
        /// into it when they exist on the server.
        /// </summary>
        private string MakeReportDataFolder(TestSetting setting)
        {
            string reportDataFolder = "";

            if (!TestServerDataModel.DataModel.IsLocalAccess)
            {
                reportDataFolder = workFolder + "\\Report" + setting.MakeRelativeFilePath();
                if (!Directory.Exists(reportDataFolder))
                {
                    CreateFolder(reportDataFolder);
                }
                // This first call only checks that the file service can be reached. The base
                // folder it returns is not used, and the downloads run only if this call raised no
                // error.
                var ret = FileServiceExecutor.Execute((client) =>
                {
                    var folder = client.GetBaseFolder();
                });
                if (ret == FileErrorCode.None)
                {
                    FileServiceExecutor.Execute((client) =>
                    {
                        if (client.IsFileExist(setting.MakeRelativeFilePath(), setting.MakeTrendPicFileName()))
                        {
                            using (var fileStream = client.GetFile(setting.MakeTrendPicFilePath()))
                            {
                                if (fileStream != null)
                                {
                                    using (var localStream = new FileStream(workFolder + "\\Report" + setting.MakeTrendPicFilePath(), FileMode.Create))
                                    {
                                        fileStream.CopyTo(localStream);
                                    }
                                }
                            }
                        }
                        // Wave pictures are numbered 0 to 4 and fetched in order until the first
                        // missing index. For example, if 0 and 1 exist but 2 does not, two
                        // pictures are copied and 3 and 4 are never checked.
                        for (int i = 0; i < 5; i++)
                        {
                            if (!client.IsFileExist(setting.MakeRelativeFilePath(), setting.MakeWavePicFileName(i)))
                            {
                                break;
                            }
                            using (var fileStream = client.GetFile(setting.MakeWavePicFilePath(i)))
                            {
                                if (fileStream != null)
                                {
                                    using (var localStream = new FileStream(workFolder + "\\Report" + setting.MakeWavePicFilePath(i), FileMode.Create))
                                    {
                                        fileStream.CopyTo(localStream);
                                    }
                                }
                            }
                        }
                    });
                }
            }
            else
            {
                reportDataFolder = SystemSetting.Setting.DataFolder + setting.MakeRelativeFilePath();
            }

            return reportDataFolder;
        }

        /// <summary>
        /// Connects the alarm light when the AlarmLightPort app setting is non-empty. A missing or
        /// empty setting leaves the light and both indicators untouched. After a successful
        /// connect, the data and device alarm indicators are shown and wired both ways. Clicking an
        /// indicator acknowledges that alarm on alarmLight, and alarmLight's status callbacks
        /// update the indicator.
        /// </summary>
        void InitializeAlarmLight()
        {
            var port = ConfigurationManager.AppSettings["AlarmLightPort"];

            if (!string.IsNullOrEmpty(port))
            {
                AlarmDevManager.Instance.SetOpen(true);
                bool bConnect = AlarmDevManager.Instance.Connect(port);

                if (bConnect == true)
                {
                    AlarmDevManager.Instance.SetLastAlarmType();
                    this.dataAlarm.Visibility = Visibility.Visible;
                    this.dataAlarm.AlarmClickHandler = () => alarmLight.AckTestAlarm();
                    this.alarmLight.TestAlarmStatusChanged = (alarmOn, alarmHoldOn) =>
                    {
                        this.dataAlarm.Alarm = alarmOn;
                        // Ack is the inverse of alarmHoldOn: an alarm still held counts as not yet
                        // acknowledged.
                        this.dataAlarm.Ack = !alarmHoldOn;
                        this.dataAlarm.Refresh(true);
                    };

                    this.deviceAlarm.Visibility = Visibility.Visible;
                    this.deviceAlarm.AlarmClickHandler = () => alarmLight.AckDeviceAlarm();
                    this.alarmLight.DeviceAlarmStatusChanged = (alarmOn, alarmHoldOn) =>
                    {
                        this.deviceAlarm.Alarm = alarmOn;
                        this.deviceAlarm.Ack = !alarmHoldOn;
                        this.deviceAlarm.Refresh(true);
                    };

                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, $"InitializeAlarmLight is OK. Port:{port}");
                }
                else
                {
                    // A failed connect shows an error to the user, logs the port, and leaves the
                    // indicators hidden.
                    MessageDialog.ShowError(Application.Current.MainWindow, ErrorCode.CONNET_ALARM_LIGHT_FAILED);
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, $"InitializeAlarmLight failed. Port:{port}");
                }
            }
        }

        /// <summary>
        /// Resets the alarm output and disconnects, only when the light is configured and its port
        /// exists and is open. Otherwise it only logs the port state.
        /// </summary>
        void FinalizeAlarmLight()
        {
            var port = ConfigurationManager.AppSettings["AlarmLightPort"];

            if (!string.IsNullOrEmpty(port))
            {
                if ((AlarmDevManager.Instance.Port != null) && AlarmDevManager.Instance.Port.IsOpen)
                {
                    AlarmDevManager.Instance.InitAlarm(false);
                    AlarmDevManager.Instance.DisConnect();

                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, $"FinalizeAlarmLight is OK. Port:{port}");
                }
                else
                {
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, $"FinalizeAlarmLight failed. AlarmDevManager.Instance.Port is null:{AlarmDevManager.Instance.Port == null}, AlarmDevManager.Instance.Port.IsOpen:{AlarmDevManager.Instance.Port?.IsOpen}");
                }
            }
        }

        /// <summary>
        /// Runs a headless action on an offline test data file named on the command line. It loads
        /// the test setting, fills the offline data model and navigator, then starts CSV export or
        /// report making. It returns true whenever an action and both paths were given, even if the
        /// source file is missing or an exception is caught; those failures are only logged.
        /// </summary>
        bool HandleCommandLine()
        {
            bool ret = false;

            // The action must be other than None, and both source and destination paths must be
            // non-empty. Otherwise false is returned and nothing runs.
            if (AppCmdLine.action != AppAction.None 
                && (AppCmdLine.srcFilePath.Length > 0) 
                && (AppCmdLine.dstFilePath.Length > 0))
            {
                ret = true;
                try
                {
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, $"HandleCommandLine, action:{AppCmdLine.action}, src:{AppCmdLine.srcFilePath}, dst:{AppCmdLine.dstFilePath}, dev:{AppCmdLine.devInfo}");

                    if (File.Exists(AppCmdLine.srcFilePath))
                    {
                        if (AppCmdLine.devInfo.Length > 0)
                        {
                            // The device list is replaced only when device info was passed.
                            OfflineDataModel.DataModel.DeviceList = new System.Collections.ObjectModel.ObservableCollection<DeviceSetting>();

                            // devInfo holds id|name pairs separated by commas. Empty entries are
                            // dropped, and entries that do not split into exactly two parts are
                            // skipped. For example, "3|Pump,7|Fan" adds devices 3 and 7. A
                            // non-numeric id throws from long.Parse, and the catch below ends the
                            // whole run.
                            string[] devs = AppCmdLine.devInfo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if ((devs != null) && (devs.Length > 0))
                            {
                                foreach (var dev in devs)
                                {
                                    string[] ds = dev.Split('|');
                                    if (ds.Length == 2)
                                    {
                                        var id = long.Parse(ds[0]);
                                        var name = ds[1];
                                        DeviceSetting deviceSetting = new DeviceSetting()
                                        {
                                            ID = id,
                                            Name = name,
                                        };
                                        OfflineDataModel.DataModel.DeviceList.Add(deviceSetting);
                                    }
                                }
                            }
                        }

                        OfflineDataModel.DataModel.OfflineTestDataPath = AppCmdLine.srcFilePath;
                        var testSetting = TestSetting.LoadFromBinaryFile(AppCmdLine.srcFilePath);
                        OfflineDataModel.DataModel.OfflineTestSetting = testSetting;
                        // The offline data folder becomes the directory holding the source file.
                        OfflineDataModel.DataModel.SystemSetting.DataFolder = Path.GetDirectoryName(AppCmdLine.srcFilePath);

                        // typeParams[1], the second part of the split InnerName, is passed to the
                        // navigator as the offline test's type parameter.
                        string[] typeParams = TestSetting.SplitSettingParam(testSetting.InnerName);

                        navigator.SetOfflineDataTestType((NodeType)testSetting.Type, testSetting.ClassName, typeParams[1]);
                        navigator.UpdateDataModel(testSetting.Type, (long)NodeType.SubOffline, false, "Home");
                        UpdateGroupTestOperation((NodeType)activeNode.Type);

                        if (AppCmdLine.action == AppAction.ExportCSV)
                        {
                            HandleExportCSV(AppCmdLine.dstFilePath);
                        }
                        else if (AppCmdLine.action == AppAction.MakeReport)
                        {
                            HandleMakeReport(AppCmdLine.dstFilePath, testSetting);
                        }
                        else
                        {
                            MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, $"HandleCommandLine error, AppCmdLine.action is unknown.");
                        }
                    }
                    else
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, $"HandleCommandLine error, src file does not exist.");
                    }
                }
                catch(Exception e)
                {
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, $"HandleCommandLine error, Exception:{e.Message}");
                }
            }

            return ret;
        }

        /// <summary>
        /// Exports the offline test's data to a CSV file without user interaction, then closes the
        /// window. A WinForms timer polls every 2000 ms. It waits until the active work panel is an
        /// ITestRunner with a data provider, starts the export once, then waits for
        /// csvSetting.finished. When the export finishes or times out, the log system is finalized,
        /// the timer stopped and the window closed.
        /// </summary>
        private void HandleExportCSV(string path)
        {
            var csvSetting = new CSVExportSetting();
            csvSetting.exportPath = path;
            csvSetting.exportFileHeader = true;
            csvSetting.isCursorData = false;
            csvSetting.skipDataNum = 0;
            csvSetting.stepDataNum = 1;
            csvSetting.silent = true;
            csvSetting.finished = false;
            // An ExportCSVAlarm setting of 1 turns on alarm export. A missing or non-numeric value
            // parses as 0 and leaves it off.
            int.TryParse(ConfigurationManager.AppSettings["ExportCSVAlarm"], out var alarmMacro);
            csvSetting.exportAlarm = alarmMacro == 1;
            bool started = false;
            bool exportTimeout = false;
            DateTime exportStartTime = DateTime.Now;
            // The five-minute limit counts from the start time above and covers both the wait for
            // the panel and the export itself. With 2-second ticks, that is about 150 ticks.
            TimeSpan timeout = new TimeSpan(0, 5, 0);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 2000;
            timer.Tick += (s, e) =>
            {
                if (!started)
                {
                    if (this.workPanelSelector.ActivePanel is ITestRunner runner
                        && runner.GetDataProvider() != null)
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, $"HandleExportCSV to start ExportCSV, file:{path}");
                        runner.ExportCSV(csvSetting);
                        started = true;
                    }
                    else
                    {
                        exportTimeout = (DateTime.Now - exportStartTime) > timeout;
                    }
                }
                else
                {
                    exportTimeout = (DateTime.Now - exportStartTime) > timeout;
                }

                // This code never sets finished to true. The tick reads it from the same
                // csvSetting object that was handed to ExportCSV.
                if (csvSetting.finished || exportTimeout)
                {
                    MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, $"HandleExportCSV to stop ExportCSV, finished:{csvSetting.finished}, timeout:{exportTimeout}");
                    FinalizeLogSystem();
                    timer.Stop();
                    this.Close();
                }
            };
            timer.Start();
        }
    }
}
