// Stands in for the maker's MelviRix.Platform library (drawing primitives of its graph renderer):
// only the members the client parts use.
using System;
using System.Windows.Forms;

namespace MelviRix.Platform
{
    /// <summary>How a drawn shape is filled.</summary>
    public enum FillMode
    {
        Hollow,
        Solid,
    }

    /// <summary>Renderer colours.</summary>
    public enum PColor
    {
        Black,
        White,
        LightGray,
    }

    /// <summary>Timers a graph pane can run.</summary>
    public enum TimerType
    {
        Scroll,
    }

    /// <summary>The Windows Forms control a graph pane draws on.</summary>
    public class CanvasContainer
    {
        public Control Owner { get; private set; }

        public CanvasContainer(Control owner)
        {
            this.Owner = owner;
        }
    }

    /// <summary>Drawing options the renderer reads.</summary>
    public static class DrawSetting
    {
        public static string fontName = "Arial";
    }
}
