using System;
using MelviRix.Message;

namespace IxvoTro
{
    /// <summary>
    /// Keeps the state of the two alarm groups the main window shows (test alarms and device
    /// alarms) from the server's instant messages. An alarm that occurs is held until it is
    /// acknowledged; each change is handed to the window's alarm panels (alarmOn, alarmHoldOn),
    /// whose group state drives the signal tower through AlarmDevManager.
    /// A test alarm is a failed test node (SYST_ERR_E_NODE_FAIL) and ends with that test's end;
    /// a device alarm is a missing device (SYST_ERR_E_NO_DEVICE) and ends when a test starts
    /// again with its devices.
    /// </summary>
    public class AlarmLight
    {
        public Action<bool, bool> TestAlarmStatusChanged;
        public Action<bool, bool> DeviceAlarmStatusChanged;

        private bool allTests;
        private bool testAlarmOn;
        private bool testAlarmHoldOn;
        private long testAlarmObjectID = -1;
        private bool deviceAlarmOn;
        private bool deviceAlarmHoldOn;

        public AlarmLight()
        {
        }

        /// <summary>
        /// Starts a session with both groups quiet. allTests: alarms of every test count, not only
        /// those of the test shown.
        /// </summary>
        public void Setup(bool allTests)
        {
            this.allTests = allTests;
            testAlarmObjectID = -1;
            SetTestAlarm(false, false);
            SetDeviceAlarm(false, false);
        }

        public void ProcessAlarmStatus(InstantMessage msg)
        {
            if (msg == null || msg.Type != InstantMessageType.System)
                return;

            switch (msg.Code)
            {
                case InstantMessageCode.SYST_ERR_E_NODE_FAIL:
                    testAlarmObjectID = msg.ObjectID;
                    SetTestAlarm(true, true);
                    break;
                case InstantMessageCode.SYST_ERR_E_NO_DEVICE:
                    SetDeviceAlarm(true, true);
                    break;
                case InstantMessageCode.SysTestStart:
                    if (deviceAlarmOn)
                        SetDeviceAlarm(false, deviceAlarmHoldOn);
                    break;
                case InstantMessageCode.SysTestEnd:
                case InstantMessageCode.SysTestCalcEnd:
                    if (testAlarmOn && msg.ObjectID == testAlarmObjectID)
                        SetTestAlarm(false, testAlarmHoldOn);
                    break;
            }
        }

        /// <summary>
        /// Another test is shown: unless every test's alarms count, the test group starts over.
        /// </summary>
        public void OnActiveTestIDChanged()
        {
            if (!allTests)
            {
                testAlarmObjectID = -1;
                SetTestAlarm(false, false);
            }
        }

        public void AckTestAlarm()
        {
            SetTestAlarm(testAlarmOn, false);
        }

        public void AckDeviceAlarm()
        {
            SetDeviceAlarm(deviceAlarmOn, false);
        }

        private void SetTestAlarm(bool alarmOn, bool alarmHoldOn)
        {
            testAlarmOn = alarmOn;
            testAlarmHoldOn = alarmHoldOn;
            TestAlarmStatusChanged?.Invoke(alarmOn, alarmHoldOn);
        }

        private void SetDeviceAlarm(bool alarmOn, bool alarmHoldOn)
        {
            deviceAlarmOn = alarmOn;
            deviceAlarmHoldOn = alarmHoldOn;
            DeviceAlarmStatusChanged?.Invoke(alarmOn, alarmHoldOn);
        }
    }
}
