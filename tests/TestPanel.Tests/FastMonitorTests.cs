using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelviRix.DAQEngine;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Osci;
using TestDataBuilder;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// FastMonitorDataModel on 044's simulated oscilloscope (one channel, 100 kS/s), with a file
    /// rate of 1 kS/s and one-minute files, so one file holds 60000 file samples, that is 6000000
    /// memory samples.
    /// </summary>
    public class FastMonitorTests
    {
        private class Recorder : FastMonitorDataModel
        {
            public void HoldMonitoring()
            {
                this.SetStatus(RunStatus.Monitoring);
            }

            public MemDataProvider Memory { get { return this.memDataProvider; } }

            public WVFFileDataProvider File { get { return this.fileDataProvider; } }
        }

        private static FastMonitorDataModel MakeModel(string folder, FastMonitorDataModel model = null)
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
            var comm = new TestDataComm();
            comm.ReceiveSetting(null);

            model = model ?? new FastMonitorDataModel();
            model.Setup("", OsciDeviceType.TestData, folder, 50, 1, 1);
            model.UpdateDevice(comm.Device);
            return model;
        }

        private static bool WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 15000)
            {
                Thread.Sleep(20);
            }
            return done();
        }

        [Fact]
        public void MonitoringKeepsReadingPastOneFileLength()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestPanelFast_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            FastMonitorDataModel model = MakeModel(folder);
            try
            {
                Assert.True(model.StartMonitor());
                Assert.True(WaitFor(() => model.GetDataProvider() != null && model.GetDataProvider().NextNo > 120000));
            }
            finally
            {
                model.StopMonitor();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecordingStartedWhileStoppedRecordsAFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestPanelFast_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            FastMonitorDataModel model = MakeModel(folder);
            string path = Path.Combine(folder, "wave_1.wvf");
            try
            {
                Assert.True(model.StartRecord(path, 0, 1));
                Assert.True(WaitFor(() => model.IsRecording() && model.GetRecordDataNum() > 100));
                var closed = new ManualResetEvent(false);
                model.StopRecord(() => closed.Set());
                Assert.True(closed.WaitOne(15000));
                Assert.True(File.Exists(path));
            }
            finally
            {
                model.StopMonitor();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecordingAtALowerFileRateKeepsWritingPast60000MemorySamples()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestPanelFast_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            FastMonitorDataModel model = MakeModel(folder);
            string path = Path.Combine(folder, "wave_1.wvf");
            try
            {
                Assert.True(model.StartRecord(path, 0, 1));
                // 1200 file samples are 120000 memory samples, twice the file's 60000 samples
                // wrongly taken as memory samples.
                Assert.True(WaitFor(() => model.IsRecording() && model.GetRecordDataNum() > 1200));
                var closed = new ManualResetEvent(false);
                model.StopRecord(() => closed.Set());
                Assert.True(closed.WaitOne(15000));
            }
            finally
            {
                model.StopMonitor();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecordingFromAnEarlierSampleKeepsTheSamplesWhoseNumberIsAMultipleOfTheDecimation()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestPanelFast_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var model = new Recorder();
            MakeModel(folder, model);
            string path = Path.Combine(folder, "wave_1.wvf");
            try
            {
                Assert.True(model.StartMonitor());
                Assert.True(WaitFor(() => model.Memory != null && model.Memory.NextNo > 3000));
                model.StopMonitor();
                model.HoldMonitoring();
                // Memory samples 1234 on go into the file at 1 in 100: samples 1300, 1400, ...
                Assert.True(model.StartRecord(path, 1234, 1));
                Assert.True(model.File.GetData(0, 0, 9, out byte[] kept));
                for (int i = 0; i < 10; i++)
                {
                    Assert.True(model.Memory.GetData(0, 1300 + 100 * i, 1300 + 100 * i, out byte[] sample));
                    Assert.Equal(sample, new[] { kept[2 * i], kept[2 * i + 1] });
                }
                var closed = new ManualResetEvent(false);
                model.StopRecord(() => closed.Set());
                Assert.True(closed.WaitOne(15000));
            }
            finally
            {
                model.StopMonitor();
                Directory.Delete(folder, true);
            }
        }
    }
}
