/*
 * Builds the report for one test from that test's template and data, and can put a header document
 * in front of it. ExecMakeReport picks the template from the test type encoded in the setting's
 * inner name, writes the JSON data and fills the template into reportHandler. PostMakeReport
 * merges the filled report into the header when a header file exists, or uses the filled report
 * alone, then updates fields, saves as Word or PDF, closes the handles and can open the file.
 * PreMakeReport has to set the setting before ExecMakeReport runs.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Controls;
using MelviRix.Data;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.ReportWrapper;
using MelviRix.Test.Base;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    public class TestReportMaker : ReportMakerBase
    {
        public TestReportMaker(TemplateKind tempKind) : base(tempKind)
        {

        }

        public override ErrorCode ExecMakeReport(string basePath)
        {
            string reportDataFilePath = Path.Combine(basePath, reportDataFileName);

            // The inner name is split into parts and the second one is taken as the test type, so
            // the split must give at least two elements.
            string[] sTestType = TestSetting.SplitSettingParam(setting.InnerName);

            string templateFilePath = GetTemplateFullPath(sTestType[1]);

            string resFilePath = basePath + "\\";

            // A missing template makes the method return ReportTemplateNotExist without creating
            // the folder or writing data.
            ErrorCode errCode = File.Exists(templateFilePath) ? ErrorCode.None : ErrorCode.ReportTemplateNotExist;

            if (errCode == ErrorCode.None)
            {
                bool bSucceed = false;

                try
                {
                    // The output folder is created up front so both the data file and the filled
                    // document have somewhere to go.
                    if(!Directory.Exists(basePath))
                    {
                        Directory.CreateDirectory(basePath);
                    }

                    bSucceed = SaveJsonData(dataJObject, reportDataFilePath);
                    if (bSucceed)
                    {
                        bSucceed = ReplaceDoc(templateFilePath, reportDataFilePath, resFilePath);
                    }
                }
                catch (Exception ex)
                {
                    bSucceed = false;
                    LogWriter.Instance.WriteToLog(ex);
                }

                errCode = bSucceed ? ErrorCode.None : ErrorCode.ReportMakeFail;
            }

            return errCode;
        }

        public override ErrorCode PostMakeReport(string basePath, DocKind docKind = DocKind.Word, bool openFile = true)
        {
            string reportFilePath = GetReportFilePath();
            // An empty path set through SetReportFilePath falls back to basePath with report.docx
            // or record.docx.
            if (reportFilePath.Length <= 0)
            {
                reportFilePath = Path.Combine(basePath, GetReportFileName());
            }
            if (docKind == DocKind.PDF)
            {
                reportFilePath = Path.ChangeExtension(reportFilePath, "pdf");
            }

            string reportHeaderFile = GetTemplatePath() + reportTableHeaderFileName;

            bool bSucceed = true;
            try
            {
                if (File.Exists(reportFilePath))
                {
                    File.Delete(reportFilePath);
                }

                // If the header file exists but fails to open, nothing is saved and the report
                // is marked as failed.
                if (File.Exists(reportHeaderFile))
                {
                    IntPtr headerFile = ReportWrapper.ReportWrapper.RTOpen(reportHeaderFile, "", "");
                    if (headerFile != IntPtr.Zero)
                    {
                        // Here the header is the merge target, so the saved file starts with the
                        // header and the test report follows it.
                        bSucceed = ReportWrapper.ReportWrapper.RTMerge(headerFile, reportHandler, false);
                        if (bSucceed)
                        {
                            bSucceed = ReportWrapper.ReportWrapper.RTUpdateFields(headerFile);
                        }

                        if (bSucceed)
                        {
                            if (docKind == DocKind.Word)
                            {
                                bSucceed = ReportWrapper.ReportWrapper.RTSaveAsDoc(headerFile, reportFilePath);
                            }
                            else
                            {
                                bSucceed = ReportWrapper.ReportWrapper.RTSaveAsPdf(headerFile, reportFilePath);
                            }
                        }

                        // The header handle is closed after the save whether or not the merge,
                        // update or save succeeded.
                        ReportWrapper.ReportWrapper.RTClose(headerFile);
                    }
                    else
                    {
                        bSucceed = false;
                    }
                }
                else
                {
                    // With no header file, the filled report itself is updated and saved.
                    bSucceed = ReportWrapper.ReportWrapper.RTUpdateFields(reportHandler);

                    if (bSucceed)
                    {
                        if (docKind == DocKind.Word)
                        {
                            bSucceed = ReportWrapper.ReportWrapper.RTSaveAsDoc(reportHandler, reportFilePath);
                        }
                        else
                        {
                            bSucceed = ReportWrapper.ReportWrapper.RTSaveAsPdf(reportHandler, reportFilePath);
                        }
                    }
                }

                // reportHandler is closed on both paths once the header handle is done with.
                ReportWrapper.ReportWrapper.RTClose(reportHandler);

                // The file is opened only when every step succeeded and the caller asked for it.
                if (bSucceed && openFile)
                {
                    OpenDocFile(reportFilePath);
                }
            }
            catch (Exception ex)
            {
                bSucceed = false;

                LogWriter.Instance.WriteToLog(ex);
            }

            return bSucceed ? ErrorCode.None : ErrorCode.ReportMakeFail;
        }
    }
}
