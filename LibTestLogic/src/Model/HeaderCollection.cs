using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Test.Logic.Model.Monitor
{
    /// <summary>
    /// A cell of a multi-level grid header: columns StartX..EndX and levels StartY..EndY (level 0
    /// is the bottom row, next to the data).
    /// </summary>
    public class HeaderItem
    {
        public int StartX { get; set; }
        public int EndX { get; set; }
        public int StartY { get; set; }
        public int EndY { get; set; }
        public string Content { get; set; }
    }

    /// <summary>The header cells of a multi-level grid header.</summary>
    public class HeaderCollection : List<HeaderItem>
    {
        /// <summary>The top level used by any item (0 for a single header row).</summary>
        public int GetHeaderLevels()
        {
            return Count == 0 ? 0 : this.Max(h => h.EndY);
        }

        /// <summary>The item covering a column at a level, or null.</summary>
        public HeaderItem GetHeaderByLocation(int x, int y)
        {
            return this.FirstOrDefault(h => h.StartX <= x && x <= h.EndX && h.StartY <= y && y <= h.EndY);
        }
    }
}
