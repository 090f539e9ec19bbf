using System;
using System.IO;
using Xunit;
using ZLG;

namespace CANDrivers.Tests
{
    /// <summary>046's RawDataWriter: lines into numbered files of 10000 lines each.</summary>
    public class RawDataWriterTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "rawdata-" + Guid.NewGuid().ToString("N"));

        public RawDataWriterTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EachLineIsInTheFileAsSoonAsItIsWritten()
        {
            var writer = new RawDataWriter(10000);
            writer.Open(Path.Combine(folder, "can.txt"));
            try
            {
                writer.Write("line 1");
                writer.Write("line 2");
                // The file is still open for writing, so only its size is looked at.
                Assert.Equal(("line 1" + Environment.NewLine + "line 2" + Environment.NewLine).Length, new FileInfo(Path.Combine(folder, "can_0001.txt")).Length);
            }
            finally
            {
                writer.Close();
            }
        }

        [Fact]
        public void AFileThatCannotBeOpenedIsSkippedAndTheNextOneIsWritten()
        {
            // A folder in the place of the second file makes its open fail.
            Directory.CreateDirectory(Path.Combine(folder, "can_0002.txt"));
            var writer = new RawDataWriter(10000);
            writer.Open(Path.Combine(folder, "can.txt"));
            for (int i = 1; i <= 20001; i++)
            {
                writer.Write("line " + i);
            }
            writer.Close();
            Assert.Equal(10000, File.ReadAllLines(Path.Combine(folder, "can_0001.txt")).Length);
            Assert.Equal(new[] { "line 20001" }, File.ReadAllLines(Path.Combine(folder, "can_0003.txt")));
        }
    }
}
