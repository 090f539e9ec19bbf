using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.FileService;
using Xunit;

namespace FileServer.Tests
{
    /// <summary>
    /// The file server's jobs through 031's FileServiceExecutor / FileServiceHelper, as 008 and 017
    /// call them, against DAQTestFileServer running as a service. Virtual paths are written the
    /// way the clients write them ("\run\a.dat").
    /// </summary>
    public class FileServiceTests : IClassFixture<FileServerFixture>
    {
        private readonly FileServerFixture server;

        public FileServiceTests(FileServerFixture server)
        {
            this.server = server;
        }

        private string LocalFile(string content)
        {
            // Local files get random names under Root, beside DataFolder, so the server never
            // lists them and Dispose removes them.
            string path = Path.Combine(server.Root, Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, content);
            return path;
        }

        private void Upload(string virtualPath, string content)
        {
            // A transfer that fails fails the test here, at the helper call.
            Assert.Equal(FileErrorCode.None, FileServiceHelper.UploadFile(LocalFile(content), virtualPath));
        }

        private string Download(string virtualPath)
        {
            string local = Path.Combine(server.Root, Guid.NewGuid().ToString("N"));
            Assert.Equal(FileErrorCode.None, FileServiceHelper.DownloadFile(virtualPath, local));
            return File.ReadAllText(local);
        }

        [Fact]
        public void UploadedFileDownloadsBack()
        {
            // Larger than WCF's default 64 KB message, so it needs the streamed binding.
            var bytes = new byte[300000];
            // The fixed seed makes the content the same on every run.
            new Random(1).NextBytes(bytes);
            string local = Path.Combine(server.Root, "upload.bin");
            File.WriteAllBytes(local, bytes);

            Assert.Equal(FileErrorCode.None, FileServiceHelper.UploadFile(local, "\\up\\a.bin"));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(server.DataFolder, "up", "a.bin")));

            string back = Path.Combine(server.Root, "download.bin");
            Assert.Equal(FileErrorCode.None, FileServiceHelper.DownloadFile("\\up\\a.bin", back));
            Assert.Equal(bytes, File.ReadAllBytes(back));
        }

        [Fact]
        public void FolderListsItsFilesAndAFileIsFound()
        {
            Upload("\\list\\a.txt", "a");
            Upload("\\list\\sub\\b.txt", "bb");

            // The expected sizes are byte counts of the uploaded texts, 1 and 2. The listing is
            // sorted before comparing because its order is not fixed.
            StorageFileInfo[] files = null;
            // Each flag starts opposite to its expected value, so the asserts also prove the calls
            // inside Execute ran.
            bool found = false, missing = true;
            Assert.Equal(FileErrorCode.None, FileServiceExecutor.Execute(client =>
            {
                files = client.List("\\list");
                found = client.IsFileExist("\\list\\", "a.txt");
                missing = client.IsFileExist("\\list\\", "c.txt");
            }));

            // Paths come back relative to DataFolder, with the server's separator.
            Assert.Equal(new[] { "list/a.txt:1", "list/sub/b.txt:2" }, files.Select(f => f.VirtualPath + ":" + f.Size).OrderBy(s => s));
            Assert.True(found);
            Assert.False(missing);
        }

        [Fact]
        public void FileAndFolderAreDeleted()
        {
            Upload("\\del\\a.txt", "a");
            Upload("\\del\\b.txt", "b");

            bool fileLeft = true, folderDeleted = false;
            Assert.Equal(FileErrorCode.None, FileServiceExecutor.Execute(client =>
            {
                client.DeleteFile("\\del\\a.txt");
                fileLeft = client.IsFileExist("\\del\\", "a.txt");
                // b.txt is still in the folder, so the folder is deleted with its contents.
                folderDeleted = client.DeleteFolder("\\del");
            }));

            Assert.False(fileLeft);
            Assert.True(folderDeleted);
            Assert.False(Directory.Exists(Path.Combine(server.DataFolder, "del")));
        }

        [Fact]
        public void ZippedFolderUnzipsElsewhereWithItsPassword()
        {
            Upload("\\zip\\a.txt", "first");
            Upload("\\zip\\sub\\b.txt", "second");

            bool zipped = false, wrongPassword = true, unzipped = false;
            Assert.Equal(FileErrorCode.None, FileServiceExecutor.Execute(client =>
            {
                zipped = client.ZipFolder("\\zip", "\\zip.zip", "pw");
                // A wrong password fails the unzip, and nothing is expected in "\bad".
                wrongPassword = client.UnZipFolder("\\bad", "\\zip.zip", "other");
                unzipped = client.UnZipFolder("\\unzip", "\\zip.zip", "pw");
            }));

            Assert.True(zipped);
            Assert.False(wrongPassword);
            Assert.True(unzipped);
            // The nested sub folder survives the zip and unzip round trip.
            Assert.Equal("first", Download("\\unzip\\a.txt"));
            Assert.Equal("second", Download("\\unzip\\sub\\b.txt"));
        }

        [Fact]
        public void DataFileInfoScanDataAndMarksAreRead()
        {
            // A trend data file as the test server writes it into DataFolder (051's FileDataProvider).
            var origin = new DateTime(2024, 5, 1, 12, 0, 0);
            var tags = DataProviderHelper.MakeTags(new List<ChannelInfo>
            {
                new ChannelInfo { no = 1, tagNo = "T1", unit = "V", type = 0x104, decimalPoint = 2, min = 0, max = 400 },
                new ChannelInfo { no = 2, tagNo = "T2", unit = "C", type = 0x404, decimalPoint = 1, min = -50, max = 150 },
            });
            var writer = new FileDataProvider(tags, 5, origin, 0.5, 10);
            for (int i = 0; i < 4; i++)
            {
                // Scans 5 to 8 are written, with T1 at 100 to 103 and T2 at 0, 0.5, 1 and 1.5.
                writer.AppendData(5 + i, writer.GetChannel(0).ConvertToDataBuffer(100 + i, DataStatus.DataValid, 0)
                    .Concat(writer.GetChannel(1).ConvertToDataBuffer(i * 0.5, DataStatus.DataValid, 0)).ToArray());
            }
            // The mark sits on scan 6.
            writer.AppendMark(new DataMark { MarkNo = 0, dataNo = 6, label = "m1" });
            Directory.CreateDirectory(Path.Combine(server.DataFolder, "run"));
            Assert.True(writer.OpenWriter(Path.Combine(server.DataFolder, "run", "8.ptf")) && writer.WriteInfo() && writer.WriteData());
            writer.CloseWriter();
            Assert.True(writer.MergeMarkFile());

            List<TagInfo> fileTags = null;
            // startNo 6 with endNo -1 asks from scan 6 to the end of the file; endNo returns as 8,
            // the last scan.
            long originNo = 0, startNo = 6, endNo = -1;
            DateTime originTime = DateTime.MinValue;
            double interval = 0;
            int dataNum = 0;
            byte[] data = null;
            List<DataMark> marks = null;
            Assert.Equal(FileErrorCode.None, FileServiceExecutor.Execute(client => client.ReadDataFileInfo("\\run\\8.ptf", out fileTags, out originNo, out originTime, out interval, out dataNum)));
            Assert.Equal(FileErrorCode.None, FileServiceExecutor.Execute(client => client.ReadScanData("\\run\\8.ptf", ref startNo, ref endNo, out data)));
            Assert.Equal(FileErrorCode.None, FileServiceExecutor.Execute(client => client.ReadDataMarks("\\run\\8.ptf", out marks)));

            Assert.Equal(new[] { "T1V", "T2C" }, fileTags.Select(t => t.tagNo + t.channelInfo.unit));
            Assert.Equal(5, originNo);
            Assert.Equal(origin, originTime);
            Assert.Equal(0.5, interval);
            Assert.Equal(4, dataNum);
            // The range is clipped to the file and comes back with the scans.
            Assert.Equal(8, endNo);
            // The data is scans 6, 7 and 8 in order, byte for byte as the writer holds them.
            Assert.Equal(new[] { 6L, 7L, 8L }.SelectMany(no => writer.GetScanData(no)), data);
            Assert.Equal("m1", marks.Single().label);
        }

        [Fact]
        public void MissingOrForeignFilesGiveTheCodesCallersCheck()
        {
            List<TagInfo> tags = null;
            long originNo;
            DateTime originTime;
            double interval;
            int dataNum;
            Assert.Equal(FileErrorCode.NotExist, FileServiceExecutor.Execute(client => client.ReadDataFileInfo("\\run\\none.ptf", out tags, out originNo, out originTime, out interval, out dataNum)));

            Upload("\\run\\text.ptf", "not a data file");
            // A file that exists but is not a data file gives a different code from a missing one.
            Assert.Equal(FileErrorCode.OpenDataFileFailed, FileServiceExecutor.Execute(client => client.ReadDataFileInfo("\\run\\text.ptf", out tags, out originNo, out originTime, out interval, out dataNum)));

            // A missing file comes down as an empty stream, which DownloadFile reports as a failed read.
            Assert.Equal(FileErrorCode.OpenDataFileFailed, FileServiceHelper.DownloadFile("\\none.bin", Path.Combine(server.Root, "none.bin")));
        }

        [Fact]
        public void PathsOutsideDataFolderAreRefused()
        {
            // Root is the parent of DataFolder, so "\..\" would reach this file.
            File.WriteAllText(Path.Combine(server.Root, "secret.txt"), "secret");

            // GetFile hides the refusal behind an empty stream; PutFile's refusal fails the call.
            Assert.Equal(FileErrorCode.OpenDataFileFailed, FileServiceHelper.DownloadFile("\\..\\secret.txt", Path.Combine(server.Root, "got.txt")));
            Assert.Equal(FileErrorCode.CommunicationWithServerError, FileServiceHelper.UploadFile(LocalFile("x"), "\\..\\put.txt"));
            // "\..\put.txt" would have landed in Root, so nothing may appear there.
            Assert.False(File.Exists(Path.Combine(server.Root, "put.txt")));

            // The executor builds a new client after the failure.
            Upload("\\after.txt", "x");
            Assert.Equal("x", Download("\\after.txt"));
        }
    }
}
