using System.Collections.Generic;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// WorkPanelTestRunnerFastDataModel's device status over 044's simulated oscilloscope.
    /// </summary>
    public class FastRunnerTests
    {
        private class Runner : WorkPanelTestRunnerFastDataModel
        {
            public Runner() : base(null)
            {
            }

            public OsciController Controller { get { return this.controller; } }
        }

        [Fact]
        public void AnOpenOscilloscopeThatIsNotAcquiringIsNormal()
        {
            var model = new Runner();
            Assert.True(model.Controller.Open("", OsciDeviceType.TestData));
            try
            {
                Assert.Equal(CommStatus.Ready, model.Controller.GetCommStatus());
                Assert.Equal(new List<DeviceCommStatus> { DeviceCommStatus.Normal }, model.GetDeviceStatus());
            }
            finally
            {
                model.Controller.Close();
            }
        }
    }
}
