/*
 * Treats a unit as a temperature only when it exactly matches one of four spellings, with case and
 * spaces significant.
 */
using Xceed.Wpf.Toolkit;
using MelviRix.Monitor;
using MelviRix.Data.Core;
using MelviRix.Test.Script;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public class ChannelHelper
    {
        public static bool IsTemperatureChannel(string unit)
        {
            return (unit == "°C" ||
                    unit == "C" ||
                    unit == "℃"||
                    unit=="K");
        }
    }
}
