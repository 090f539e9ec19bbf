//下3个是为写Text添用
using System.IO.MemoryMappedFiles;
using MelviRix.Data.Core;
using MelviRix.Osci;
using MelviRix.Message;

namespace DataFileUtility
{
    public enum ConvertErrorCode
    {
        None = 0,
        OpenFileFailed = 1,
        /// <summary>
        /// Implicit values follow OpenFileFailed, so this is 2 and ConvertPartialChannel is 3.
        /// </summary>
        SaveFileFailed,
        ConvertPartialChannel,
    }
}
