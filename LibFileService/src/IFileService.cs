/*
 * WCF service contract for the remote file store. It transfers whole files as streams, lists and
 * tests paths, deletes files and folders, zips and unzips folders, and reads a data file's header,
 * scan data and marks. All out and ref results come back in the reply.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;
using MelviRix.Data.Core;


namespace MelviRix.FileService
{
    [ServiceContract]
    public interface IFileService
    {
        [OperationContract]
        string GetBaseFolder();

        [OperationContract]
        Stream GetFile(string virtualPath);

        /// <summary>
        /// PutFile takes and returns message contracts, so an upload travels as a single streamed
        /// body with its path in a header.
        /// </summary>
        [OperationContract]
        FileUploadResult PutFile(FileUploadMessage msg);

        [OperationContract]
        void DeleteFile(string virtualPath);

        [OperationContract]
        StorageFileInfo[] List(string virtualPath);

        [OperationContract]
        bool IsFileExist(string virtualPath, string fileName);

        [OperationContract]
        FileErrorCode ReadDataFileInfo(string virtualPath, out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out int dataNum);

        [OperationContract]
        FileErrorCode ReadScanData(string virtualPath, ref long startNo, ref long endNo, out byte[] data);

        [OperationContract]
        FileErrorCode ReadDataMarks(string virtualPath, out List<DataMark> marks);


        [OperationContract]
        bool ZipFolder(string virtualFolder, string virtualPath, string password);

        [OperationContract]
        bool UnZipFolder(string virtualFolder, string virtualPath, string password);

        [OperationContract]
        bool DeleteFolder(string virtualPath);
    }
}
