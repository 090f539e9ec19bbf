using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelviRix.Driver
{
    /// <summary>
    /// Helper info for string
    /// </summary>
    public class StringHelper
    {
        /// <summary>
        /// convert utf8 string to unicode
        /// </summary>
        /// <param name="utf8String">utf8 string</param>
        /// <returns>the converted string</returns>
        public static string ConvertUtf8ToUnicode(string utf8String)
        {
            // create two different encodings.
            Encoding utf8 = Encoding.UTF8;
            // Encoding.Unicode is UTF-16 little-endian. A .NET string is already UTF-16, so
            // converting through bytes gives back the same text.
            Encoding unicode = Encoding.Unicode;

            // convert the string into a byte[].
            byte[] utf8Bytes = utf8.GetBytes(utf8String);

            // perform the conversion from one encoding to the other.
            byte[] unicodeBytes = Encoding.Convert(utf8, unicode, utf8Bytes);

            // convert the new byte[] into a char[] and then into a string.
            return unicode.GetString(unicodeBytes);
        }

        /// <summary>
        /// convert unicode string to utf8
        /// </summary>
        /// <param name="utf16String">unicode string</param>
        /// <returns>the converted string</returns>
        public static string ConvertUnicodeToUtf8(string utf16String)
        {
            // create two different encodings.
            Encoding unicode = Encoding.Unicode;
            // GetString decodes UTF-8 back into a .NET UTF-16 string, so the result matches the
            // input text; no UTF-8 string is kept.
            Encoding utf8 = Encoding.UTF8;

            // convert the string into a byte[].
            byte[] unicodeBytes = unicode.GetBytes(utf16String);

            // perform the conversion from one encoding to the other.
            byte[] utf8Bytes = Encoding.Convert(unicode, utf8, unicodeBytes);

            // convert the new byte[] into a char[] and then into a string.
            return utf8.GetString(utf8Bytes);
        }

        /// <summary>
        /// Trim space at end.
        /// " room 1  ya  " => " room 1  ya"
        /// </summary>
        /// <param name="str">input string</param>
        /// <returns>output string</returns>
        public static string TrimSpace(string str)
        {
            // Only ' ' is removed, not tabs or other whitespace, and leading spaces stay, e.g. "
            // ab  " gives " ab". An all-space input gives "".
            int endIndex = str.Length;
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (str[i] != ' ') break;

                endIndex--;
            }

            return str.Substring(0, endIndex);
        }

        /// <summary>
        /// Trim single quotation mark.
        /// '''''room 1   ya''''''' => ''''room 1   ya''''''
        /// </summary>
        /// <param name="str">input string</param>
        /// <returns>output string</returns>
        public static string TrimSingleQuotationMark(string str)
        {
            string trimedstr = str;
            // At most one quote is removed from each end; a lone "'" becomes "".
            if (trimedstr.Length > 0 && trimedstr[0] == '\'')
            {
                trimedstr = trimedstr.Substring(1);
            }

            if (trimedstr.Length > 0 &&trimedstr[trimedstr.Length - 1] == '\'')
            {
                trimedstr = trimedstr.Substring(0, trimedstr.Length - 1);
            }

            return trimedstr;
        }

        /// <summary>
        /// Split parameter line by comma
        /// </summary>
        /// <param name="line">input string</param>
        /// <returns>output string</returns>
        public static string[] SplitParamLine(string line)
        {
            List<string> splitedParams = new List<string>();

            int startIndex = 0;
            bool insideStr = false;
            int index = 0;
            for (; index < line.Length; index++)
            {
                char c = line[index];

                // Commas inside single quotes do not split; e.g. "a,'b,c',d" gives a, 'b,c', d,
                // and the quotes stay in the field.
                if (insideStr == false && c == ',')
                {
                    if (startIndex < index)
                    {
                        // add whole non empty string
                        splitedParams.Add(line.Substring(startIndex, index - startIndex));
                    }
                    else if (startIndex == index)
                    {
                        // add empty string
                        splitedParams.Add("");
                    }
                    
                    // next string start index
                    startIndex = index + 1;
                }

                // single quotation mark must be kept
                {
                    if (c == '\'')
                    {
                        insideStr = !insideStr;
                    }
                }
            }

            // A trailing comma does not add a final empty field, e.g. "a," gives only "a", while
            // ",a" gives "" and "a".
            if (startIndex < index)
            {
                // add last string
                splitedParams.Add(line.Substring(startIndex, index - startIndex));
            }

            return splitedParams.ToArray();
        }

        /// <summary>
        /// Make parameter line by comma.
        /// </summary>
        /// <param name="param">input params</param>
        /// <returns>the composed string</returns>
        public static string MakeParamLine(string[] param)
        {
            // The opposite of SplitParamLine only when no field contains a comma outside quotes;
            // it adds no quoting itself.
            string returnStr = "";
            for (int i = 0; i < param.Length; i++)
            {
                returnStr += param[i];
                if (i != param.Length - 1)
                {
                    returnStr += ",";
                }
            }

            return returnStr;
        }
    }
}
