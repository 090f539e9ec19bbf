/*
 * Grid that draws its own cell borders on top of its normal rendering. It strokes a line at each
 * column's left offset and each row's top offset, then the right and bottom outer edges, all with
 * BorderBrush and BorderWidth. Every line goes through DrawSnappedLinesBetweenPoints, which pushes
 * guidelines so the strokes line up with device pixels.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelviRix.Test.Panel
{
    public class DORVOVIKGrid : Grid
    {
        public SolidColorBrush BorderBrush { get; set; } = Brushes.Black;
        public double BorderWidth { get; set; } = 1;

        public DORVOVIKGrid()
        {
        }

        protected override void OnRender(DrawingContext dc)
        {
            {
                base.OnRender(dc);

                // Offsets mark each cell's left or top edge, so the first definition at offset 0
                // gives the outer left or top border; with no definitions only the right and
                // bottom edges are drawn.
                var cols = this.ColumnDefinitions.ToList();
                var rows = this.RowDefinitions.ToList();

                var pen = new Pen(BorderBrush, BorderWidth);


                foreach (var colDef in cols)
                {
                    DrawSnappedLinesBetweenPoints(dc, pen, BorderWidth,
                                                  new Point(colDef.Offset, 0),
                                                  new Point(colDef.Offset, this.ActualHeight));
                }

                foreach (var rowDef in rows)
                {
                    DrawSnappedLinesBetweenPoints(dc, pen, BorderWidth,
                                                  new Point(0, rowDef.Offset),
                                                  new Point(this.ActualWidth, rowDef.Offset));
                }

                // Offsets cover only starting edges, so the far right and bottom edges are drawn
                // separately.
                DrawSnappedLinesBetweenPoints(dc, pen, BorderWidth,
                                              new Point(this.ActualWidth, 0),
                                              new Point(this.ActualWidth, this.ActualHeight));

                DrawSnappedLinesBetweenPoints(dc, pen, BorderWidth,
                                              new Point(0, this.ActualHeight),
                                              new Point(this.ActualWidth, this.ActualHeight));

            }
        }

        public void DrawSnappedLinesBetweenPoints(DrawingContext dc, Pen pen, double lineThickness, params Point[] points)
        {
            // Every point's X and Y becomes a guideline, so WPF snaps the rendering around them to
            // the pixel grid.
            var guidelines = new GuidelineSet();

            foreach (var point in points)
            {
                guidelines.GuidelinesX.Add(point.X);
                guidelines.GuidelinesY.Add(point.Y);
            }

            // Each point moves by half the thickness on both axes, for example with thickness 1
            // the point (10, 0) becomes (10.5, 0.5).
            var half = lineThickness / 2;
            points = points
                     .Select(p => new Point(p.X + half, p.Y + half))
                     .ToArray();

            dc.PushGuidelineSet(guidelines);

            //I added this loop becasue you may one to draw more than one line between the specified points
            //such as double or dashed lines
            for (var i = 0; i < points.Length - 1; i += 2)
            {
                // Points are used in pairs (0,1), (2,3) and so on, so a trailing odd point gets no
                // line.
                dc.DrawLine(pen, points[i], points[i + 1]);
            }

            // Popping removes the guideline set, so later drawing in OnRender is not snapped to
            // these guidelines.
            dc.Pop();
        }

    }
}
