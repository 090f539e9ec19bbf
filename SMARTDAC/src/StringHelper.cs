/*
 * String utilities used by the driver to parse and clean device replies. They cover encoding round
 * trips, trimming trailing spaces or enclosing quotes, and splitting or joining comma-separated
 * parameter lines where commas inside single quotes do not split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelviRix.Driver
{
    public class StringHelper
    {
        /// <summary>
        /// 把UTF-8编码的字符转为UTF-16编码
        /// </summary>
        public static string ConvertUtf8ToUnicode(string utf8String)
        {
            // The string is encoded to UTF-8 and then converted back to UTF-16, so well-formed
            // text comes back unchanged. Lone surrogates are replaced by the encoder's fallback.
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(utf8String);
            byte[] unicodeBytes = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, utf8Bytes);
            return Encoding.Unicode.GetString(unicodeBytes);
        }

        /// <summary>
        /// 把UTF-16编码的字符转为UTF-8编码
        /// </summary>
        public static string ConvertUnicodeToUtf8(string utf16String)
        {
            // Round-trips through UTF-16 and UTF-8 bytes, and the decoded result is again a .NET
            // string.
            Byte[] encodedBytes = Encoding.Unicode.GetBytes(utf16String);
            byte[] utf8Bytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, encodedBytes);
            return Encoding.UTF8.GetString(utf8Bytes);
        }

        /// <summary>
        /// Removes only trailing spaces: "ab  " gives "ab", and an all-space string gives "".
        /// </summary>
        public static string TrimSpace(string str)
        {
            int len = str.Length;
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (str[i] == ' ')
                {
                    len--;
                    continue;
                }
                break;
            }
            return str.Substring(0, len);
        }

        /// <summary>
        /// Removes at most one quote from each end: "'x'" gives "x", and a single "'" gives ""
        /// after the first removal.
        /// </summary>
        public static string TrimSingleQuotationMark(string str)
        {
            string ret = str;
            if (ret.Length > 0 && ret[0] == '\'')
            {
                ret = ret.Substring(1);
            }
            if (ret.Length > 0 && ret[ret.Length - 1] == '\'')
            {
                ret = ret.Substring(0, ret.Length - 1);
            }
            return ret;
        }

        /// <summary>
        /// Splits on commas outside single quotes and keeps the quotes in each item. For example,
        /// "SScan,1,'a,b'" gives "SScan", "1" and "'a,b'". Adjacent commas yield "", but a trailing
        /// comma adds no final empty item, so "a," gives just "a".
        /// </summary>
        public static string[] SplitParamLine(string line)
        {
            List<string> items = new List<string>();
            bool isString = false;
            int startIndex = 0;
            int i;
            for (i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (!isString && ch == ',')
                {
                    if (startIndex < i)
                    {
                        items.Add(line.Substring(startIndex, i - startIndex));
                    }
                    else if (startIndex == i)
                    {
                        items.Add("");
                    }
                    startIndex = i + 1;
                }
                if (ch == '\'')
                {
                    isString = !isString;
                }
            }
            if (startIndex < i)
            {
                items.Add(line.Substring(startIndex, i - startIndex));
            }
            return items.ToArray();
        }

        /// <summary>
        /// Joins the items with commas without adding quotes; an empty array gives "".
        /// </summary>
        public static string MakeParamLine(string[] param)
        {
            string ret = "";
            for (int i = 0; i < param.Length; i++)
            {
                ret += param[i];
                if (i != param.Length-1)
                {
                    ret += ",";
                }
            }
            return ret;
        }
    }
}
