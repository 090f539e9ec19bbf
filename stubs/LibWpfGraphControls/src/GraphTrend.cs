// Stands in for the maker's graph renderer (MelviRix.Graph.Trend): the trend update modes.
namespace MelviRix.Graph.Trend
{
    /// <summary>How a trend redraws on new data (the spellings callers use).</summary>
    public enum UpdateMode
    {
        Normal,
        Dynamic_Normal = Normal,
        WithScroll,
        Appending,
        Surround,
        WithBrush,
        Selfset,
        UPDATE_FLUSH,
        TOTAL,
    }
}

namespace MelviRix.Graph.Trend
{
    /// <summary>How a trend monitor lays out its groups.</summary>
    public enum TrendDisplayType
    {
        Single,
        Group,
        Group_Merge,
    }

    /// <summary>Trend cursor options the renderer reads.</summary>
    public static class TrendCursor
    {
        /// <summary>Print the cursor readings with a printed trend.</summary>
        public static bool PrintDetail = true;
    }
}

namespace MelviRix.Graph.Monitor
{
    /// <summary>Colours of the digital (value board) display, set by the client's skin.</summary>
    public static class DigitalColor
    {
        public static System.Drawing.Color Back = System.Drawing.Color.White;
        public static System.Drawing.Color BoardBack = System.Drawing.Color.WhiteSmoke;
        public static System.Drawing.Color BorderLine = System.Drawing.Color.Gray;
        public static System.Drawing.Color Offset = System.Drawing.Color.DarkGray;
        public static System.Drawing.Color ScrollbarBack = System.Drawing.Color.White;
        public static System.Drawing.Color ScrollbarFore = System.Drawing.Color.DarkGray;
    }
}
