/*
 * Turns a packed channel or terminal number into a text label. The low 24 bits hold the number,
 * bits 30 and 31 choose plain, letter-prefix or letter-suffix form, and bits 24 to 29 give the
 * letter as an offset from 'A'. Both methods decode the same way and differ only in the CH or TE
 * tag.
 */
namespace MelviRix.Test.Base
{
	public class ChannelLabelMaker
	{
		#region CH/TER Number Macros

		private const uint CHNOTYPE_Numeric = 0x00000000;
		private const uint CHNOTYPE_CharPrefix = 0x40000000;
		private const uint CHNOTYPE_CharPostfix = 0x80000000;

		private const uint CHNOTYPE_NumericMask = 0x00FFFFFF;
		private const uint CHNOTYPE_CharMask = 0x3F000000;

		#endregion

		public static string MakeDevChannelLabel(uint chNo)
		{
			string ret = "";

			uint num = chNo & CHNOTYPE_NumericMask;
			// If both type bits are set, chType matches no case and the method returns an empty
			// string.
			uint chType = chNo & (CHNOTYPE_CharPrefix | CHNOTYPE_CharPostfix);

			if (chType == CHNOTYPE_Numeric)
				ret = string.Format("CH{0:000}", num);
			else if (chType == CHNOTYPE_CharPrefix || chType == CHNOTYPE_CharPostfix)
			{
				// For example, 0x41000005 has the prefix bit and letter offset 1, so it gives 'B'
				// and CHB005, while 0x81000005 gives CH005B.
				byte character = (byte)(((chNo & CHNOTYPE_CharMask) >> 24) + 65);
				if (chType == CHNOTYPE_CharPrefix)
					ret = string.Format("CH{0}{1:000}", (char)character, num);
				else if (chType == CHNOTYPE_CharPostfix)
					ret = string.Format("CH{1:000}{0}", (char)character, num);
			}

			return ret;
		}

		public static string MakeBenchTerminalLabel(uint terNo)
		{
			string ret = "";

			uint num = terNo & CHNOTYPE_NumericMask;
			uint terType = terNo & (CHNOTYPE_CharPrefix | CHNOTYPE_CharPostfix);

			// The format 000 is only a minimum width, so 7 gives TE007 and 1234 gives TE1234.
			if (terType == CHNOTYPE_Numeric)
				ret = string.Format("TE{0:000}", num);
			else if (terType == CHNOTYPE_CharPrefix || terType == CHNOTYPE_CharPostfix)
			{
				byte character = (byte)(((terNo & CHNOTYPE_CharMask) >> 24) + 65);
				if (terType == CHNOTYPE_CharPrefix)
					ret = string.Format("TE{0}{1:000}", (char)character, num);
				else if (terType == CHNOTYPE_CharPostfix)
					ret = string.Format("TE{1:000}{0}", (char)character, num);
			}

			return ret;
		}
	}
}
