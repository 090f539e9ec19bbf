namespace MelviRix.Server.Base
{
    /// <summary>Settings shared by the server's tests.</summary>
    public static class GlobalSetting
    {
        /// <summary>Milliseconds a test waits for the lock of its data (rwLock) before it gives up.</summary>
        public static int LockTimeout = 10000;
    }
}
