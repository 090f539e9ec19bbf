/*
 * Static helpers that turn entered text into numbers or dates with a fallback, and numbers into
 * fixed-decimal text. The parsers use the default value when parsing fails, and the numeric ones
 * clamp the result into the given range. The formatters map NaN to an empty string and infinities
 * to over-range markers.
 */
using System;

namespace MelviRix.Test.Panel
{
    public class TypeConvertHelper
    {
        public static float ToValue(string strValue, float defaultValue = 0f, float min = float.MinValue, float max = float.MaxValue)
        {
            float float_value = 0f;
            float value = defaultValue;
            if (float.TryParse(strValue, out float_value))
            {
                value = float_value;
            }
            // Clamping also applies to the default, e.g. ToValue("abc", 5f, 0f, 3f) returns 3, and
            // "-7" with range 0 to 10 returns 0. Max is checked first, so if min exceeds max the
            // result is min.
            if (value > max)
                value = max;
            if (value < min)
                value = min;
            return value;
        }

        public static string ToString(float value, int deciPos)
        {
            string result = "";

            if (float.IsNaN(value))
            {
                result = "";
            }
            else if (float.IsPositiveInfinity(value))
            {
                result = "+OVER";
            }
            else if (float.IsNegativeInfinity(value))
            {
                result = "-OVER";
            }
            else
            {
                // Fixed-point format with deciPos decimals, e.g. 3.14159 with 2 gives 3.14, using
                // the current culture's decimal separator.
                result = value.ToString(string.Format("F{0}", deciPos));
            }
            return result;
        }

        public static string ToString(double value, int deciPos)
        {
            string result = "";

            if (double.IsNaN(value))
            {
                result = "";
            }
            else if (double.IsPositiveInfinity(value))
            {
                result = "+OVER";
            }
            else if (double.IsNegativeInfinity(value))
            {
                result = "-OVER";
            }
            else
            {
                result = value.ToString(string.Format("F{0}", deciPos));
            }
            return result;
        }

        public static int ToValue(string strValue, int defaultValue = 0, int min = int.MinValue, int max = int.MaxValue)
        {
            int int_value = 0;
            int value = defaultValue;
            if (int.TryParse(strValue, out int_value))
            {
                value = int_value;
            }
            if (value > max)
                value = max;
            if (value < min)
                value = min;
            return value;
        }

        public static DateTime ToValue(string strValue, DateTime defaultValue)
        {
            DateTime date_value;
            DateTime value = defaultValue;
            // Parses with the current culture's date format; unlike the numeric overloads, no
            // range is applied.
            if (DateTime.TryParse(strValue, out date_value))
            {
                value = date_value;
            }
            return value;
        }
    }
}
