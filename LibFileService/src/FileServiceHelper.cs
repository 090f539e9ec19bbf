using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MelviRix.Log;

namespace MelviRix.FileService
{
    public class FileServiceHelper
    {
        public static FileErrorCode DownloadFile(string virtualPath, string localPath)
        {
                Stream downloadStream = null;
                // Execute catches connection failures; local file errors are handled below,
                // outside it.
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
                            using (FileStream localStream = new FileStream(localPath, FileMode.Create))
                            {
                                downloadStream.CopyTo(localStream);
                                // A zero-length download counts as a failure, so an empty file on
                                // the server cannot be told apart from a failed read.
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
                            // The remote stream is always disposed, including when the local write
                            // fails.
                            if (downloadStream != null) downloadStream.Dispose();
                        }
                    }
                    else
                    {
                        // Reached when the service reports success but sends no stream.
                        err = FileErrorCode.NotExist;
                    }
                }

                return err;
        }

        public static FileErrorCode UploadFile(string localPath, string virtualPath)
        {
            bool isFileExist = File.Exists(localPath);
            FileErrorCode errorCode = FileErrorCode.None;
            if (isFileExist)
            {
                 FileErrorCode uploadResult = FileErrorCode.None;
                 // The local file is opened and streamed inside the action, so a failure to open
                 // it also shows up as CommunicationWithServerError.
                 errorCode = FileServiceExecutor.Execute(delegate(FileServiceClient client)
                {
                    using (FileStream stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        FileUploadMessage fmsg = new FileUploadMessage();
                        fmsg.VirtualPath = virtualPath;
                        fmsg.DataStream = stream;

                        FileUploadResult result = client.PutFile(fmsg);
                        uploadResult = (FileErrorCode)result.Result;
                    }
                });
                 // The server's result counts only when the transport succeeded; otherwise the
                 // communication error is kept.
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
