using System.Resources;

namespace MelviRix.Monitor
{
    /// <summary>Texts of this assembly (Resource.resx).</summary>
    internal static class Resource
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("MelviRix.Monitor.Resource", typeof(Resource).Assembly);

        internal static string IDS_DisplaySetting
        {
            get { return resourceManager.GetString("IDS_DisplaySetting"); }
        }
    }
}
