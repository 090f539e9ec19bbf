using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;

namespace MelviRix.Message
{
    /// <summary>
    /// Looks up the display strings of this assembly's Resource table. A name the table lacks is
    /// returned as it is, so a caller always gets text; an error code is looked up by its first
    /// declared name.
    /// </summary>
    public class ResourceHelper
    {
        private static readonly ResourceHelper helper = new ResourceHelper();

        private readonly ResourceManager resourceManager =
            new ResourceManager("MelviRix.Message.Resource", typeof(ResourceHelper).Assembly);

        private readonly Dictionary<ErrorCode, string> errorCodeNames = new Dictionary<ErrorCode, string>();

        public static ResourceHelper Helper
        {
            get { return helper; }
        }

        private ResourceHelper()
        {
            // Fields come in declaration order, so an alias never takes the place of the name
            // declared first for its value.
            foreach (FieldInfo field in typeof(ErrorCode).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var code = (ErrorCode)field.GetValue(null);
                if (!errorCodeNames.ContainsKey(code))
                {
                    errorCodeNames.Add(code, field.Name);
                }
            }
        }

        public string GetString(string name)
        {
            string text = null;
            try
            {
                text = resourceManager.GetString(name);
            }
            catch (MissingManifestResourceException)
            {
            }

            return text ?? name;
        }

        public string GetString(ErrorCode code)
        {
            string name;
            if (!errorCodeNames.TryGetValue(code, out name))
            {
                name = ((int)code).ToString();
            }

            return GetString(name);
        }
    }
}
