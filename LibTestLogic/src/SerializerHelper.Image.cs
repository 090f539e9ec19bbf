using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace MelviRix.Test.Logic
{
    public static partial class SerializerHelper
    {
        /// <summary>
        /// Writes an image as its PNG bytes after their length (a length of 0 alone for no image),
        /// the form 012's record sections keep their photos in.
        /// </summary>
        public static void StoreImage(BinaryWriter writer, Image image)
        {
            if (image == null)
            {
                writer.Write(0);
                return;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                writer.Write((int)stream.Length);
                writer.Write(stream.ToArray());
            }
        }

        /// <summary>Reads an image written by StoreImage; null when none was stored.</summary>
        public static Image RestoreImage(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length <= 0)
            {
                return null;
            }
            using (MemoryStream stream = new MemoryStream(reader.ReadBytes(length)))
            using (Image image = Image.FromStream(stream))
            {
                // A copy, so the image outlives the stream it was decoded from.
                return new Bitmap(image);
            }
        }
    }
}
