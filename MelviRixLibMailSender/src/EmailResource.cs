using System.Resources;

namespace MelviRix.LibMailSender
{
    /// <summary>The texts of the EmailCode results; a code the table lacks gives its name.</summary>
    public class EmailResource
    {
        private static readonly ResourceManager resourceManager =
            new ResourceManager("MelviRix.LibMailSender.EmailResource", typeof(EmailResource).Assembly);

        public static string GetString(EmailCode code)
        {
            return resourceManager.GetString(code.ToString()) ?? code.ToString();
        }
    }
}
