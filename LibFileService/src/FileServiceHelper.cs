/*
 * Static helpers for the file service: a path containment check, plus whole-file download and
 * upload between a local path and a virtual path on the server. Both transfers make their service
 * call through FileServiceExecutor.Execute, so a transport failure comes back as
 * CommunicationWithServerError. On top of that they report local outcomes: NotExist,
 * OpenDataFileFailed for an empty download, WriteFailed for a failed local write, or the server's
 * numeric upload result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MelviRix.Log;

namespace MelviRix.FileService
{
    public class FileServiceHelper
    {
        /// <summary>
        /// True when path names basePath or a file or folder inside it (015's FileServiceImpl keeps
        /// its paths in the data folder with it, 017's get-data-file its files).
        /// </summary>
        public static bool IsWithin(string basePath, string path)
        {
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // GetFullPath resolves relative parts and .. against the current directory. Trimming
            // trailing separators makes C:\data\ and C:\data compare equal, and an empty argument
            // stands for the current directory.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(separators);
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators);
            // The appended separator stops a sibling folder with the same prefix from matching.
            // With base C:\data, the path C:\data2\x fails, C:\data\..\data2 resolves to C:\data2
            // and fails, and C:\data\x passes.
            return full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public static FileErrorCode DownloadFile(string virtualPath, string localPath)
        {
                Stream downloadStream = null;
                FileErrorCode err = FileServiceExecutor.Execute(delegate(FileServiceClient client)
                {
                    downloadStream = client.GetFile(virtualPath);
                });

                if (err == FileErrorCode.None)
                {
                    if (downloadStream != null)
                    {
                        try
                        {
                            // FileMode.Create truncates any existing file, so a download that
                            // fails partway or comes back empty leaves a partial or empty file at
                            // localPath.
                            using (FileStream localStream = new FileStream(localPath, FileMode.Create))
                            {
                                downloadStream.CopyTo(localStream);
                                // Length is checked after the copy, and a zero-byte download is
                                // reported as OpenDataFileFailed rather than success.
                                if (localStream.Length > 0)
                                {
                                    err = FileErrorCode.None;
                                }
                                else
                                {
                                    err = FileErrorCode.OpenDataFileFailed;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            err = FileErrorCode.WriteFailed;
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Falied to get file from file server in GetFile(). Exception:{0}", ex));
                        }
                        finally
                        {
                            // This runs whether the copy succeeded or threw, and it releases the
                            // service stream.
                            if (downloadStream != null) downloadStream.Dispose();
                        }
                    }
                    else
                    {
                        // Reached when the executor reported None but no stream came back.
                        err = FileErrorCode.NotExist;
                    }
                }

                return err;
        }

        public static FileErrorCode UploadFile(string localPath, string virtualPath)
        {
            // A missing local file is reported as NotExist without contacting the server.
            bool isFileExist = File.Exists(localPath);
            FileErrorCode errorCode = FileErrorCode.None;
            if (isFileExist)
            {
                 FileErrorCode uploadResult = FileErrorCode.None;
                 errorCode = FileServiceExecutor.Execute(delegate(FileServiceClient client)
                {
                    // FileShare.ReadWrite lets the file be read while another process still has it
                    // open for writing. The stream stays open until PutFile returns, because the
                    // message body is read from it.
                    using (FileStream stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        FileUploadMessage fmsg = new FileUploadMessage();
                        fmsg.VirtualPath = virtualPath;
                        fmsg.DataStream = stream;

                        FileUploadResult result = client.PutFile(fmsg);
                        // The service's int result is cast directly to FileErrorCode.
                        uploadResult = (FileErrorCode)result.Result;
                    }
                });
                 // A transport error takes precedence, and the server's own result is returned
                 // only when the executor reports None. If opening the local file throws, Execute
                 // reports CommunicationWithServerError and raises FatalErrorEvent.
                 if (errorCode == FileErrorCode.None)
                 {
                     errorCode = uploadResult;
                 }
            }
            else
            {
                errorCode = FileErrorCode.NotExist;
            }
            
            return errorCode;
        }
    }
}
