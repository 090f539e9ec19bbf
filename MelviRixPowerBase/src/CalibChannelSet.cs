/*
 * Plain holder that pairs a channel index with a command type and a text value; it has no
 * behaviour of its own.
 */
using OptionEnum = MelviRix.Power.Data.OptionEnum;

namespace MelviRix.Power.Base
{
    public class CalibChannelSet
    {
        public int ChIndex { get; set; }
        public CalibProperty CmdType { get; set; }
        public string Value { get; set; }

        public CalibChannelSet()
        { }
    }
}
