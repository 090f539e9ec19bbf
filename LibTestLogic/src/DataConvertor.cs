using System.Collections.Generic;
using System.Globalization;
using MelviRix.Test.Base;

namespace MelviRix.Test.Logic
{
    /// <summary>Value and name conversions for the test settings, their grids and reports.</summary>
    public static class DataConvertor
    {
        /// <summary>Name of the item with the given value, or "" when none has it.</summary>
        public static string GetName(List<NameValueItem> items, int value)
        {
            if (items != null)
            {
                foreach (NameValueItem item in items)
                {
                    if (item.Value == value)
                    {
                        return item.Name;
                    }
                }
            }
            return "";
        }

        /// <summary>A measured value's text as a number; empty or unreadable text is NaN.</summary>
        public static double StringToDouble(string value)
        {
            double d;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out d) ? d : double.NaN;
        }

        /// <summary>A number with deciPos decimals; NaN is "" (not measured).</summary>
        public static string DoubleToString(double value, int deciPos)
        {
            return double.IsNaN(value) ? "" : value.ToString("F" + deciPos);
        }

        /// <summary>A text field for a report: null is "".</summary>
        public static string FormatStringForReport(string value)
        {
            return value ?? "";
        }

        /// <summary>A measured value for a report with deciPos decimals; a text that is no number stays as it is.</summary>
        public static string FormatValueForReport(string value, short deciPos)
        {
            double d = StringToDouble(value);
            return double.IsNaN(d) ? FormatStringForReport(value) : DoubleToString(d, deciPos);
        }
    }
}
