using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Running tests and reading their data (036's runner panels, 011/012/018, 008, 017), the
    /// device test of 036's device panel, and the server's instant messages. Data numbers are
    /// those of the test's data file; -1 as a start or end number stands for the oldest or newest
    /// scan the server holds in memory.
    /// </summary>
    public partial interface ITestService
    {
        #region Tests
        /// <summary>Opens the test for the session (the server keeps it until its last session closes it and it does not run).</summary>
        [OperationContract]
        ErrorCode OpenTest(Guid sessionID, long testID, long testType, out TestSetting setting);

        [OperationContract]
        ErrorCode CloseTest(Guid sessionID, long testID);

        /// <summary>ERR_CC_DEVICE_CONNECT_FAILED when a device does not answer; TestNumOverLimit past the licence's tests.</summary>
        [OperationContract]
        ErrorCode StartTest(Guid sessionID, long testID);

        [OperationContract]
        ErrorCode StopTest(Guid sessionID, long testID);

        [OperationContract]
        ErrorCode PauseTest(Guid sessionID, long testID);

        [OperationContract]
        ErrorCode ResumeTest(Guid sessionID, long testID);

        [OperationContract]
        ErrorCode TriggerTest(Guid sessionID, long testID, int triggerType, string param);

        /// <summary>Ends the run without keeping its data.</summary>
        [OperationContract]
        ErrorCode CancelTest(Guid sessionID, long testID);

        /// <summary>Stores the setting as a new test (Created) that has not run.</summary>
        [OperationContract]
        ErrorCode ResetTest(Guid sessionID, TestSetting setting);

        [OperationContract]
        ErrorCode GetTestStatus(Guid sessionID, long testID, out TestRunStatus status);

        /// <summary>The setting of the open test as the server holds it.</summary>
        [OperationContract]
        ErrorCode GetOpenedTestSetting(Guid sessionID, long testID, out TestSetting setting);

        /// <summary>The IDs of the tests that run (or pause) on the server.</summary>
        [OperationContract]
        ErrorCode GetActveTestIDList(Guid sessionID, out List<long> testIDList);

        [OperationContract]
        ErrorCode GetRunningTestList(Guid sessionID, out List<TestNode> tests);
        #endregion

        #region Test data
        /// <summary>The scans from startNo to endNo (at most 8000, the newest); the numbers become the range given; null data when there is none.</summary>
        [OperationContract]
        ErrorCode GetTestData(Guid sessionID, long testID, ref long startNo, ref long endNo, out MemDataProvider data);

        /// <summary>The scans from startNo on, back to back.</summary>
        [OperationContract]
        ErrorCode GetTestRawData(Guid sessionID, long testID, ref long startNo, ref long endNo, out byte[] data);

        [OperationContract]
        ErrorCode GetTestDataRange(Guid sessionID, long testID, out long startNo, out long endNo);

        /// <summary>Every scan the server holds in memory.</summary>
        [OperationContract]
        ErrorCode GetTestAllData(Guid sessionID, long testID, out MemDataProvider data);

        /// <summary>The data of a test's second interval; a test without one has none (null).</summary>
        [OperationContract]
        ErrorCode GetDualTestData(Guid sessionID, long testID, ref long startNo, ref long endNo, out MemDataProvider data);

        [OperationContract]
        ErrorCode GetDualTestRawData(Guid sessionID, long testID, ref long startNo, ref long endNo, out byte[] data);

        [OperationContract]
        ErrorCode GetDualTestAllData(Guid sessionID, long testID, out MemDataProvider data);

        /// <summary>The marks from startIndex to endIndex (-1: first, last); endIndex becomes the last index given.</summary>
        [OperationContract]
        ErrorCode GetTestMark(Guid sessionID, long testID, ref int startIndex, ref int endIndex, out List<DataMark> marks);

        /// <summary>Adds a mark (MarkNo below 0) or replaces the mark of its number.</summary>
        [OperationContract]
        ErrorCode AppendTestMark(Guid sessionID, long testID, DataMark mark);

        [OperationContract]
        ErrorCode DeleteTestMark(Guid sessionID, long testID, long groupMask, long startDataNo, long endDataNo);

        /// <summary>True from a channel's alarm until AckTestAlarm.</summary>
        [OperationContract]
        ErrorCode GetTestAlarmHold(Guid sessionID, long testID, out bool hold);

        [OperationContract]
        ErrorCode AckTestAlarm(Guid sessionID, long testID);

        [OperationContract]
        ErrorCode GetTestDevState(Guid sessionID, long testID, out List<DeviceCommStatus> statuses);

        [OperationContract]
        ErrorCode GetTestDisplaySetting(Guid sessionID, long testID, out byte[] data);

        [OperationContract]
        ErrorCode UpdateTestDisplaySetting(Guid sessionID, long testID, byte[] data);

        /// <summary>Writes value to the output channel tagIndex of the running test's devices.</summary>
        [OperationContract]
        ErrorCode WriteTestData(Guid sessionID, long testID, int tagIndex, double value);
        #endregion

        #region Device test and reference counts
        /// <summary>Measures the channels of the setting's devices live, recording nothing; testID names it.</summary>
        [OperationContract]
        ErrorCode StartTestDevice(Guid sessionID, TestSetting setting, out long testID);

        [OperationContract]
        ErrorCode StopTestDevice(Guid sessionID, long testID);

        /// <summary>For every device, the number of running tests that measure it.</summary>
        [OperationContract]
        ErrorCode GetDeviceRefNumList(Guid sessionID, out Dictionary<long, int> refNumList);

        /// <summary>For every channel of the device, the number of running tests that measure it.</summary>
        [OperationContract]
        ErrorCode GetChannelRefNumList(Guid sessionID, long deviceID, out Dictionary<long, int> refNumList);

        /// <summary>For every terminal of the bench, the number of running tests that measure it.</summary>
        [OperationContract]
        ErrorCode GetTerminalRefNumList(Guid sessionID, long benchID, out Dictionary<long, int> refNumList);
        #endregion

        #region Instant messages
        /// <summary>The messages numbered from startNo to endNo (-1: the newest).</summary>
        [OperationContract]
        ErrorCode GetInstantMessage(Guid sessionID, long startNo, long endNo, out List<InstantMessage> messages);

        /// <summary>The messages since startTime.</summary>
        [OperationContract]
        ErrorCode GetInstantMessageByTime(Guid sessionID, DateTime startTime, out List<InstantMessage> messages);
        #endregion
    }
}
