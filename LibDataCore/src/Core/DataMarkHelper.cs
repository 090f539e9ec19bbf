using System;
using System.Globalization;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A mark can carry a cursor in its label: the arrow's data number, the label text, a
    /// display offset and two view flags. These helpers put them into a label and take them out.
    /// </summary>
    public static class DataMarkHelper
    {
        private const string Prefix = "\u001bMC|";

        public static string MakeMarkCursorParam(long arrow, string label, double offset, bool autoZoom, bool fixWidth)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}|{2:R}|{3}|{4}|{5}",
                Prefix, arrow, offset, autoZoom ? 1 : 0, fixWidth ? 1 : 0, label ?? "");
        }

        /// <summary>False (and label = text) when the text carries no cursor.</summary>
        public static bool TryParseMarkCursorParam(string text, out long arrow, out string label, out double offset, out bool autoZoom, out bool fixWidth)
        {
            arrow = -1;
            label = text;
            offset = 0;
            autoZoom = false;
            fixWidth = false;
            if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }
            string[] parts = text.Substring(Prefix.Length).Split(new[] { '|' }, 5);
            if (parts.Length != 5 ||
                !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out arrow) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
            {
                arrow = -1;
                offset = 0;
                return false;
            }
            autoZoom = parts[2] == "1";
            fixWidth = parts[3] == "1";
            label = parts[4];
            return true;
        }
    }
}
