namespace MelviRix.Message
{
    /// <summary>
    /// Warnings the client asks the user to confirm. Code2015 and Message2017, names two panels
    /// use, fix "the cursor range exceeds the data limit" at 2015 and "the test did not start in
    /// time, keep waiting?" at 2017.
    /// </summary>
    public enum WarningCode
    {
        ConfirmDeleteBench,
        ConfirmDeleteDevice,
        ConfirmDeleteDirectory,
        ConfirmDeleteNodeItem,
        ConfirmDeleteProject,
        ConfirmDeleteRole,
        ConfirmDeleteTest,
        ConfirmDeleteUser,
        TEST_DELETE,
        USER_RESET_PASSWORD,
        IDS_OEMRunningTest,

        // Placed last: the warnings above count up from 0 and stay below them.
        Warning_FTP_DataOver = 2015,
        TestStopByTimeout = 2017,
        Code2015 = Warning_FTP_DataOver,
        Message2017 = TestStopByTimeout,
    }
}
