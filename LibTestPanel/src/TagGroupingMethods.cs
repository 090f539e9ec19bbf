using System;
using MelviRix.Monitor;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Grouping of a device's channels in the channel picker. The power analyzers (WT200, WT300,
    /// WT5000 through the WT driver) name their tags "&lt;module&gt;:&lt;function&gt;" ("E1:URMS",
    /// "SIGMA:P"); their channels are grouped by the module. Other device types are not grouped.
    /// </summary>
    public static class TagGroupingMethods
    {
        /// <summary>
        /// The grouping function of a device type name (DeviceHelper.GetDeviceTypeName), or null
        /// when that type's channels are not grouped.
        /// </summary>
        public static GetTagGroupNameHandler GetTagGroupingFunc(string devType)
        {
            if (devType != null && devType.StartsWith("WT", StringComparison.OrdinalIgnoreCase))
            {
                return GetModuleGroupName;
            }
            return null;
        }

        /// <summary>
        /// The text before the first ':' of the tag number; a tag without one (the command and
        /// read-back channels) is in a group of its own name.
        /// </summary>
        private static string GetModuleGroupName(string tagNo, string tagComment)
        {
            string name = tagNo ?? "";
            int pos = name.IndexOf(':');
            return pos > 0 ? name.Substring(0, pos) : name;
        }
    }
}
