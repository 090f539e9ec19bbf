/*
 * Copies a stream through a 2048-byte buffer until Read returns 0. Where Stream has its own
 * CopyTo, calls bind to that method instead.
 */
using System.IO;

namespace MelviRix.FileService
{
    public static class StreamExtensions
    {
        public static void CopyTo(this Stream input, Stream output)
        {
            byte[] buffer = new byte[2048];
            int bytesRead = 0;

            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
