namespace MelviRix.Message
{
    /// <summary>
    /// Information and confirmation messages the client shows. Message1005, the name one panel
    /// uses for "the test was stopped by a condition", fixes that message at 1005.
    /// </summary>
    public enum MessageCode
    {
        ConfirmTestIsCanceling,
        ConfirmTestIsPausing,
        ConfirmTestIsRunning,
        ConfirmTestWorking,
        IDS_ConfirmCloseApp,
        IDS_PanelModifyConfirm,
        DAQTESTAPP_LOGOUT,
        DAQTESTAPP_LOGOUT_OK,
        DAQTESTAPP_TRIAL,
        FullLicense,
        FullLicenseForTest,
        OemTestNotExec,
        INFO_PROJECT_EXPORT_OK,
        INFO_PROJECT_IMPORT_OK,
        INFO_StandardCallTestEnded,
        DeviceStop,
        MSG_CB_DEVICE_CONNECT_SUCCESS,
        GetHWConfigOK,
        SetHWConfigOK,

        // Placed last: the messages above count up from 0 and stay below it.
        TestStoppedByCondition = 1005,
        Message1005 = TestStoppedByCondition,
    }
}
