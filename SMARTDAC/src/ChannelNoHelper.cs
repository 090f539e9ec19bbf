/*
 * Packs and unpacks channel numbers held in a uint. The low 24 bits hold the numeric part and bits
 * 24–29 hold a letter offset from 'A'. Bit 30 marks a prefix letter and bit 31 a postfix letter.
 * The two Convert overloads and ConvertToDeviceChannelNo translate between that packed form and
 * text such as "0012" or "A005", and the driver uses the packed value as the channel key.
 */
using System;

using MelviRix.Log;

namespace MelviRix.Driver
{
    public class ChannelNoHelper
    {
        public const uint CHNOTYPE_Numeric = 0;
        public const uint CHNOTYPE_CharPrefix = 0x40000000;
        public const uint CHNOTYPE_CharPostfix = 0x80000000;
        public const uint CHNOTYPE_NumericMask = 0x00FFFFFF;
        public const uint CHNOTYPE_CharMask = 0x3F000000;

        /// <summary>
        /// Example: 0x42000005 has the prefix bit and letter offset 2, so it gives "CHC005". Plain
        /// 12 gives "CH0012", and 0x80000007 gives "CH007A". When both marker bits are set, no
        /// branch matches and "" is returned.
        /// </summary>
        public static string Convert(uint chNo)
        {
            string chNoStr = "";
            uint no = chNo & CHNOTYPE_NumericMask;
            uint type = chNo & (CHNOTYPE_CharPrefix | CHNOTYPE_CharPostfix);
            if (type == CHNOTYPE_Numeric)
            {
                chNoStr = string.Format("CH{0:0000}", no);
            }
            else if (type == CHNOTYPE_CharPrefix || (type == CHNOTYPE_CharPostfix))
            {
                char typeChar = (char)((chNo & CHNOTYPE_CharMask) >> 24);
                typeChar = (char)(typeChar + 'A');
                if (type == CHNOTYPE_CharPrefix)
                {
                    chNoStr = string.Format("CH{0}{1:000}", typeChar, no);
                }
                else if (type == CHNOTYPE_CharPostfix)
                {
                    chNoStr = string.Format("CH{1:000}{0}", typeChar, no);
                }
            }
            return chNoStr;
        }

        /// <summary>
        /// Decodes the same way as Convert(uint) but without the leading "CH", so 0x40000005 gives
        /// "A005".
        /// </summary>
        public static string ConvertToDeviceChannelNo(uint chNo)
        {
            string chNoStr = "";
            uint no = chNo & CHNOTYPE_NumericMask;
            uint type = chNo & (CHNOTYPE_CharPrefix | CHNOTYPE_CharPostfix);
            if (type == CHNOTYPE_Numeric)
            {
                chNoStr = string.Format("{0:0000}", no);
            }
            else if (type == CHNOTYPE_CharPrefix || (type == CHNOTYPE_CharPostfix))
            {
                char typeChar = (char)((chNo & CHNOTYPE_CharMask) >> 24);
                typeChar = (char)(typeChar + 'A');
                if (type == CHNOTYPE_CharPrefix)
                {
                    chNoStr = string.Format("{0}{1:000}", typeChar, no);
                }
                else if (type == CHNOTYPE_CharPostfix)
                {
                    chNoStr = string.Format("{1:000}{0}", typeChar, no);
                }
            }
            return chNoStr;
        }

        /// <summary>
        /// Only the digits are kept, so "CHA005" and "CHC005" both give 5, with no marker bits. The
        /// starting value 1 survives only when the text does not start with "CH", because a failed
        /// TryParse sets the result to 0.
        /// </summary>
        public static uint ConvertFromFullStr(string chFullNoStr)
        {
            uint chNo = 1;
            if (chFullNoStr.StartsWith("CHA") || chFullNoStr.StartsWith("CHC"))
            {
                uint.TryParse(chFullNoStr.Substring(3), out chNo);
            }
            else if (chFullNoStr.StartsWith("CH"))
            {
                uint.TryParse(chFullNoStr.Substring(2), out chNo);
            }
            return chNo;
        }

        /// <summary>
        /// Inverts ConvertToDeviceChannelNo for the numeric and prefix forms: "A005" gives
        /// 0x40000005 and "0012" gives 12. Unparsable digits leave 0, so "Axx" still yields the
        /// bare prefix bit.
        /// </summary>
        public static uint Convert(string chNoStr)
        {
            uint chNo = 0;
            if (chNoStr.StartsWith("A"))
            {
                uint.TryParse(chNoStr.Substring(1, chNoStr.Length - 1), out chNo);
                chNo = chNo | CHNOTYPE_CharPrefix;
            }
            else if (chNoStr.StartsWith("C"))
            {
                uint.TryParse(chNoStr.Substring(1, chNoStr.Length - 1), out chNo);
                // Shift binds tighter than &, so this is 2 << 24 masked to 0x02000000, and "C012"
                // becomes 0x4200000C.
                chNo = chNo | CHNOTYPE_CharPrefix | (CHNOTYPE_CharMask & (uint)('C' - 'A') << 24);
            }
            else
            {
                uint.TryParse(chNoStr, out chNo);
            }
            return chNo;
        }
	}
}
