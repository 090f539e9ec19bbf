namespace MelviRix.Driver
{
    /// <summary>
    /// IComm over a TMCTL link for the links DeviceBase routes through the proxy (TM_CTL_GPIB,
    /// TM_CTL_ETHER) and WT's raw TCP link (TM_CTL_SOCKET). Proxy.exe (003) hosts the same TMCTL
    /// calls (TMOpen, TMSend, TMReceive, TMReceiveBlockData, TMClose) out of process, but no client
    /// for it exists and no caller names its address, so the link is opened in this process, as
    /// SyncTMComm does.
    /// </summary>
    public class SyncTMCommProxy : SyncTMComm
    {
    }
}
