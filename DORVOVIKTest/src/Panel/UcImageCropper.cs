using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Image = System.Drawing.Image;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Shows a snapshot and lets the user drag a rectangle over it; GetCroppedImage returns that part
    /// of the picture (CameraWindow keeps the whole snapshot when nothing is selected).
    /// </summary>
    public class UcImageCropper : UserControl
    {
        /// <summary>
        /// Uniform keeps the picture's aspect ratio; GetCroppedImage divides by this control's size
        /// to convert to picture pixels.
        /// </summary>
        private readonly System.Windows.Controls.Image imageCtrl = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
        private readonly Rectangle selection = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 1, Visibility = Visibility.Collapsed };
        /// <summary>
        /// A transparent background makes the whole canvas hit-testable, so a drag can start on an
        /// empty area. With a null background it would receive no mouse events there.
        /// </summary>
        private readonly Canvas canvas = new Canvas { Background = Brushes.Transparent };
        private Image image;
        private Point start;
        private Rect selected = Rect.Empty;

        public UcImageCropper()
        {
            Grid grid = new Grid();
            grid.Children.Add(imageCtrl);
            canvas.Children.Add(selection);
            grid.Children.Add(canvas);
            Content = grid;

            canvas.MouseLeftButtonDown += (s, e) =>
            {
                // Points are taken relative to the image control, not the canvas, so selections
                // are already in displayed-picture coordinates.
                start = e.GetPosition(imageCtrl);
                selected = Rect.Empty;
                // Capture keeps move and up events coming even after the pointer leaves the
                // canvas. The IsMouseCaptured checks below rely on it.
                canvas.CaptureMouse();
            };
            canvas.MouseMove += (s, e) =>
            {
                if (!canvas.IsMouseCaptured)
                    return;
                // Rect built from two points contains both of them, so dragging up or to the left
                // also gives a positive size.
                ShowSelection(new Rect(start, e.GetPosition(imageCtrl)));
            };
            canvas.MouseLeftButtonUp += (s, e) =>
            {
                if (!canvas.IsMouseCaptured)
                    return;
                canvas.ReleaseMouseCapture();
                // The rectangle may extend past the picture; GetCroppedImage clamps it.
                selected = new Rect(start, e.GetPosition(imageCtrl));
                ShowSelection(selected);
            };
        }

        /// <summary>The picture to crop; setting it clears the selection.</summary>
        public Image Image
        {
            get { return image; }
            set
            {
                image = value;
                selected = Rect.Empty;
                selection.Visibility = Visibility.Collapsed;
                imageCtrl.Source = (value == null) ? null : ImageHelper.BitmapToBitmapImage(value);
            }
        }

        /// <summary>
        /// The selected part of the picture in its own pixels, or null without a picture or a
        /// selection of at least one pixel.
        /// </summary>
        public Image GetCroppedImage()
        {
            if (image == null || selected.IsEmpty || imageCtrl.ActualWidth <= 0 || imageCtrl.ActualHeight <= 0)
                return null;

            // Example: a 1920-pixel-wide picture shown 640 wide gives scaleX 3, so a selection
            // starting at x 100 starts at pixel 300.
            double scaleX = image.Width / imageCtrl.ActualWidth;
            double scaleY = image.Height / imageCtrl.ActualHeight;
            // A drag that starts outside the picture gives negative coordinates, and these are
            // clamped to its edge.
            int x = (int)System.Math.Max(0, selected.X * scaleX);
            int y = (int)System.Math.Max(0, selected.Y * scaleY);
            int right = (int)System.Math.Min(image.Width, selected.Right * scaleX);
            int bottom = (int)System.Math.Min(image.Height, selected.Bottom * scaleY);
            // A plain click, or a selection lying wholly outside the picture, leaves less than one
            // pixel.
            if (right - x < 1 || bottom - y < 1)
                return null;

            // Clone with a rectangle needs a Bitmap, and Image may be another subclass.
            System.Drawing.Bitmap source = new System.Drawing.Bitmap(image);
            return source.Clone(new System.Drawing.Rectangle(x, y, right - x, bottom - y), source.PixelFormat);
        }

        private void ShowSelection(Rect rect)
        {
            // The selection is stored relative to the image control, so it is shifted by that
            // control's offset on the canvas.
            Point origin = imageCtrl.TranslatePoint(new Point(0, 0), canvas);
            Canvas.SetLeft(selection, origin.X + rect.X);
            Canvas.SetTop(selection, origin.Y + rect.Y);
            selection.Width = rect.Width;
            selection.Height = rect.Height;
            selection.Visibility = Visibility.Visible;
        }
    }
}
