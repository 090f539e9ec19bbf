/*
 * Shows a System.Drawing image in the WPF image control. ShowImage encodes the image to BMP in
 * memory, decodes that into a frozen BitmapImage, and then queues the assignment to imageCtrl on
 * the control's dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for ImagePanel.xaml
    /// </summary>
    public partial class ImagePanel : UserControl
    {
        public ImagePanel()
        {
            InitializeComponent();


        }


        public void ShowImage(System.Drawing.Image image)
        {

            BitmapImage btm = null;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                btm = new BitmapImage();
                btm.BeginInit();
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                btm.StreamSource = ms;
                // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after
                // the using block disposes the memory stream.
                btm.CacheOption = BitmapCacheOption.OnLoad;
                btm.EndInit();
            }

            if (btm != null)
            {
                // Freezing lets a bitmap built on any thread be used on the UI thread. BeginInvoke
                // returns without waiting for the assignment.
                btm.Freeze();
                this.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
                {
                    imageCtrl.Source = btm;

                }));

            }



        }







    }
}
