using System;
using System.Linq;
using System.Reflection;
using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Makes the setting kind that a TestSetting's ClassName names: a class of that name in the
    /// MelviRix.Test.Logic namespace implementing ITestExtendable, from this library or from a test
    /// plug-in loaded into the program (Panels\).
    /// </summary>
    public static class TestSettingFactory
    {
        /// <summary>The kind wrapping setting (its extra data read back), or null for an unknown class name.</summary>
        public static ITestExtendable CreateTestSetting(TestSetting setting)
        {
            Type type = setting == null ? null : FindKind(setting.ClassName);
            return type == null ? null : (ITestExtendable)Activator.CreateInstance(type, setting);
        }

        /// <summary>A new setting of the named kind from a catalogue test's initial data, or null for an unknown class name.</summary>
        public static ITestExtendable CreateTestSetting(string className, JToken initData, byte[] ext)
        {
            Type type = FindKind(className);
            return type == null ? null : (ITestExtendable)Activator.CreateInstance(type, initData, ext);
        }

        private static Type FindKind(string className)
        {
            if (string.IsNullOrEmpty(className))
            {
                return null;
            }
            string fullName = typeof(TestSettingFactory).Namespace + "." + className;
            Type type = typeof(TestSettingFactory).Assembly.GetType(fullName);
            if (type == null)
            {
                type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                    .Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
            }
            return type != null && !type.IsAbstract && typeof(ITestExtendable).IsAssignableFrom(type) ? type : null;
        }
    }
}
