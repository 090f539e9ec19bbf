/*
 * Upload message in which the stream is the only body member, so the target path travels in a
 * required header.
 */
using System.ServiceModel;
using System.IO;

namespace MelviRix.FileService
{
    [MessageContract]
    public class FileUploadMessage
    {
        [MessageHeader(MustUnderstand=true)]
        public string VirtualPath { get; set; }

        [MessageBodyMember(Order=1)]
        public Stream DataStream { get; set; }
    }
}
