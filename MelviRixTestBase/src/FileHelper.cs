/*
 * Turns any string into a usable file name by replacing each character that
 * Path.GetInvalidFileNameChars reports. Common punctuation gets a look-alike character or a dash,
 * tab and line controls become spaces, a few characters are dropped, and anything else becomes an
 * underscore. Which characters reach the switch depends on the platform's invalid set.
 */
using System.Text;
using System.IO;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 操作文件
    /// </summary>
    public class FileHelper
    {
        /// <summary>
        /// 过滤文件名
        /// </summary>
        /// <param name="arbitraryString"></param>
        /// <returns></returns>
        public static string GetSafeFilename(string arbitraryString)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // A string with no invalid character is returned as it is, without building a copy; an
            // empty string also takes this path, and a null string throws here.
            int replaceIndex = arbitraryString.IndexOfAny(invalidChars, 0);
            if (replaceIndex == -1)
            {
                return arbitraryString;
            }
            else
            {
                StringBuilder newName = new StringBuilder();
                int currentIndex = 0;

                // Each pass copies the valid run before the invalid character, appends its
                // replacement, then searches again just after it. On Windows, "a:b?c" gives "a-"
                // for the ':' at 1, then "b" and nothing for the '?' at 3, then the tail "c", so
                // the result is "a-bc".
                do
                {
                    newName.Append(arbitraryString, currentIndex, replaceIndex - currentIndex);
                    switch (arbitraryString[replaceIndex])
                    {
                        case '"':
                            newName.Append("''");
                            break;
                        case '<':
                            newName.Append('˂');
                            break;
                        case '>':
                            newName.Append('˃');
                            break;
                        case '|':
                            newName.Append('∣');
                            break;
                        case ':':
                            newName.Append('-');
                            break;
                        case '*':
                            newName.Append('∗');
                            break;
                        case '/':
                        case '\\':
                            newName.Append('⁄');
                            break;
                        // These characters are removed outright, so the result can be shorter than
                        // the input.
                        case '\0':
                        case '\f':
                        case '?':
                            break;
                        case '\t':
                        case '\n':
                        case '\v':
                        case '\r':
                            newName.Append(' ');
                            break;
                        default:
                            newName.Append('_');
                            break;
                    }

                    currentIndex = replaceIndex + 1;
                    replaceIndex = arbitraryString.IndexOfAny(invalidChars, currentIndex);
                } while (replaceIndex != -1);

                // Copies whatever follows the last invalid character; this may be empty.
                newName.Append(arbitraryString, currentIndex, arbitraryString.Length - currentIndex);
                return newName.ToString();
            }
        }
    }
}
