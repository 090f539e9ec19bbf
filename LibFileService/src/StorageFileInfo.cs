/*
 * Serializable listing entry returned by List, holding a virtual path and a size.
 */
using System;
using System.ServiceModel;

namespace MelviRix.FileService
{
    [Serializable]
    public class StorageFileInfo
    {
        public string VirtualPath { get; set; }
        public long Size { get; set; }
    }
}
