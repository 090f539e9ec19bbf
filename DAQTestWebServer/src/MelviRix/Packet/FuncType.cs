/*
 * Declares two enums whose members take implicit integer values from zero in declaration order.
 */
namespace MelviRix.Packet
{
    /// <summary>
    /// Each member's number is its position, so adding a member anywhere but the end, or
    /// reordering, shifts every later value.
    /// </summary>
    public enum FuncType
    {
        /// <summary>
        /// None is 0, so a default-initialized FuncType equals None.
        /// </summary>
        None,
        Connect,
        Login,
        Logout, //3
        OpenTest,
        TestAction,
        GetTestData,    // 6
        GetTestRawData,
        GetTestDisplaySetting,
        GetTestStatus,
        GetDirectoryList, // 10
        GetProjectList,
        GetTestList,
        GetSubNodes,
        GetTestNode,
        GetDeviceList, //15
        GetUserList,
        GetRoleList,
        MakeReport,
        UpdateTestDisplaySetting,
        KeepAlive, //20
        GetDirectory,
        GetProject,
        AddDirectory,
        AddProject,
        AddTest, //25
        AddTempUpTest,
        EditDirectory,
        EditProject,
        EditTest,
        EditTempUpTest, //30
        DeleteDirectory,
        DeleteProject,
        DeleteTest,
        GetChannelRefNumList,
        AddDevice, //35
        EditDevice,
        DeleteDevice,
        GetDevice,
        StartTestDevice,
        StopTestDevice, //40
        GetModbusDevList,
        AddUser,
        EditUser,
        /// <summary>
        /// Value 50; the marks above number every fifth member from Logout at 3.
        /// </summary>
        DeleteUser,
        ChangeUserPassword, // 45
        GetDataFile,
        MakeCSV,
        ExportBinary, 
        SetSystemSetting, 
        GetConditionList,
        ResetUserPassword,
        GetTestAlarm,
        GetTestDeviceStatus,
        GetInstantMessage,
        MakeDBC,
        GetServerStatus,
        GetRunningTestList,
        GetInstantMessageByTime,
        /// <summary>
        /// Last member, value 59; new members go after it so existing values stay unchanged.
        /// </summary>
        GetItemByRefID,
    }

    /// <summary>
    /// None is 0 and the default, then Start 1 through Close 5.
    /// </summary>
    public enum TestActionType
    {
        None,
        Start,
        Stop,
        Cancel,
        Reset,
        Close,
    }
}
