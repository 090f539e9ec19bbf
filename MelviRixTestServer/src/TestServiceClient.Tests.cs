using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.TestServer
{
    /// <summary>Test running, test data, the device test and instant messages in the callers' forms.</summary>
    public partial class TestServiceClient
    {
        #region Tests
        public ErrorCode OpenTest(long testID, long testType, out TestSetting setting)
        {
            return Done(Channel.OpenTest(SessionID, testID, testType, out setting));
        }

        public ErrorCode CloseTest(long testID)
        {
            return Done(Channel.CloseTest(SessionID, testID));
        }

        public ErrorCode StartTest(long testID)
        {
            return Done(Channel.StartTest(SessionID, testID));
        }

        public ErrorCode StopTest(long testID)
        {
            return Done(Channel.StopTest(SessionID, testID));
        }

        public ErrorCode PauseTest(long testID)
        {
            return Done(Channel.PauseTest(SessionID, testID));
        }

        public ErrorCode ResumeTest(long testID)
        {
            return Done(Channel.ResumeTest(SessionID, testID));
        }

        public ErrorCode TriggerTest(long testID, int triggerType, string param)
        {
            return Done(Channel.TriggerTest(SessionID, testID, triggerType, param));
        }

        public ErrorCode CancelTest(long testID)
        {
            return Done(Channel.CancelTest(SessionID, testID));
        }

        public ErrorCode ResetTest(TestSetting setting)
        {
            return Done(Channel.ResetTest(SessionID, setting));
        }

        public ErrorCode GetTestStatus(long testID, out TestRunStatus status)
        {
            return Done(Channel.GetTestStatus(SessionID, testID, out status));
        }

        public ErrorCode GetOpenedTestSetting(long testID, ref TestSetting setting)
        {
            // setting is ref for the caller but out to the channel, so the value passed in is
            // never read and is always replaced.
            return Done(Channel.GetOpenedTestSetting(SessionID, testID, out setting));
        }

        /// <summary>Returns the ErrorCode as a number (008 keeps it in an int).</summary>
        public int GetActveTestIDList(out List<long> testIDList)
        {
            return (int)Done(Channel.GetActveTestIDList(SessionID, out testIDList));
        }

        public ErrorCode GetRunningTestList(ref List<TestNode> tests)
        {
            // The channel fills tests as out, so any list passed in is replaced.
            return Done(Channel.GetRunningTestList(SessionID, out tests));
        }
        #endregion

        #region Test data
        public ErrorCode GetTestData(long testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            // startNo and endNo go to the channel and may come back changed, so read them again
            // after the call.
            return Done(Channel.GetTestData(SessionID, testID, ref startNo, ref endNo, out data));
        }

        public ErrorCode GetTestRawData(long testID, ref long startNo, ref long endNo, out byte[] data)
        {
            // The range goes in and out as in GetTestData, with the data as raw bytes.
            return Done(Channel.GetTestRawData(SessionID, testID, ref startNo, ref endNo, out data));
        }

        public ErrorCode GetTestDataRange(long testID, ref long startNo, ref long endNo)
        {
            // startNo and endNo are only written; values passed in are ignored.
            return Done(Channel.GetTestDataRange(SessionID, testID, out startNo, out endNo));
        }

        public ErrorCode GetTestAllData(long testID, ref MemDataProvider data)
        {
            // data passed in is ignored and replaced.
            return Done(Channel.GetTestAllData(SessionID, testID, out data));
        }

        public ErrorCode GetDualTestData(long testID, ref long startNo, ref long endNo, ref MemDataProvider data)
        {
            // The range goes in and out; data passed in is ignored and replaced.
            return Done(Channel.GetDualTestData(SessionID, testID, ref startNo, ref endNo, out data));
        }

        public ErrorCode GetDualTestRawData(long testID, ref long startNo, ref long endNo, ref byte[] data)
        {
            // The range goes in and out; the array passed in is ignored and replaced.
            return Done(Channel.GetDualTestRawData(SessionID, testID, ref startNo, ref endNo, out data));
        }

        public ErrorCode GetDualTestAllData(long testID, ref MemDataProvider data)
        {
            // data passed in is ignored and replaced.
            return Done(Channel.GetDualTestAllData(SessionID, testID, out data));
        }

        public ErrorCode GetTestMark(long testID, ref int startIndex, ref int endIndex, ref List<DataMark> marks)
        {
            // startIndex and endIndex go both ways; a marks list passed in is ignored and
            // replaced.
            return Done(Channel.GetTestMark(SessionID, testID, ref startIndex, ref endIndex, out marks));
        }

        public ErrorCode AppendTestMark(long testID, DataMark mark)
        {
            return Done(Channel.AppendTestMark(SessionID, testID, mark));
        }

        public ErrorCode DeleteTestMark(long testID, long groupMask, long startDataNo, long endDataNo)
        {
            return Done(Channel.DeleteTestMark(SessionID, testID, groupMask, startDataNo, endDataNo));
        }

        public ErrorCode GetTestAlarmHold(long testID, out bool hold)
        {
            return Done(Channel.GetTestAlarmHold(SessionID, testID, out hold));
        }

        public ErrorCode AckTestAlarm(long testID)
        {
            return Done(Channel.AckTestAlarm(SessionID, testID));
        }

        public ErrorCode GetTestDevState(long testID, out List<DeviceCommStatus> statuses)
        {
            return Done(Channel.GetTestDevState(SessionID, testID, out statuses));
        }

        public ErrorCode GetTestDisplaySetting(long testID, out byte[] data)
        {
            return Done(Channel.GetTestDisplaySetting(SessionID, testID, out data));
        }

        public ErrorCode UpdateTestDisplaySetting(long testID, byte[] data)
        {
            return Done(Channel.UpdateTestDisplaySetting(SessionID, testID, data));
        }

        public ErrorCode WriteTestData(long testID, int tagIndex, double value)
        {
            return Done(Channel.WriteTestData(SessionID, testID, tagIndex, value));
        }
        #endregion

        #region Device test and reference counts
        public ErrorCode StartTestDevice(TestSetting setting, out long testID)
        {
            return Done(Channel.StartTestDevice(SessionID, setting, out testID));
        }

        public ErrorCode StopTestDevice(long testID)
        {
            return Done(Channel.StopTestDevice(SessionID, testID));
        }

        public ErrorCode GetDeviceRefNumList(out Dictionary<long, int> refNumList)
        {
            return Done(Channel.GetDeviceRefNumList(SessionID, out refNumList));
        }

        public ErrorCode GetChannelRefNumList(long deviceID, out Dictionary<long, int> refNumList)
        {
            return Done(Channel.GetChannelRefNumList(SessionID, deviceID, out refNumList));
        }

        public ErrorCode GetTerminalRefNumList(long benchID, ref Dictionary<long, int> refNumList)
        {
            // refNumList is ref but filled as out, so a dictionary passed in is replaced, never
            // merged.
            return Done(Channel.GetTerminalRefNumList(SessionID, benchID, out refNumList));
        }
        #endregion

        #region Instant messages
        public ErrorCode GetInstantMessage(long startNo, long endNo, out List<InstantMessage> messages)
        {
            return Done(Channel.GetInstantMessage(SessionID, startNo, endNo, out messages));
        }

        public ErrorCode GetInstantMessageByTime(DateTime startTime, out List<InstantMessage> messages)
        {
            return Done(Channel.GetInstantMessageByTime(SessionID, startTime, out messages));
        }
        #endregion
    }
}
