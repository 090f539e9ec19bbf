/*
 * Shared format strings for full timestamps, dates alone and 24-hour times alone, with year-first,
 * slash-separated dates.
 */
namespace MelviRix.Test.Base
{
    public class FormatInfo
    {
        public const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss";
        public const string DateFormat = "yyyy/MM/dd";
        public const string TimeFormat = "HH:mm:ss";
    }
}
