/*
 * Holds the shared state and helpers for report makers that fill a document template from JSON
 * data through the native ReportWrapper library. A caller sets paths, calls PreMakeReport to store
 * the setting, data and project name, then calls ExecMakeReport and PostMakeReport, which
 * subclasses override. Template folders are found beside the running executable, under template,
 * the project name, and report or record, chosen by the template kind. ReplaceDoc opens the filled
 * template into reportHandler, MergeDoc appends documents onto a first one, and SaveJsonData and
 * OpenDocFile deal with the files on disk.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Data;
using MelviRix.Test.Logic;
using MelviRix.ReportWrapper;
using MelviRix.Test.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using MelviRix.Message;
using MelviRix.Log;

namespace MelviRix.Test.Panel
{
    public abstract class ReportMakerBase
    {
        /// <summary>
        /// A static field, so one value is shared by every report maker instance.
        /// </summary>
        public static IServerDataModel ServerDataModel;

        //表头
        protected const string reportTableHeaderFileName = "表头.docx";
        //数据路径
        protected const string reportDataFileName = "report.json";

        //测试信息
        protected TestSetting setting;
        //Report 数据
        protected JToken dataJObject;
        //项目名
        protected string projectTypeName;
        //报表类型
        protected TemplateKind tempKind;

        //报表句柄
        protected IntPtr reportHandler;

        //报表文件
        protected string reportFilePath = "";

        //模板路径
        protected string reportTempPath = "";

        public ReportMakerBase(TemplateKind tempKind)
        {
            this.setting = null;
            this.dataJObject = null;
            this.projectTypeName = "";
            this.tempKind = tempKind;
            // Stays Zero until ReplaceDoc opens a template; GetReportHandler hands it out as is.
            this.reportHandler = IntPtr.Zero;
        }

        #region 公共

        public void SetReportFilePath(string path)
        {
            reportFilePath = path;
        }

        public string GetReportFilePath()
        {
            return reportFilePath;
        }

        public void SetReportTempPath(string path)
        {
            reportTempPath = path;
        }

        /// <summary>
        /// Only stores its arguments and always returns None; template paths built later depend on
        /// projectTypeName, so this call must come before the Exec and Post steps.
        /// </summary>
        public virtual ErrorCode PreMakeReport(TestSetting setting, JToken dataJObject, string projectTypeName)
        {
            this.setting = setting;
            this.dataJObject = dataJObject;
            this.projectTypeName = projectTypeName;

            return ErrorCode.None;
        }

        /// <summary>
        /// The base Exec and Post steps do nothing and report success, so a subclass that skips an
        /// override still gets None.
        /// </summary>
        public virtual ErrorCode ExecMakeReport(string basePath)
        {
            return ErrorCode.None;
        }

        public virtual ErrorCode PostMakeReport(string basePath, DocKind docKind = DocKind.Word, bool openFile = true)
        {

            return ErrorCode.None;
        }

        public string GetReportFileName()
        {
            string reportFileName;

            // Any kind other than Report is treated as a record and gets record.docx.
            if (tempKind == TemplateKind.Report)
            {//报告
                reportFileName = "report.docx";
            }
            else//记录
            {
                reportFileName = "record.docx";
            }

            return reportFileName;
        }

        public IntPtr GetReportHandler()
        {
            return reportHandler;
        }

        protected static void OpenDocFile(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    // Process.Start with a file path opens the file in whatever program is
                    // registered for it; any error it throws is ignored.
                    Process.Start(path);
                }
                catch (Exception)
                { }
            }
            else
            {
                // A missing file is reported through a dialog owned by the application's main
                // window, so this needs a running WPF application.
                MessageDialog.ShowError(System.Windows.Application.Current.MainWindow, ErrorCode.TempReportFileNotExist);
            }
        }

        protected static bool SaveJsonData(JToken root, string path)
        {
            bool bSucceed = false;

            try
            {
                if (File.Exists(path))
                {
                    // Deleting first means the append below starts from an empty file, so the
                    // result is a full overwrite rather than an addition.
                    File.Delete(path);
                }

                string saveDir = Path.GetDirectoryName(path);
                if (!Directory.Exists(saveDir))
                {
                    // Missing folders are created, so a data path in a new output folder still
                    // works.
                    Directory.CreateDirectory(saveDir);
                }

                File.AppendAllText(path, root.ToString(), Encoding.UTF8);

                bSucceed = true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a false result, so callers only check the
                // return value.
                LogWriter.Instance.WriteToLog(ex);
            }

            return bSucceed;
        }

        //替换报表
        protected bool ReplaceDoc(string templateFilePath, string dataFilePath, string resFilePath)
        {
            // The data file is registered first and the reference data second, both before the
            // template is opened, and the template is opened before RTReplace runs on its handle.
            bool bSucceed = ReportWrapper.ReportWrapper.RTSetDataFile(dataFilePath);
            if (bSucceed)
            {
                SetReportRefDataPath();

                reportHandler = ReportWrapper.ReportWrapper.RTOpen(templateFilePath, "", resFilePath);
                // If the template fails to open, reportHandler stays Zero and the call returns false.
                bSucceed = reportHandler != IntPtr.Zero;
                if (bSucceed)
                {
                    bSucceed = ReportWrapper.ReportWrapper.RTReplace(reportHandler, true);
                }
            }

            return bSucceed;
        }

        //合并报表
        protected static bool MergeDoc(List<IntPtr> inputFiles, bool newSection = false)
        {
            bool bSucceed = true;

            if (inputFiles.Count > 1)
            {
                // Each later document is merged into inputFiles[0] in list order, and the loop
                // stops at the first failure; a list of zero or one item returns true without
                // merging.
                for (int i = 1; i < inputFiles.Count && bSucceed; i++)
                {
                    bSucceed = ReportWrapper.ReportWrapper.RTMerge(inputFiles[0], inputFiles[i], newSection);
                }
            }

            return bSucceed;
        }

        protected string GetTemplateFullPath(string testTypeName)
        {
            // A template path set through SetReportTempPath is used as is, skipping both the
            // configuration lookup and the English variant.
            string sPath = reportTempPath;

            if (string.IsNullOrEmpty(sPath))
            {
                sPath = GetTemplatePath() + GetTemplateFileName(testTypeName);

                if (SystemSetting.Setting.GetSystemLanguage() == SystemLanguage.English)
                {
                    string sDir = Path.GetDirectoryName(sPath);
                    string sFileName = Path.GetFileNameWithoutExtension(sPath);
                    string sExt = Path.GetExtension(sPath);
                    // For English the name gains an _Eng suffix, so a.docx becomes a_Eng.docx; the
                    // base file is kept when no such variant exists.
                    string tpath = Path.Combine(sDir, sFileName + "_Eng" + sExt);
                    if (File.Exists(tpath))
                    {
                        sPath = tpath;
                    }
                }
            }

            return sPath;
        }

        protected string GetTemplatePath()
        {
            string sMainPath = Process.GetCurrentProcess().MainModule.FileName;

            string sPath;
            if (tempKind == TemplateKind.Report)
            {//报告
                // For project P and the Report kind this gives the executable's folder plus
                // \template\P\report\, with a trailing backslash so a file name can be appended
                // directly.
                sPath = Path.GetDirectoryName(sMainPath) + "\\template\\" + projectTypeName + "\\report\\";
            }
            else//记录
            {
                sPath = Path.GetDirectoryName(sMainPath) + "\\template\\" + projectTypeName + "\\record\\";
            }

            return sPath;
        }

        protected string GetTemplateFileName(string testTypeName)
        {
            JToken testTempJObject = TestConfigFile.GetTest(projectTypeName, testTypeName);

            // The file name is read from the test's entry in the test configuration, under the
            // same 报表模板 key as the project lookup.
            return (string)testTempJObject["报表模板"];
        }

        protected void SetReportRefDataPath()
        {
            try
            {
                string refFilePath = GetRefDataPath();
                if (File.Exists(refFilePath))
                {
                    // Reference data is registered only when the file exists; otherwise nothing is
                    // registered and no error is raised.
                    ReportWrapper.ReportWrapper.RTSetRefDataFile(refFilePath);
                }
            }
            catch
            { }
        }

        protected string GetRefDataPath()
        {
            var saveDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // The reference data file is always ReportRefData.json in the executable's folder.
            var refFilePath = Path.Combine(saveDir, "ReportRefData.json");
            return refFilePath;
        }

        #endregion 公共
    }
}
