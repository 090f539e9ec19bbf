/*
 * Serves files under a configured data folder to remote clients through the IFileService
 * operations: download, upload, delete, recursive listing, existence checks, reads of data files
 * through FileDataProvider, and zipping and unzipping of folders. Every client-supplied relative
 * path goes through Combine, which appends it to DataFolder and throws if
 * FileServiceHelper.IsWithin rejects the result. Data-file reads open a provider, run the read
 * inside FileMutexExecutor.MutexExec keyed by the file name, close the reader, and map the outcome
 * to a FileErrorCode. File, listing, folder and zip errors are logged through LogWriter and turned
 * into empty or failure results.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.FileService;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace MelviRix.ZentaNex
{
    public delegate void FileEventHandler(object sender, FileEventArgs e);
    public class FileEventArgs : EventArgs
    {
        private string _VirtualPath;
        public string VirtualPath
        {
            get { return _VirtualPath; }
        }
        public FileEventArgs(string vPath)
        {
            _VirtualPath = vPath;
        }
    }
    class FileServiceImpl : IFileService
    {
        /// <summary>
        /// FileRequested and FileDeleted receive the client's virtual path, while FileUploaded
        /// receives the combined full path.
        /// </summary>
        public event FileEventHandler FileRequested;
        public event FileEventHandler FileUploaded;
        public event FileEventHandler FileDeleted;

        /// <summary>
        /// Read from the DataFolder app setting on every access. Combine appends client paths to it
        /// by plain string concatenation, and List strips it plus one separator character from each
        /// full file name.
        /// </summary>
        public string DataFolder
        {
            get
            {
                return ConfigurationManager.AppSettings["DataFolder"];
            }
        }

        /// <summary>
        /// Runs on every instance creation and sets the static DataHelper.NUM_WavePerGroup to 100
        /// before any provider is used.
        /// </summary>
        private FileServiceImpl()
        {
            DataHelper.NUM_WavePerGroup = 100;
        }
        
        public string GetBaseFolder()
        {
            return DataFolder;
        }

        /// <summary>
        /// FileRequested is raised before any check, even for missing or rejected paths. Because
        /// Combine runs inside the try, a rejected path and a missing file both yield an empty
        /// MemoryStream, so the client cannot tell them apart from an empty file. The read-only
        /// FileStream is returned open and is not disposed here.
        /// </summary>
        public Stream GetFile(string virtualPath)
        {
            SendFileRequested(virtualPath);

            Stream stream;
            try
            {              
                string path = Combine(DataFolder, virtualPath);
                if (File.Exists(path))
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Download file in GetFile({0}).", virtualPath));
                }
                else
                {
                    stream = new MemoryStream();
                }
            }
            catch (Exception ex)
            {
                stream = new MemoryStream();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Falied to download file in GetFile({0}). Exception:{1}", virtualPath, ex));
            }

            return stream;
        }

        /// <summary>
        /// Copies msg.DataStream into the target file and reports the outcome as an int
        /// FileErrorCode: None on success, or WriteFailed when creating the folder, opening the
        /// file or copying throws.
        /// </summary>
        public FileUploadResult PutFile(FileUploadMessage msg)
        {
            // Combine runs outside the try, so a path outside DataFolder throws to the client
            // instead of returning WriteFailed.
            string path = Combine(DataFolder, msg.VirtualPath);
            string folder = Path.GetDirectoryName(path);

            FileErrorCode result = FileErrorCode.None;
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // FileMode.Create truncates an existing file at this path, so a copy that fails
                // partway leaves a partial file behind.
                using (FileStream targetStream = new FileStream(path, FileMode.Create))
                {
                    msg.DataStream.CopyTo(targetStream);
                }

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Upload file in PutFile({0}).", msg.VirtualPath));
            }
            catch (Exception ex)
            {
                result = FileErrorCode.WriteFailed;

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to upload in PutFile({0}). Exception:{1}", msg.VirtualPath, ex));
            }

            // FileUploaded is raised whether or not the write succeeded.
            SendFileUploaded(path);
            return new FileUploadResult { Result = (int)result };
        }

        /// <summary>
        /// A missing file is ignored. FileDeleted is raised before the delete is attempted, so
        /// handlers see it even if File.Delete then fails; that failure is only logged, and the
        /// client gets no error.
        /// </summary>
        public void DeleteFile(string virtualPath)
        {
            string path = Combine(DataFolder, virtualPath);

            if (File.Exists(path))
            {
                SendFileDeleted(virtualPath);
                try
                {
                    File.Delete(path);

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Delete file in DeleteFile({0}).", virtualPath));
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to delete in DeleteFile({0}). Exception:{1}", virtualPath, ex));
                }
            }
        }

        /// <summary>
        /// Lists every file below the folder recursively, or below DataFolder itself when
        /// virtualPath is null or empty.
        /// </summary>
        public StorageFileInfo[] List(string virtualPath)
        {
            string folderName = DataFolder;
            if (!string.IsNullOrEmpty(virtualPath))
                folderName = Combine(DataFolder, virtualPath);

            DirectoryInfo di = new DirectoryInfo(folderName);

            StorageFileInfo[] infs = null;
            try
            {
                // Each VirtualPath is the full name after DataFolder and one separator. For
                // example, with DataFolder D:\Data and the file D:\Data\run1\a.dat, IndexOf
                // returns 0, so the substring starts at 0 + 7 + 1 = 8 and gives run1\a.dat.
                infs = di.GetFiles("*.*", SearchOption.AllDirectories)
                .Select(f => new StorageFileInfo { Size = f.Length, VirtualPath = f.FullName.Substring(f.FullName.IndexOf(DataFolder) + DataFolder.Length + 1) })
                .ToArray();
            }
            catch (Exception ex)
            {
                // A missing folder or any enumeration error returns an empty array, not null.
                infs = new StorageFileInfo[0];
                LogWriter.Instance.WriteToLog(ex);
            }
            return infs;
        }

        public bool IsFileExist(string virtualPath, string fileName)
        {
            // virtualPath and fileName are joined with no separator, so virtualPath must end with
            // one: \run1\ plus a.dat gives DataFolder\run1\a.dat.
            string filePath = Combine(DataFolder, virtualPath + fileName);

            return File.Exists(filePath);
        }

        /// <summary>
        /// The out values start at their defaults (null tags, originNo -1, DateTime.MinValue,
        /// interval 1, dataNum 0) and keep them unless the header read succeeds. Returns NotExist
        /// for a missing file, and OpenDataFileFailed when either OpenReader or ReadMainInfo fails.
        /// </summary>
        public FileErrorCode ReadDataFileInfo(string virtualPath, out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out int dataNum)
        {
            FileErrorCode result = FileErrorCode.None;

            tags = null;
            originNo = -1;
            originTime = DateTime.MinValue;
            interval = 1;
            dataNum = 0;

            string path = Combine(DataFolder, virtualPath);
            if (File.Exists(path))
            {
                FileDataProvider provider = new FileDataProvider();
                bool operation = provider.OpenReader(path);
                if (operation)
                {
                    //操作相应dat数据文件
                    FileMutexExecutor.MutexExec(Path.GetFileName(path), delegate()
                    {
                        // Only the header read runs under the lock, and the lock is keyed by the
                        // bare file name rather than the full path.
                        operation = provider.ReadMainInfo(false, -1);
                    });
                    provider.CloseReader();
                    // The provider's properties are read after CloseReader has run.
                    if (operation)
                    {
                        tags = provider.Tags;
                        originNo = provider.OriginNo;
                        originTime = provider.OriginTime;
                        interval = provider.Interval;
                        // FileDataNum is narrowed to int here.
                        dataNum = (int)provider.FileDataNum;
                    }
                    
                    if (operation)
                    {
                        result = FileErrorCode.None;
                    }
                    else
                    {
                        result =  FileErrorCode.OpenDataFileFailed;
                    }
                }
                else
                {
                    result = FileErrorCode.OpenDataFileFailed;
                }
            }
            else
            {
                result = FileErrorCode.NotExist;
            }

            return result;
        }

        /// <summary>
        /// Reads the scan data between startNo and endNo into data. Both bounds are passed back as
        /// ReadData leaves them, even when the read fails.
        /// </summary>
        public FileErrorCode ReadScanData(string virtualPath, ref long startNo, ref long endNo, out byte[] data)
        {
            FileErrorCode result = FileErrorCode.None;

            data = null;
            string path = Combine(DataFolder, virtualPath);
            if (File.Exists(path))
            {
                FileDataProvider provider = new FileDataProvider();
                bool operation = provider.OpenReader(path);
                if (operation)
                {
                    // The ref parameters are copied into locals because C# anonymous methods
                    // cannot capture ref or out parameters. The locals are written back after
                    // MutexExec returns.
                    long start = startNo;
                    long end = endNo;
                    byte[] buffer = null;
                    //操作相应dat数据文件
                    FileMutexExecutor.MutexExec(Path.GetFileName(path), delegate()
                    {
                        // ReadData runs only if ReadMainInfo succeeded, and both calls run inside
                        // the same lock.
                        operation = provider.ReadMainInfo(false, -1);
                        if (operation)
                        {
                            operation = provider.ReadData(ref start, ref end, ref buffer);
                        }
                    });
                    startNo = start;
                    endNo = end;
                    // data stays null if ReadMainInfo failed or if ReadData left buffer unset.
                    data = buffer;

                    provider.CloseReader();

                    if (operation)
                    {
                        result = FileErrorCode.None;
                    }
                    else
                    {
                        result = FileErrorCode.OpenDataFileFailed;
                    }
                }
                else
                {
                    result = FileErrorCode.OpenDataFileFailed;
                }
            }
            else
            {
                result = FileErrorCode.NotExist;
            }

            return result;
        }

        /// <summary>
        /// Uses ReadInfo rather than ReadMainInfo, then ReadMark(0, -1). The marks are taken before
        /// CloseReader and stay null on any failure.
        /// </summary>
        public FileErrorCode ReadDataMarks(string virtualPath, out List<DataMark> marks)
        {
            FileErrorCode result = FileErrorCode.None;


            marks = null;
            string path = Combine(DataFolder, virtualPath);
            if (File.Exists(path))
            {
                FileDataProvider provider = new FileDataProvider();
                bool operation = provider.OpenReader(path);
                if (operation)
                {
                    //操作相应dat数据文件
                    FileMutexExecutor.MutexExec(Path.GetFileName(path), delegate()
                    {
                        operation = provider.ReadInfo();
                        if (operation)
                        {
                            operation = provider.ReadMark(0, -1);
                        }
                    });
                    if (operation)
                    {
                        marks = provider.Marks;
                    }

                    provider.CloseReader();

                    if (operation)
                    {
                        result = FileErrorCode.None;
                    }
                    else
                    {
                        result = FileErrorCode.OpenDataFileFailed;
                    }
                }
                else
                {
                    result = FileErrorCode.OpenDataFileFailed;
                }
            }
            else
            {
                result = FileErrorCode.NotExist;
            }

            return result;
        }

        /// <summary>
        /// Both paths are resolved through Combine outside any try, so a rejected path throws to
        /// the client, while zip errors return false.
        /// </summary>
        public bool ZipFolder(string virtualFolder, string virtualPath, string password)
        {
            string folderName = Combine(DataFolder, virtualFolder);
            string zipFilePath = Combine(DataFolder, virtualPath);

            return ZipFolderImpl(folderName, zipFilePath, password);
        }

        /// <summary>
        /// Extracts the zip at virtualPath into virtualFolder. A rejected path throws from Combine;
        /// extraction errors return false.
        /// </summary>
        public bool UnZipFolder(string virtualFolder, string virtualPath, string password)
        {
            string outFolder = Combine(DataFolder, virtualFolder);

            return UnZipFile(Combine(DataFolder, virtualPath), password, outFolder);
        }

        /// <summary>
        /// Deletes the folder and everything under it. Returns true also when the folder does not
        /// exist, and false only when Directory.Delete throws; a rejected path throws from Combine.
        /// </summary>
        public bool DeleteFolder(string virtualPath)
        {
            bool result = false;

            string path = Combine(DataFolder, virtualPath);
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                result = true;
            }
            catch(Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("删除文件夹失败。Exception: {0}", ex));
            }

            return result;
        }

        /// <summary>
        /// Each Send method raises its event only when a handler is attached.
        /// </summary>
        protected void SendFileRequested(string vPath)
        {
            if (FileRequested != null)
                FileRequested(this, new FileEventArgs(vPath));
        }
        protected void SendFileUploaded(string vPath)
        {
            if (FileUploaded != null)
                FileUploaded(this, new FileEventArgs(vPath));
        }
        protected void SendFileDeleted(string vPath)
        {
            if (FileDeleted != null)
                FileDeleted(this, new FileEventArgs(vPath));
        }

        /// <summary>
        /// Concatenates the two paths without inserting a separator. With D:\Data, the path
        /// \run1\a.dat gives D:\Data\run1\a.dat, while run1\a.dat gives D:\Datarun1\a.dat. Any
        /// result that FileServiceHelper.IsWithin rejects throws UnauthorizedAccessException naming
        /// the relative path.
        /// </summary>
        private static string Combine(string basePath, string relativePath)
        {
            string path = basePath + relativePath;
            if (!FileServiceHelper.IsWithin(basePath, path))
            {
                throw new UnauthorizedAccessException(string.Format("Path is outside the data folder: {0}", relativePath));
            }
            return path;
        }

        /// <summary>
        /// Returns false without creating a zip when folderName does not exist, and false after
        /// logging any exception. Returns true only after every file has been written and the
        /// stream closed.
        /// </summary>
        public static bool ZipFolderImpl(string folderName, string zipFilePath, string password)
        {
            bool result = false;
            try
            {
                if (Directory.Exists(folderName))
                {
                    ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipFilePath));
                    zipStream.SetLevel(5);
                    zipStream.Password = password;

                    // Entry names are the file paths minus folderName and its separator. For
                    // D:\Data\run1 (length 12) the offset is 13, so D:\Data\run1\sub\a.dat becomes
                    // sub\a.dat; a trailing backslash already counts as the separator.
                    int folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);
                    ZipFolder(folderName, zipStream, folderOffset);

                    // With IsStreamOwner set, Close also closes the FileStream opened by
                    // File.Create.
                    zipStream.IsStreamOwner = true;
                    zipStream.Close();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("压缩文件失败。Exception: {0}", ex));
            }

            return result;
        }

        /// <summary>
        /// Writes each file in path as one entry, then recurses into each subfolder with the same
        /// offset so names stay relative to the top folder. Empty folders produce no entries.
        /// </summary>
        private static void ZipFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            foreach (string fileName in Directory.GetFiles(path))
            {
                FileInfo fi = new FileInfo(fileName);

                ZipEntry newEntry = new ZipEntry(ZipEntry.CleanName(fileName.Substring(folderOffset)));
                newEntry.DateTime = fi.LastWriteTime;
                newEntry.Size = fi.Length;
                zipStream.PutNextEntry(newEntry);

                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(fileName))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }
                zipStream.CloseEntry();
            }

            foreach (string folder in Directory.GetDirectories(path))
            {
                ZipFolder(folder, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Creates outFolder if needed and extracts each file entry, overwriting existing files.
        /// Directory entries are skipped; their folders are created from the file paths instead.
        /// Returns true only if the loop finishes; after an exception, files already extracted stay
        /// on disk.
        /// </summary>
        public static bool UnZipFile(string zipFilePath, string password, string outFolder)
        {
            bool result = false;
            ZipFile zipFile = null;
            try
            {
                if (!Directory.Exists(outFolder))
                {
                    Directory.CreateDirectory(outFolder);
                }

                zipFile = new ZipFile(File.OpenRead(zipFilePath));
                if (!string.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }

                foreach (ZipEntry zipEntry in zipFile)
                {
                    if (zipEntry.IsFile)
                    {
                        string entryFileName = zipEntry.Name;

                        string fullZipToPath = Path.Combine(outFolder, entryFileName);
                        // Entries whose combined path FileServiceHelper.IsWithin rejects are
                        // skipped without logging.
                        if (!FileServiceHelper.IsWithin(outFolder, fullZipToPath))
                        {
                            continue;
                        }

                        byte[] buffer = new byte[4096];
                        Stream zipStream = zipFile.GetInputStream(zipEntry);
                        string directoryName = Path.GetDirectoryName(fullZipToPath);
                        // The entry's parent folder and its ancestors are created before the file
                        // is written.
                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        using (FileStream streamWriter = File.Create(fullZipToPath))
                        {
                            StreamUtils.Copy(zipStream, streamWriter, buffer);
                        }
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("解压缩文件失败。Exception: {0}", ex));
            }
            finally
            {
                // Closes the archive on success and failure alike; IsStreamOwner makes this also
                // close the FileStream from File.OpenRead.
                if (zipFile != null)
                {
                    zipFile.IsStreamOwner = true;
                    zipFile.Close();
                }
            }

            return result;
        }
    }
}
