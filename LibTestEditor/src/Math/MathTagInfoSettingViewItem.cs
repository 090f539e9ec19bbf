/*
 * Exposes one TagConfig to data binding as properties that read and write straight through to its
 * tagInfo and channelInfo fields. The string properties ending in Disp format numbers with the
 * tag's DecimalPoint and parse edited text back, keeping the previous number when parsing fails.
 * The Min and Max setters work together to keep min below max by at least one display step of
 * 10^-DecimalPoint. The DecimalPoint setter re-announces every dependent display string. The text
 * setters trim tag numbers, comments and units with the static length, width and character helpers
 * at the end of the class.
 */
using MelviRix.Data.Core;
using System;
using System.Text;

namespace MelviRix.Math
{
    public class MathTagInfoSettingViewItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every tag property reads and writes through this object; IsEnabled is the only value
        /// kept on the item itself.
        /// </summary>
        TagConfig tag;
        public TagInfo TagInfo { get { return tag.tagInfo; } }
        /// <summary>
        /// TagNo limit in characters, applied after the character filter.
        /// </summary>
        public const int tagNoLength = 16;
        /// <summary>
        /// TagComment limit in width units, where full-width characters count as 2 (see
        /// CutString02).
        /// </summary>
        public const int tagCommentLength = 32;
        /// <summary>
        /// Unit limit in the same width units; three full-width characters already fill it.
        /// </summary>
        private const int unitLength = 6;

        public string No
        {
            get
            {
                // Shows the zero-based index as one-based, so index 0 displays as "1".
                return (tag.tagInfo.index + 1).ToString();
            }
        }
        public string MathExpression
        {
            get
            {
                return tag.expression;
            }
            set
            {
                tag.expression = value;
            }
        }
        public int DecimalPoint
        {
            get
            {
                return tag.tagInfo.channelInfo.decimalPoint;
            }
            set
            {
                // The decimal count is stored both in channelInfo and, as a short, in tagInfo, so
                // the two copies agree.
                tag.tagInfo.channelInfo.decimalPoint = value;
                tag.tagInfo.decimalPoint = (short)value;

                // Each display string formatted with DecimalPoint is re-announced so bound views
                // reformat; e.g. 1.5 shows as "1.50" after changing to 2.
                Changed("MinDisp");
                Changed("MaxDisp");
                Changed("ADisp");
                Changed("BDisp");
                Changed("AlarmValueDisp01");
                Changed("AlarmValueDisp02");
                Changed("AlarmValueDisp03");
                Changed("AlarmValueDisp04");
            }
        }
        public double Min
        {
            get
            {
                return tag.tagInfo.channelInfo.min;
            }
            set
            {
                // A min at or above Max is replaced by one display step below Max; e.g. Max 100
                // with DecimalPoint 1, setting 150 stores 99.9.
                if (value < Max)
                {
                    tag.tagInfo.channelInfo.min = value;
                }
                else
                {
                    tag.tagInfo.channelInfo.min = Max - System.Math.Pow(10.0, -DecimalPoint);
                }

                // Reached only when subtracting the step still left min not below Max, as
                // floating-point rounding can at large magnitudes; Max is then pushed one step
                // above through its own setter.
                if (tag.tagInfo.channelInfo.min >= Max)
                {
                    Max = Min + System.Math.Pow(10.0, -DecimalPoint);
                    Changed("MaxDisp");
                }
            }
        }
        public string MinDisp
        {
            get
            {
                return GetStringByDecimalPoints(Min, DecimalPoint);
            }
            set
            {
                // Unparseable text leaves Min unchanged, since ParseDoubleValue falls back to the
                // current value.
                Min = ParseDoubleValue(value, Min);
            }
        }
        public double Max
        {
            get
            {
                return tag.tagInfo.channelInfo.max;
            }
            set
            {
                // Mirror of Min: e.g. Min 0 with DecimalPoint 2, setting -5 stores 0.01.
                if (value > Min)
                {
                    tag.tagInfo.channelInfo.max = value;
                }
                else
                {
                    tag.tagInfo.channelInfo.max = Min + System.Math.Pow(10.0, -DecimalPoint);
                }

                // Same fallback as in Min, but here Min is pulled down by writing its field
                // directly, so this setter does not call back into Min.
                if (tag.tagInfo.channelInfo.max <= Min)
                {
                    tag.tagInfo.channelInfo.min = Max - System.Math.Pow(10.0, -DecimalPoint);
                    Changed("MinDisp");
                }
            }
        }
        public string MaxDisp
        {
            get
            {
                return GetStringByDecimalPoints(Max, DecimalPoint);
            }
            set
            {
                Max = ParseDoubleValue(value, Max);
            }
        }
        public string Unit
        {
            get
            {
                return tag.tagInfo.channelInfo.unit;
            }
            set
            {
                // Trimmed to 6 width units; half-width characters outside the accepted ASCII set
                // are dropped rather than counted.
                tag.tagInfo.channelInfo.unit = CutString02(value, unitLength);
            }
        }

        /// <summary>
        /// Tag No
        /// </summary>
        public string TagNo
        {
            get
            {
                return tag.tagInfo.tagNo;
            }
            set
            {
                // Rejected characters are removed before cutting to 16, so the limit counts only
                // kept characters.
                var tmp = FilterASCIIString(value);
                tmp = CutString(tmp, tagNoLength);
                tag.tagInfo.tagNo = tmp;
                // Written to both tagInfo and channelInfo so the two tag numbers stay identical.
                tag.tagInfo.channelInfo.tagNo = tmp;
                Changed("TagNo");
            }
        }
        /// <summary>
        /// Tag Comment
        /// </summary>
        public string TagComment
        {
            get
            {
                return tag.tagInfo.tagComment;
            }
            set
            {
                // Cut by display width, not character count: 16 full-width characters already
                // reach 32.
                var tmp = CutString02(value, tagCommentLength);
                tag.tagInfo.tagComment = tmp;
                tag.tagInfo.channelInfo.tagComment = tmp;
                Changed("TagComment");
            }
        }

        /// <summary>
        /// The four alarm slots map to indices 0–3 of alarmTypes and alarmValues, which must each
        /// hold at least four entries.
        /// </summary>
        public short AlarmType01
        {
            get { return tag.alarmTypes[0]; }
            set { tag.alarmTypes[0] = value; }
        }
        public double AlarmValue01
        {
            get { return tag.alarmValues[0]; }
            set { tag.alarmValues[0] = value; }
        }
        public short AlarmType02
        {
            get { return tag.alarmTypes[1]; }
            set { tag.alarmTypes[1] = value; }
        }
        public double AlarmValue02
        {
            get { return tag.alarmValues[1]; }
            set { tag.alarmValues[1] = value; }
        }
        public short AlarmType03
        {
            get { return tag.alarmTypes[2]; }
            set { tag.alarmTypes[2] = value; }
        }
        public double AlarmValue03
        {
            get { return tag.alarmValues[2]; }
            set { tag.alarmValues[2] = value; }
        }
        public short AlarmType04
        {
            get { return tag.alarmTypes[3]; }
            set { tag.alarmTypes[3] = value; }
        }
        public double AlarmValue04
        {
            get { return tag.alarmValues[3]; }
            set { tag.alarmValues[3] = value; }
        }
        /// <summary>
        /// Formatted with the tag's DecimalPoint, the same precision used for MinDisp and MaxDisp.
        /// </summary>
        public string AlarmValueDisp01
        {
            get
            {
                return GetStringByDecimalPoints(AlarmValue01, DecimalPoint);
            }
            set
            {
                AlarmValue01 = ParseDoubleValue(value, AlarmValue01);
            }
        }
        public string AlarmValueDisp02
        {
            get
            {
                return GetStringByDecimalPoints(AlarmValue02, DecimalPoint);
            }
            set
            {
                AlarmValue02 = ParseDoubleValue(value, AlarmValue02);
            }
        }
        public string AlarmValueDisp03
        {
            get
            {
                return GetStringByDecimalPoints(AlarmValue03, DecimalPoint);
            }
            set
            {
                AlarmValue03 = ParseDoubleValue(value, AlarmValue03);
            }
        }
        public string AlarmValueDisp04
        {
            get
            {
                return GetStringByDecimalPoints(AlarmValue04, DecimalPoint);
            }
            set
            {
                AlarmValue04 = ParseDoubleValue(value, AlarmValue04);
            }
        }

        public bool IsEnabled { get; set; }

        public int TLogTime
        {
            get { return tag.tlogTime; }
            set { tag.tlogTime = value; }
        }

        /// <summary>
        /// Only stores the tag. IsEnabled defaults to true and lives on this item, not in the tag.
        /// </summary>
        public MathTagInfoSettingViewItem(TagConfig tag, bool isEnabled = true)
            : base()
        {
            this.tag = tag;
            IsEnabled = isEnabled;
        }

        string GetStringByDecimalPoints(double val, int de)
        {
            // Builds a custom format of "0." followed by de zeros; e.g. de 3 gives "0.000", so 2.5
            // prints as "2.500" and extra digits are rounded.
            var tmp = "0.";
            for (int i = 0; i < de; i++)
            {
                tmp += "0";
            }

            return val.ToString(tmp);
        }

        double ParseDoubleValue(string strVal, double oldVal)
        {
            double ans = 0.0;
            double tmp = 0.0;
            // Parses with the current culture, like the ToString formatting above; on failure it
            // returns oldVal, so "abc" keeps the previous number.
            if (double.TryParse(strVal, out tmp))
            {
                ans = tmp;
            }
            else
            {
                ans = oldVal;
            }

            return ans;
        }

        /// <summary>
        /// 截取到指定的长度的文本
        /// </summary>
        /// <param name="str">要处理的文本</param>
        /// <param name="length">截取长度</param>
        /// <returns></returns>
        protected static string CutString(string str, int length)
        {
            string ans;
            // Counts UTF-16 characters and keeps the first length of them; str must not be null.
            if (str.Length > length)
            {
                ans = str.Substring(0, length);
            }
            else
            {
                ans = str;
            }

            return ans;
        }

        /// <summary>
        /// 截取到指定的长度的文本(长度超出的字符不显示)
        /// </summary>
        /// <param name="str">要处理的文本</param>
        /// <param name="length">截取长度</param>
        /// <returns></returns>
        protected static string CutString02(string str, int length)
        {
            // Keeps the longest prefix whose width fits length: accepted half-width ASCII counts
            // 1, full-width counts 2, and other half-width characters are skipped without
            // counting. E.g. with length 6, "AB" followed by three full-width characters keeps
            // "AB" and two of them, for width 6.
            char[] charArr = str.ToCharArray();

            // 遍历charArr, 如果大于length则跳出
            string dispStr = "";
            int len = 0;
            for (int i = 0; i < charArr.Length; i++)
            {
                // Width is decided by Encoding.Default, so which characters count as full-width
                // depends on that encoding.
                if (IsHalfChar(charArr, i))
                {
                    // 半角文字
                    if (IsASCIIChar(charArr[i]))
                    {
                        len++;
                    }
                    else
                    {
                        // A skipped character is dropped, but scanning continues with the next
                        // one.
                        continue;
                    }
                }
                else
                {
                    // 全角文字
                    len += 2;
                }

                // Stops at the first character that would overflow, so a narrower character
                // further on is not squeezed in.
                if (len > length)
                {
                    break;
                }
                else
                {
                    dispStr += charArr[i].ToString();
                }
            }

            return dispStr;
        }

        /// <summary>
        /// 过滤掉不在ASCII码表里的字符
        /// </summary>
        /// <param name="str">要处理的文本</param>
        /// <returns></returns>
        protected static string FilterASCIIString(string str)
        {
            // Keeps, in order, each character that IsASCIIChar accepts; e.g. "Aé1" becomes "A1".
            var ans = "";
            for (int i = 0; i < str.Length; i++)
            {
                if (IsASCIIChar(str[i]))
                {
                    ans += str[i].ToString();
                }
            }

            return ans;
        }

        protected static bool IsASCIIChar(char c)
        {
            bool ans = false;
            int num = (int)c;
            // Accepts printable ASCII codes 32–126 and then rejects 39 and 59 within that range;
            // control characters and all non-ASCII characters fail.
            if (num >= 32 && num < 127)
            {
                ans = num == 39 || num == 59 ? false : true;
            }

            return ans;
        }

        /// <summary>
        /// 判断是否是半角文字(主要用于英语和中文混合的文章的情况下):true 半角 false 全角(与是否是控制字符无关)
        /// </summary>
        protected static bool IsHalfChar(char[] chars, int index)
        {
            // True when the character encodes to a single byte in Encoding.Default.
            return (System.Text.Encoding.Default.GetByteCount(chars, index, 1) == 1);
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name and does nothing when no handler is attached;
        /// the setters here call it only for the names they list.
        /// </summary>
        public void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
            }
        }
    }
}
