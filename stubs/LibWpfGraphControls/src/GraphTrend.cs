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
