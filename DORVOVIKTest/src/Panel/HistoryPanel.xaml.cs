/*
 * Shows a history text in a user control and converts images between GDI+ Image objects, byte
 * arrays and frozen WPF BitmapImage objects. The byte conversions wrap a MemoryStream in a
 * BinaryReader or BinaryWriter and pass it to SerializerHelper for the actual encoding.
 */
using MelviRix.Test.Logic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using MediaColor = System.Windows.Media.Color;
using MediaPixelFormat = System.Windows.Media.PixelFormat;
using Image = System.Drawing.Image;
using System.IO;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for HistoryPanel.xaml
    /// </summary>
    public partial class HistoryPanel : UserControl
    {
        public HistoryPanel()
        {
            InitializeComponent();
        }

        public void Setup(string text)
        {
            // The whole text block is replaced, not appended to.
            tbHistory.Text = text;
        }
    }

    class ImageHelper
    {
        /// <summary>
        /// The reader and stream are closed only after SerializerHelper returns the image.
        /// </summary>
        public static Image RestoreImage(byte[] buf)
        {
            MemoryStream buffer = new MemoryStream(buf);
            BinaryReader reader = new BinaryReader(buffer);
            Image image = SerializerHelper.RestoreImage(reader);
            reader.Close();
            buffer.Close();
            return image;
        }

        public static byte[] StoreImage(System.Drawing.Image image)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(buffer);
            SerializerHelper.StoreImage(writer, image);
            writer.Close();
            buffer.Close();
            // MemoryStream.ToArray still returns the written bytes after the stream is closed, so
            // reading the result after Close works.
            return buffer.ToArray();
        }

        public static BitmapImage BitmapToBitmapImage(Image bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Save leaves the stream position at the end, so it is rewound before WPF reads
                // from it.
                bitmap.Save(stream, ImageFormat.Bmp);
                stream.Position = 0;
                BitmapImage result = new BitmapImage();
                result.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which lets the using block
                // dispose the stream. Freeze then makes the image read-only and usable from other
                // threads.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = stream;
                result.EndInit();
                result.Freeze();
                return result;
            }
        }
    }
}
