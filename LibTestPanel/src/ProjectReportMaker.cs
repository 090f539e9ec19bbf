/*
 * Builds the project-level report and combines it with the single-test reports handed to it.
 * ExecMakeReport writes the report data as JSON and fills the project template into the shared
 * reportHandler. PostMakeReport then puts the optional header document first, merges this report
 * and every added test report into it in order, updates fields, saves as Word or PDF, closes all
 * handles and can open the result. PreMakeReport must run before ExecMakeReport so the data and
 * project name used for template lookup are set.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Message;
using MelviRix.Log;
using MelviRix.Controls;
using MelviRix.Data;
using MelviRix.ReportWrapper;

namespace MelviRix.Test.Panel
{
    public class ProjectReportMaker : ReportMakerBase
    {
        /// <summary>
        /// Native handles of single-test reports, kept in the order they were added; PostMakeReport
        /// merges them after this maker's own report and closes them.
        /// </summary>
        private List<IntPtr> testReportFiles = new List<IntPtr>();

        public ProjectReportMaker(TemplateKind tempKind) : base(tempKind)
        {

        }

        /// <summary>
        /// 单项报表文件列表
        /// </summary>
        public void AddReportFile(IntPtr reportFile)
        {
            testReportFiles.Add(reportFile);
        }

        public override ErrorCode ExecMakeReport(string basePath)
        {
            // The data file sits directly in basePath, for example basePath\report.json, and its
            // path is later handed to the report library by ReplaceDoc.
            string reportDataFilePath = Path.Combine(basePath, reportDataFileName);

            string templateFilePath = GetProjectTemplateFullPath();

            // The output folder is passed with a trailing backslash as the third argument to
            // RTOpen.
            string resFilePath = basePath + "\\";

            // With no template on disk, the method returns ReportTemplateNotExist at once and
            // writes no JSON file.
            ErrorCode errCode = File.Exists(templateFilePath) ? ErrorCode.None : ErrorCode.ReportTemplateNotExist;

            if (errCode == ErrorCode.None)
            {
                bool bSucceed = false;

                try
                {
                    bSucceed = SaveJsonData(dataJObject, reportDataFilePath);

                    if (bSucceed)
                    {
                        // ReplaceDoc registers the data file, opens the template into
                        // reportHandler and replaces its fields; PostMakeReport depends on that
                        // handle.
                        bSucceed = ReplaceDoc(templateFilePath, reportDataFilePath, resFilePath);                      
                    }
                }
                catch (Exception ex)
                {
                    bSucceed = false;

                    LogWriter.Instance.WriteToLog(ex);
                }

                // Every failure, whether a false result or a logged exception, is reported the
                // same way as ReportMakeFail.
                errCode = bSucceed ? ErrorCode.None : ErrorCode.ReportMakeFail;
            }

            return errCode;
        }

        public override ErrorCode PostMakeReport(string basePath, DocKind docKind = DocKind.Word, bool openFile = true)
        {
            // A path set through SetReportFilePath wins; an empty one falls back to basePath plus
            // report.docx or record.docx, chosen by the template kind.
            string reportFilePath = GetReportFilePath();
            if (reportFilePath.Length <= 0)
            {
                reportFilePath = Path.Combine(basePath, GetReportFileName());
            }
            if(docKind == DocKind.PDF)
            {
                // For PDF only the extension changes, so report.docx becomes report.pdf in the
                // same folder.
                reportFilePath = Path.ChangeExtension(reportFilePath, "pdf");
            }

            string reportHeaderFile = GetTemplatePath() + reportTableHeaderFileName;

            List<IntPtr> inputFiles = new List<IntPtr>();
            // The project report goes first, followed by the test reports in the order
            // AddReportFile received them.
            inputFiles.Add(reportHandler);
            inputFiles.AddRange(testReportFiles);

            bool bSucceed = true;
            try
            {
                if (File.Exists(reportFilePath))
                {
                    File.Delete(reportFilePath);
                }

                if (File.Exists(reportHeaderFile))
                {
                    IntPtr headerFile = ReportWrapper.ReportWrapper.RTOpen(reportHeaderFile, "", "");
                    if(headerFile != IntPtr.Zero)
                    {
                        // Putting the header at index 0 makes it the merge target; with header H,
                        // report R and tests T1 and T2 the list is H, R, T1, T2, and R, T1 and T2
                        // are merged into H.
                        inputFiles.Insert(0, headerFile);
                    }
                }

                // The list always holds at least reportHandler, so a count of one means there is
                // no header and no test report, and nothing is merged.
                if (inputFiles.Count > 1)
                {
                    bSucceed = MergeDoc(inputFiles, false);
                }

                if (bSucceed)
                {
                    // Fields are updated and the file saved on the first handle, which is the
                    // header when one was opened and reportHandler otherwise.
                    bSucceed = ReportWrapper.ReportWrapper.RTUpdateFields(inputFiles[0]);
                }

                if (bSucceed)
                {
                    if (docKind == DocKind.Word)
                    {
                        bSucceed = ReportWrapper.ReportWrapper.RTSaveAsDoc(inputFiles[0], reportFilePath);
                    }
                    else
                    {
                        bSucceed = ReportWrapper.ReportWrapper.RTSaveAsPdf(inputFiles[0], reportFilePath);
                    }
                }

                // Every handle is closed, whatever the outcome of the earlier steps.
                bool bClosed = true;
                while (inputFiles.Count > 0)
                {
                    IntPtr file = inputFiles[0];
                    // Removing each handle before it is closed leaves the finally block only the
                    // handles that were still open when an exception was thrown.
                    inputFiles.RemoveAt(0);
                    bClosed = ReportWrapper.ReportWrapper.RTClose(file) && bClosed;
                }
                // A failed close marks the whole report as failed even when saving succeeded.
                bSucceed = bSucceed && bClosed;

                if(bSucceed && openFile)
                {
                    OpenDocFile(reportFilePath);
                }
            }
            catch (Exception ex)
            {
                bSucceed = false;

                LogWriter.Instance.WriteToLog(ex);
            }
            finally
            {
                // On the normal path the list is already empty here; after an exception this
                // closes whatever is left, logging errors one by one so each remaining handle
                // still gets its close attempt.
                foreach (IntPtr file in inputFiles)
                {
                    try
                    {
                        ReportWrapper.ReportWrapper.RTClose(file);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            
            return bSucceed ? ErrorCode.None : ErrorCode.ReportMakeFail;
        }

        protected string GetProjectTemplateFullPath()
        {
            return GetTemplatePath() + GetProjectTemplateFileName();
        }

        protected string GetProjectTemplateFileName()
        {
            // The project template file name is read from the project's entry in the test
            // configuration, under the 报表模板 key.
            JToken projTempJObject = TestConfigFile.GetProject(projectTypeName);

            return (string)projTempJObject["报表模板"];
        }
    }
}
