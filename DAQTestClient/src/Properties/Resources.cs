using System.Resources;

namespace IxvoTro.Properties
{
    /// <summary>Texts of the client (Resources.resx).</summary>
    internal static class Resources
    {
        /// <summary>
        /// The base name must match the embedded resource's name. GetString looks up the current UI
        /// culture and returns null for a missing key.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("IxvoTro.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Shares key names with IxvoTro.Resource but not its values.
        /// </summary>
        internal static string IDS_About
        {
            get { return resourceManager.GetString("IDS_About"); }
        }

        internal static string IDS_Auth
        {
            get { return resourceManager.GetString("IDS_Auth"); }
        }

        internal static string IDS_ChangePassword
        {
            get { return resourceManager.GetString("IDS_ChangePassword"); }
        }

        internal static string IDS_DAQTestFileFilter
        {
            get { return resourceManager.GetString("IDS_DAQTestFileFilter"); }
        }

        internal static string IDS_NewProject
        {
            get { return resourceManager.GetString("IDS_NewProject"); }
        }

        internal static string IDS_TrialVersion
        {
            get { return resourceManager.GetString("IDS_TrialVersion"); }
        }
    }
}
