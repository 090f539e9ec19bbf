using System.Resources;

namespace IxvoTro
{
    /// <summary>Texts of the client (Resource.resx).</summary>
    internal static class Resource
    {
        /// <summary>
        /// The base name "IxvoTro.Resource" must match the embedded resource. It is a different one
        /// from Properties.Resources, so the shared keys can hold different texts.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("IxvoTro.Resource", typeof(Resource).Assembly);

        /// <summary>
        /// Each getter reads the resource anew with the current UI culture, so a culture change
        /// shows on the next read. A missing key gives null, not an exception.
        /// </summary>
        internal static string IDS_About
        {
            get { return resourceManager.GetString("IDS_About"); }
        }

        internal static string IDS_Auth
        {
            get { return resourceManager.GetString("IDS_Auth"); }
        }

        internal static string IDS_BackupDlgTitle
        {
            get { return resourceManager.GetString("IDS_BackupDlgTitle"); }
        }

        internal static string IDS_BmpFileFilter
        {
            get { return resourceManager.GetString("IDS_BmpFileFilter"); }
        }

        internal static string IDS_CSVExportSetting
        {
            get { return resourceManager.GetString("IDS_CSVExportSetting"); }
        }

        internal static string IDS_CSVFileFilter
        {
            get { return resourceManager.GetString("IDS_CSVFileFilter"); }
        }

        internal static string IDS_ChangePassword
        {
            get { return resourceManager.GetString("IDS_ChangePassword"); }
        }

        internal static string IDS_ChineseReport
        {
            get { return resourceManager.GetString("IDS_ChineseReport"); }
        }

        internal static string IDS_DAQTestFileFilter
        {
            get { return resourceManager.GetString("IDS_DAQTestFileFilter"); }
        }

        internal static string IDS_EnglishReport
        {
            get { return resourceManager.GetString("IDS_EnglishReport"); }
        }

        internal static string IDS_ExportPermitFilter
        {
            get { return resourceManager.GetString("IDS_ExportPermitFilter"); }
        }

        internal static string IDS_ExportProject
        {
            get { return resourceManager.GetString("IDS_ExportProject"); }
        }

        internal static string IDS_ImportProject
        {
            get { return resourceManager.GetString("IDS_ImportProject"); }
        }

        internal static string IDS_LoginDlgTitle
        {
            get { return resourceManager.GetString("IDS_LoginDlgTitle"); }
        }

        internal static string IDS_MailSetting
        {
            get { return resourceManager.GetString("IDS_MailSetting"); }
        }

        internal static string IDS_MakeReport
        {
            get { return resourceManager.GetString("IDS_MakeReport"); }
        }

        internal static string IDS_ManageSoft
        {
            get { return resourceManager.GetString("IDS_ManageSoft"); }
        }

        internal static string IDS_New
        {
            get { return resourceManager.GetString("IDS_New"); }
        }

        internal static string IDS_NewBench
        {
            get { return resourceManager.GetString("IDS_NewBench"); }
        }

        internal static string IDS_NewDevice
        {
            get { return resourceManager.GetString("IDS_NewDevice"); }
        }

        internal static string IDS_NewProject
        {
            get { return resourceManager.GetString("IDS_NewProject"); }
        }

        internal static string IDS_NewRole
        {
            get { return resourceManager.GetString("IDS_NewRole"); }
        }

        internal static string IDS_NewTest
        {
            get { return resourceManager.GetString("IDS_NewTest"); }
        }

        internal static string IDS_NewUser
        {
            get { return resourceManager.GetString("IDS_NewUser"); }
        }

        internal static string IDS_OfflineData
        {
            get { return resourceManager.GetString("IDS_OfflineData"); }
        }

        internal static string IDS_ReportFileFilter
        {
            get { return resourceManager.GetString("IDS_ReportFileFilter"); }
        }

        internal static string IDS_ReportPDFFilter
        {
            get { return resourceManager.GetString("IDS_ReportPDFFilter"); }
        }

        internal static string IDS_ReportTemplateFilter
        {
            get { return resourceManager.GetString("IDS_ReportTemplateFilter"); }
        }

        internal static string IDS_SystemDlgTitle
        {
            get { return resourceManager.GetString("IDS_SystemDlgTitle"); }
        }

        internal static string IDS_TimeLongFmt
        {
            get { return resourceManager.GetString("IDS_TimeLongFmt"); }
        }

        internal static string IDS_TrialVersion
        {
            get { return resourceManager.GetString("IDS_TrialVersion"); }
        }
    }
}
