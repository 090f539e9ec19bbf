// Stands in for the maker's graph renderer (MelviRix.Graph.Control): the Windows Forms control
// that hosts a graph pane.
using System.Drawing;
using System.Windows.Forms;
using MelviRix.Graph.Core;

namespace MelviRix.Graph.Control
{
    /// <summary>Windows Forms control holding one graph pane, which it lays out on resize.</summary>
    public class GraphControl : UserControl
    {
        protected GraphPane pane;

        public GraphControl()
        {
        }

        protected override void OnResize(System.EventArgs e)
        {
            base.OnResize(e);
            if (pane != null)
                pane.Arrange();
        }

        public Image GetImage()
        {
            var canvas = pane as GraphCanvas;
            return canvas != null ? canvas.GetImage() : null;
        }
    }
}
