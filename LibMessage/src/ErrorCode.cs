namespace MelviRix.Message
{
    /// <summary>
    /// Result of an operation, shared by the test server, the file and web servers and the client.
    /// Success is 0: 017 sends the number to web clients as the block's error code and treats 0 as
    /// success; 011 starts from 0 and compares it with OK. Message3036, the name one panel uses for
    /// "no channel", fixes that code at 3036; the other codes count up from 1.
    /// A code that the parts spell in several ways is declared once, the other spellings below it
    /// as aliases with the same value.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,

        UnknownError,
        NotConnected,
        LostConnection,
        FailedToConnectTestServer,
        TESTSERVER_FATAL,
        LoginFailed,
        InValidSWVersion,
        DifferentLangBetweenClientAndServer,
        TrialOverdue,
        FAILED_TO_ADD_AUTH,
        FAILED_TO_ADD_AUTH_LICENSE,
        OldPasswordIncorrect,
        NewPasswordIncorrect,
        UserNotExist,
        CLIENT_UNHANDLED_ERROR,
        CONNET_ALARM_LIGHT_FAILED,
        CreateDataBaseFolderFailed,
        DBSaveFailed,
        DirectoryIsNotEmpty,
        NodeNotFound,
        SERVER_ADD_NODE_FAILED,
        LOAD_TEST_SETTING_FAILED,
        TestRecordVerifyError,
        IDS_DISK_ROOT_NOT_BACKUP,
        E_ZIPFILE_FAIL,
        FAILED_TO_OPEN_PDF,
        FailedToMakeReport,
        FailedToMakeReportData,
        ReportTemplateNotExist,
        TempReportFileNotExist,
        FailedToExportCSV,
        FailedToExportBinary,
        SaveDataFailed,
        ReadDataError,
        ReadDataFinished,
        IncompleteData,
        DownloadFailed,
        LoadFailed,
        PathNotFound,
        ClientStorageCapacityFull,
        PostFileStreeingFlagExist,
        FileNotExist,
        FailedToAccessFile,
        FileSizeExceeded,
        FileOpenFailed,
        DataFileAccessFailed,
        DataViewerNotFound,
        WRONG_DATA_TYPE,
        TestWaveFileNotFoundError,
        TestWaveFileReadError,
        READ_FASTDATA_ERROR,
        DGW_SET_TRG_FAILED,
        ERROR_CONFIG_SETTING,
        ERROR_DATA_PROVIDER_READ,
        ERROR_DATA_PROVIDER_START_ACQUIRING,
        ERR_CC_DEVICE_CONNECT_FAILED,
        ERR_CO_DEVICE_SETTING_LOGIN_FAIL,
        GetHWConfigFailed,
        SetHWConfigFailed,
        InvalidDeviceName,
        INFO_InvalidChannelSetting,
        DoExcess50Channels,
        DoExcess50Terminals,
        TEST_POINTS_OVER_LIMIT,
        TerminalNotAssigned,
        NoValidTestGroup,
        TestDataMissed,
        TestFailed,
        ScriptReadError,
        ScriptCompileError,
        ScriptInitError,
        ScriptRunError,
        // The data engine runs as many tests as the licence allows (the trial: 10).
        TestNumOverLimit,
        // The test is not in a state that allows the operation (e.g. pausing a stopped test).
        InvalidTestStatus,

        // Placed last: the codes above count up from 1 and stay below it.
        NoChannel = 3036,

        // Other spellings of success.
        NoError = Success,
        NO_ERROR = Success,
        SUCCESS = Success,
        success = Success,
        Suscess = Success,
        R_SUCCESS = Success,
        IDS_SUCCEED = Success,
        INFO_NoError = Success,
        OK = Success,
        Ok = Success,
        None = Success,
        NONE = Success,
        NG_NONE = Success,
        OR = Success,

        // The address or port of the test server cannot be reached.
        CLIENT_DAQ_CONNECT_FAIL = FailedToConnectTestServer,
        InvalidAddressOrPortDAQ = FailedToConnectTestServer,

        // The old password given does not match the user's password.
        OLD_PASSWORD_IS_INCORRECT = OldPasswordIncorrect,
        InvalidOldPassword = OldPasswordIncorrect,
        NOT_EQUAL_WITH_CURRENT_PASSWORD = OldPasswordIncorrect,

        // The new password and its confirmation differ.
        NEW_PASSWORD_IS_NOT_CONSISTENT = NewPasswordIncorrect,
        NotEqualToNewPassword = NewPasswordIncorrect,
        NOT_EQUAL_WITH_NEW_PASSWORD = NewPasswordIncorrect,

        FileNotFound = FileNotExist,

        ReportMakeFail = FailedToMakeReport,
        TEST_REPORT_CANNOT_MAKE_REPORT = FailedToMakeReport,

        ExportCSVFailed = FailedToExportCSV,
        ExportDataFailed = FailedToExportCSV,
        CreateFailed = FailedToExportCSV,
        CAN_NOT_WRITE_CSV_FILE = FailedToExportCSV,
        SAVE_CSVDATA_ERROR = FailedToExportCSV,

        ExportBinaryFailed = FailedToExportBinary,
        FailToExportBinary = FailedToExportBinary,
        ExportBinFail = FailedToExportBinary,
        TestExportBinaryFailed = FailedToExportBinary,
        CannotExportBinaryFile = FailedToExportBinary,
        ExportFileError = FailedToExportBinary,
        ERRCODE_PANEL_SAVE_BINARY = FailedToExportBinary,

        SaveFailed = SaveDataFailed,
        CAN_NOT_WRITE_DATA_FILE = SaveDataFailed,

        // A block of recorded data could not be read for display.
        LoadDataFailed = ReadDataError,
        CAN_NOT_READ_DATA_FROM_FILE = ReadDataError,

        // A test cannot start or resume because it has no channel to measure.
        Message3036 = NoChannel,
        EmptyChannel = NoChannel,
        NoMeasuredChannel = NoChannel,
        TestNoChannelForDataGather = NoChannel,
        TEST_ERROR_EMPTY_CHANNEL_GROUP = NoChannel,
        ERRCODE_SIMPLETEST_CANT_START_NOCHANNEL = NoChannel,
    }
}
