namespace MelviRix.FileService
{
    /// <summary>
    /// The order of the members fixes their values; the server's codes are cast to this, so never
    /// reorder it.
    /// </summary>
    public enum FileErrorCode
    {
        None = 0,
        OpenDataFileFailed,
        NotExist,
        CommunicationWithServerError,
        WriteFailed,
        // Mapped by 017 and 036 (ConvertErrorCode) to their own error codes; the service sends
        // neither.
        FileSizeExceeded,
        PostFileStreeingFlagExist
    }
}
