/*
 * Thin client for the remote file service. Each method forwards to the WCF channel that ClientBase
 * creates, and most of them store a FileErrorCode in LastErrorCode, which FileServiceExecutor
 * reads after it runs an action. GetFile turns a null stream into NotExist, and the data-file
 * reads store whatever code the service returns. GetBaseFolder, IsFileExist and the zip, unzip and
 * folder-delete methods leave LastErrorCode unchanged.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelviRix.Log;
using System.IO;
using MelviRix.Data.Core;

namespace MelviRix.FileService
{
    public class FileServiceClient : ClientBase<IFileService>, IDisposable
    {
        public FileErrorCode LastErrorCode { get; private set; }

        /// <summary>
        /// This constructor does not set LastErrorCode, so it keeps the enum default, which is None
        /// because None is 0. The base constructor takes the endpoint from configuration.
        /// </summary>
        public FileServiceClient()
        {
        }

        public FileServiceClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
            LastErrorCode = FileErrorCode.None;
        }

        /// <summary>
        /// The uri overrides the address in the named endpoint configuration, and
        /// FileServiceExecutor relies on this to switch servers.
        /// </summary>
        public FileServiceClient(string endpointConfigurationName, string uri)
            : base(endpointConfigurationName, uri)
        {
            LastErrorCode = FileErrorCode.None;
        }

        public string GetBaseFolder()
        {
            return Channel.GetBaseFolder();
        }

        public Stream GetFile(string virtualPath)
        {
            // A null stream is the only sign of a missing file here. The stream is returned in
            // both branches, so callers still have to test it for null.
            Stream stream = Channel.GetFile(virtualPath);
            if (stream != null)
            {
                LastErrorCode = FileErrorCode.None;
                return stream;
            }
            else
            {
                LastErrorCode = FileErrorCode.NotExist;
                return stream;
            }
        }

        public FileUploadResult PutFile(FileUploadMessage msg)
        {
            // LastErrorCode is set only after the call returns, so if the channel throws it keeps
            // its earlier value. The server's own outcome is in result.Result, not in
            // LastErrorCode.
            FileUploadResult result = Channel.PutFile(msg);
            LastErrorCode = FileErrorCode.None;
            return result;
        }
 
        public void DeleteFile(string virtualPath)
        {
            Channel.DeleteFile(virtualPath);
            LastErrorCode = FileErrorCode.None;
        }

        public StorageFileInfo[] List(string virtualPath)
        {
            // LastErrorCode is set before the call, so it already reads None even if the call then
            // throws.
            LastErrorCode = FileErrorCode.None;
            return Channel.List(virtualPath);
        }
        
        public bool IsFileExist(string virtualPath, string fileName)
        {
            // This leaves LastErrorCode alone, so Execute reports whatever code the previous call
            // left.
            return Channel.IsFileExist(virtualPath, fileName);
        }

        public FileErrorCode ReadDataFileInfo(string virtualPath, out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out int dataNum)
        {
            LastErrorCode = Channel.ReadDataFileInfo(virtualPath, out tags, out originNo, out originTime, out interval, out dataNum);
            return LastErrorCode;
        }

        public FileErrorCode ReadScanData(string virutalPath, ref long startNo, ref long endNo, out byte[] data)
        {
            // The service writes into startNo and endNo, so after the call they hold the range it
            // actually returned, not the one requested.
            LastErrorCode = Channel.ReadScanData(virutalPath, ref startNo, ref endNo, out data);
            return LastErrorCode;
        }

        public FileErrorCode ReadDataMarks(string virtualPath, out List<DataMark> marks)
        {
            LastErrorCode = Channel.ReadDataMarks(virtualPath, out marks);
            return LastErrorCode;
        }

        public bool ZipFolder(string virtualFolder, string virtualPath, string password)
        {
            return Channel.ZipFolder(virtualFolder, virtualPath, password);
        }

        public bool UnZipFolder(string virtualFolder, string virtualPath, string password)
        {
            return Channel.UnZipFolder(virtualFolder, virtualPath, password);
        }

        public bool DeleteFolder(string virtualPath)
        {
            return Channel.DeleteFolder(virtualPath);
        }

        /// <summary>
        /// A channel that is not yet closed is aborted rather than closed gracefully, and Close is
        /// called afterwards.
        /// </summary>
        public void Dispose()
        {
            if (State != CommunicationState.Closed)
            {
                Abort();
            }
            Close();
        }
    }
}
