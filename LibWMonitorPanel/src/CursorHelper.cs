using System;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>Puts a pair of range cursors in order and into bounds.</summary>
    public static class CursorHelper
    {
        /// <summary>Swaps the cursors so that cursorA &lt;= cursorB.</summary>
        public static void CheckCursor(ref long cursorA, ref long cursorB)
        {
            if (cursorA > cursorB)
            {
                long tmp = cursorA;
                cursorA = cursorB;
                cursorB = tmp;
            }
        }

        /// <summary>Orders the cursors and clips them to the data numbers the provider holds.</summary>
        public static void CheckCursor(IDataProvider provider, ref long cursorA, ref long cursorB)
        {
            CheckCursor(ref cursorA, ref cursorB);
            if (provider != null && provider.DataNum > 0)
            {
                long first = provider.OriginNo;
                long last = provider.NextNo - 1;
                cursorA = Math.Min(Math.Max(cursorA, first), last);
                cursorB = Math.Min(Math.Max(cursorB, first), last);
            }
        }

        /// <summary>
        /// Shortens the range to at most maxNum data numbers from cursorA on; false when it had to.
        /// </summary>
        public static bool LimitCursor(ref long cursorA, ref long cursorB, int maxNum)
        {
            CheckCursor(ref cursorA, ref cursorB);
            if (cursorB - cursorA + 1 > maxNum)
            {
                cursorB = cursorA + maxNum - 1;
                return false;
            }
            return true;
        }
    }
}
