namespace MelviRix.LibMailSender
{
    /// <summary>
    /// The result of checking a mail setting or sending a mail; EmailResource.GetString gives its
    /// text.
    /// </summary>
    public enum EmailCode
    {
        Success,
        ServerEmpty,
        PortInvalid,
        UserNameInvalid,
        SendToEmpty,
        SendToInvalid,
        SendFailed
    }
}
