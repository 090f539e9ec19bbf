/*
 * Reply to an upload, holding one int that callers cast to FileErrorCode.
 */
using System.ServiceModel;

namespace MelviRix.FileService
{
    [MessageContract]
    public class FileUploadResult
    {
        [MessageBodyMember(Order = 0)]
        public int Result { get; set; }
    }
}
