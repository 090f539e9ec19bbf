using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MelviRix.Osci;
using TestDataBuilder;
using Xunit;

namespace Osci.Tests
{
    public class OsciControllerTests
    {
        /// <summary>
        /// The controller runs on 044's simulated oscilloscope: it acquires, hands out samples that
        /// are the generator's 50 Hz sine (10 V rms) in the channel's scale, and stops.
        /// </summary>
        [Fact]
        public void AcquiresTheGeneratedWaveFromTheSimulatedDeviceAndStops()
        {
            TestDataBuilderDataModel generator = TestDataBuilderDataModel.Instance;
            generator.IsTestModel = true;
            generator.IsFlickModel = false;
            generator.IsConsecutive = false;
            generator.DParamsModel = 0;
            var tag = new TagDataModel(generator.SampleRate);
            tag.Harmons[0].Freq = 50;
            tag.Harmons[0].Val = 10;
            generator.Tags = new List<TagDataModel> { tag };
            generator.SetInfo();

            var controller = new OsciController(null) { UpdateRate = 20 };
            Assert.True(controller.Open("", OsciDeviceType.TestData));
            try
            {
                Assert.True(controller.StartAcq(false));
                Assert.True(controller.IsDataProviderConstructed());
                long startNo = 0, endNo = -1;
                var watch = Stopwatch.StartNew();
                while (endNo < 3000 && watch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(20);
                    Assert.True(controller.GetDataRange(out startNo, out endNo));
                }
                Assert.Equal(CommStatus.Busy, controller.GetCommStatus());
                Assert.Equal(0, startNo);

                bool transLost;
                byte[] data;
                Assert.True(controller.GetData(0, 0, 2999, out transLost, out data));
                Assert.False(transLost);
                Assert.Equal(6000, data.Length);
                double scale = tag.Scale;
                for (int n = 0; n < 3000; n++)
                {
                    double expected = 10 * Math.Sqrt(2) * Math.Sin(2 * Math.PI * 50 * n / 100000.0);
                    Assert.InRange(BitConverter.ToInt16(data, 2 * n) * scale - expected, -2 * scale, 2 * scale);
                }

                Assert.True(controller.StopAcq());
                Assert.Equal(CommStatus.Ready, controller.GetCommStatus());
            }
            finally
            {
                controller.Close();
            }
            Assert.Equal(CommStatus.Offline, controller.GetCommStatus());
        }

        [Fact]
        public void AnUnknownDeviceTypeIsNotOpened()
        {
            Assert.Null(OsciController.MakeComm(OsciDeviceType.WDFView));
            var controller = new OsciController();
            Assert.False(controller.Open("127.0.0.1", OsciDeviceType.None));
            Assert.False(controller.StartAcq(false));
            Assert.Equal(CommStatus.Offline, controller.GetCommStatus());
            Assert.False(new WaveformOsciController().Open("127.0.0.1", OsciDeviceType.TestData, "", null));
        }
    }
}
