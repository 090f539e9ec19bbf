using System;
using System.Collections.Generic;
using IxvoTro;
using MelviRix.Message;
using Xunit;

namespace Client.Tests
{
    /// <summary>Instant messages into the alarm light (InstantMessageManager hands each shown message on).</summary>
    public class AlarmLightTests
    {
        private static InstantMessage Msg(InstantMessageCode code, long objectID)
        {
            return new InstantMessage { Type = InstantMessageType.System, Code = code, ObjectID = objectID, Time = DateTime.Now, Message = code.ToString() };
        }

        [Fact]
        public void AlarmsAreHeldUntilAcknowledgedAndEndWithTheirCause()
        {
            var light = new AlarmLight();
            var test = new List<Tuple<bool, bool>>();
            var device = new List<Tuple<bool, bool>>();
            light.TestAlarmStatusChanged = (on, hold) => test.Add(Tuple.Create(on, hold));
            light.DeviceAlarmStatusChanged = (on, hold) => device.Add(Tuple.Create(on, hold));
            // Setup reports the initial state (off, not held), which is the first entry in each
            // list. Each tuple is (on, hold).
            light.Setup(false);

            light.ProcessAlarmStatus(Msg(InstantMessageCode.SYST_ERR_E_NODE_FAIL, 12));
            light.ProcessAlarmStatus(Msg(InstantMessageCode.SysTestEnd, 13));   // another test: no change
            // Acknowledging drops the hold, but the light stays on while test 12's failure stands.
            light.AckTestAlarm();
            light.ProcessAlarmStatus(Msg(InstantMessageCode.SysTestEnd, 12));
            Assert.Equal(new[] { Tuple.Create(false, false), Tuple.Create(true, true), Tuple.Create(true, false), Tuple.Create(false, false) }, test);

            light.ProcessAlarmStatus(Msg(InstantMessageCode.SYST_ERR_E_NO_DEVICE, -1));
            light.ProcessAlarmStatus(Msg(InstantMessageCode.SysTestStart, 20));   // ended, not yet acknowledged
            // The cause had already ended, so acknowledging turns the device alarm fully off.
            light.AckDeviceAlarm();
            Assert.Equal(new[] { Tuple.Create(false, false), Tuple.Create(true, true), Tuple.Create(false, true), Tuple.Create(false, false) }, device);
        }

        [Fact]
        public void ShowingAnotherTestClearsTheTestAlarmOnlyWhenAlarmsFollowTheShownTest()
        {
            var light = new AlarmLight();
            var last = Tuple.Create(false, false);
            light.TestAlarmStatusChanged = (on, hold) => last = Tuple.Create(on, hold);

            light.Setup(true);
            light.ProcessAlarmStatus(Msg(InstantMessageCode.SYST_ERR_E_NODE_FAIL, 12));
            // After Setup(true), changing the shown test leaves the held alarm on.
            light.OnActiveTestIDChanged();
            Assert.Equal(Tuple.Create(true, true), last);

            light.Setup(false);
            light.ProcessAlarmStatus(Msg(InstantMessageCode.SYST_ERR_E_NODE_FAIL, 12));
            // After Setup(false), the same change turns it off.
            light.OnActiveTestIDChanged();
            Assert.Equal(Tuple.Create(false, false), last);
        }
    }
}
