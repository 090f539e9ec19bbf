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
            // The generator is a shared singleton, so each field the acquisition reads is reset
            // here before SetInfo; a value left over from another test would change the wave.
            TestDataBuilderDataModel generator = TestDataBuilderDataModel.Instance;
            generator.IsTestModel = true;
            generator.IsFlickModel = false;
            generator.IsConsecutive = false;
            generator.DParamsModel = 0;
            // There is one tag, and its first harmonic is 50 Hz at 10 V rms, so the expected peak
            // is 10·√2 ≈ 14.14 V.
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
                // Poll until samples 0 to 2999 are available or 10 s have passed; after a timeout
                // the GetData checks below fail, so the loop never hangs.
                while (endNo < 3000 && watch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(20);
                    Assert.True(controller.GetDataRange(out startNo, out endNo));
                }
                // The status stays Busy while acquiring; StopAcq sets it to Ready and Close sets
                // it to Offline.
                Assert.Equal(CommStatus.Busy, controller.GetCommStatus());
                Assert.Equal(0, startNo);

                bool transLost;
                byte[] data;
                // This reads channel 0, samples 0 to 2999 inclusive: 3000 Int16 samples, so 6000
                // bytes.
                Assert.True(controller.GetData(0, 0, 2999, out transLost, out data));
                Assert.False(transLost);
                Assert.Equal(6000, data.Length);
                double scale = tag.Scale;
                for (int n = 0; n < 3000; n++)
                {
                    // The divisor gives 100000 samples per second. At n = 500, t = 5 ms is a
                    // quarter period of 50 Hz, so the expected value is the 14.14 V peak.
                    double expected = 10 * Math.Sqrt(2) * Math.Sin(2 * Math.PI * 50 * n / 100000.0);
                    // The tolerance is two counts of the channel's scale, which allows for
                    // rounding to Int16.
                    Assert.InRange(BitConverter.ToInt16(data, 2 * n) * scale - expected, -2 * scale, 2 * scale);
                }

                Assert.True(controller.StopAcq());
                Assert.Equal(CommStatus.Ready, controller.GetCommStatus());
            }
            finally
            {
                // Close runs in finally so the device is released even when an assertion fails.
                controller.Close();
            }
            Assert.Equal(CommStatus.Offline, controller.GetCommStatus());
        }

        /// <summary>
        /// A PicoScope 2000 (the ps2000 stand-in) the way the fast test runner drives it: its inputs
        /// are read and a setting is sent through one link, then the controller opens the device
        /// type with that layout and streams. Input A (0.5 V + 1 V sin 50 Hz) on AC at 2 V loses its
        /// offset; input B (-1 V + 4 V sin 10 Hz) on DC at 2 V is clipped to the range.
        /// </summary>
        [Fact]
        public void StreamsThePicoScopeInputsWithTheSettingSent()
        {
            // The comm is opened and closed around each exchange; ReceiveSetting fills comm.Device
            // with the inputs numbered 1 and 2.
            IOsciDeviceComm comm = OsciController.MakeComm(OsciDeviceType.PICO2000);
            Assert.True(comm.Open(""));
            Assert.True(comm.ReceiveSetting());
            comm.Close();
            OsciDevice dev = comm.Device;
            Assert.Equal(new[] { 1, 2 }, dev.Channels.ConvertAll(ch => ch.ChNo));
            // On AC, input A loses its 0.5 V offset. On DC, input B keeps its -1 V offset and is
            // clipped at ±2 V.
            dev.Channels[0].Range = RangeType.Range2V;
            dev.Channels[0].Coupling = CouplingMode.AC;
            dev.Channels[1].Range = RangeType.Range2V;
            dev.Channels[1].Coupling = CouplingMode.DC;
            Assert.True(comm.Open(""));
            Assert.True(comm.SendSetting());
            comm.Close();

            var controller = new OsciController { UpdateRate = 20 };
            // The device read above is handed over before Open, so the controller streams with
            // that layout and settings.
            controller.SetupOfflineDevice(dev);
            Assert.True(controller.Open("", OsciDeviceType.PICO2000));
            try
            {
                Assert.True(controller.StartAcq(false));
                long startNo = 0, endNo = -1;
                var watch = Stopwatch.StartNew();
                // Samples 0 to 299 at 1 ms apart are 0.3 s of streaming; the 10 s bound keeps the
                // wait finite.
                while (endNo < 299 && watch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(20);
                    Assert.True(controller.GetDataRange(out startNo, out endNo));
                }
                Assert.Equal(0, startNo);

                // Samples are 1 ms apart from the start of streaming.
                Func<double, double>[] volts =
                {
                    t => Math.Sin(2 * Math.PI * 50 * t),
                    t => Math.Max(-2, Math.Min(2, -1 + 4 * Math.Sin(2 * Math.PI * 10 * t))),
                };
                for (int ch = 0; ch < 2; ch++)
                {
                    bool transLost;
                    byte[] data;
                    Assert.True(controller.GetData(ch, 0, 299, out transLost, out data));
                    Assert.False(transLost);
                    Assert.Equal(600, data.Length);
                    double scale = dev.Channels[ch].Scale;
                    // On the 2 V range, 32767 counts is full scale, so one count is about 61 µV.
                    Assert.Equal(2.0 / 32767, scale, 12);
                    for (int n = 0; n < 300; n++)
                    {
                        // The tolerance is one count. For example, input B at n = 25 (t = 25 ms,
                        // sin = 1) gives -1 + 4 = 3 V, which is clipped to the expected 2 V.
                        Assert.InRange(BitConverter.ToInt16(data, 2 * n) * scale - volts[ch](n / 1000.0), -scale, scale);
                    }
                }
                Assert.True(controller.StopAcq());
                Assert.Equal(CommStatus.Ready, controller.GetCommStatus());
            }
            finally
            {
                controller.Close();
            }
        }

        [Fact]
        public void AnUnknownDeviceTypeIsNotOpened()
        {
            // MakeComm returns null for a type it has no comm for. Open fails for None, and
            // StartAcq on an unopened controller fails and leaves it Offline.
            Assert.Null(OsciController.MakeComm(OsciDeviceType.WDFView));
            var controller = new OsciController();
            Assert.False(controller.Open("127.0.0.1", OsciDeviceType.None));
            Assert.False(controller.StartAcq(false));
            Assert.Equal(CommStatus.Offline, controller.GetCommStatus());
            Assert.False(new WaveformOsciController().Open("127.0.0.1", OsciDeviceType.TestData, "", null));
        }
    }
}
