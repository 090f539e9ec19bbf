/*
 * Shows a System.Drawing image in a WPF Image control by saving it as BMP into a memory stream,
 * decoding that into a frozen BitmapImage, and assigning it through the control's dispatcher.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Threading;
using Image = System.Drawing.Image;

namespace MelviRix.Test.Panel
{
    public partial class ImagePanel : UserControl
    {

        public ImagePanel()
        {
            InitializeComponent();
        }

        public void ShowImage(Image image)
        {
            BitmapImage bitmap;
            using (MemoryStream ms = new MemoryStream()) 
            {
                image.Save(ms, ImageFormat.Bmp);
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                ms.Seek(0, SeekOrigin.Begin);
                bitmap.StreamSource = ms;
                // OnLoad makes EndInit read the whole stream, which is needed because the stream
                // is disposed when the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
            }
            if (bitmap != null)
            {
                bitmap.Freeze();
                // The frozen bitmap can be used on the dispatcher thread. The assignment is
                // queued, so the image appears after this method returns.
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    this.imageCtrl.Source = bitmap;
                }), null);
            }
        }
    }
}
