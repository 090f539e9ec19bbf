using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelviRix.DAQEngine;
using MelviRix.Osci;
using TestDataBuilder;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// FastMonitorDataModel on 044's simulated oscilloscope (one channel, 100 kS/s), with a file
    /// rate of 1 kS/s and one-minute files, so one file holds 60000 memory samples.
    /// </summary>
    public class FastMonitorTests
    {
        private static FastMonitorDataModel MakeModel(string folder)
        {
            // A shared instance, so every setting below carries over to other tests in the
            // process.
            TestDataBuilderDataModel generator = TestDataBuilderDataModel.Instance;
            generator.IsTestModel = true;
            generator.IsFlickModel = false;
            generator.IsConsecutive = false;
            generator.DParamsModel = 0;
            var tag = new TagDataModel(generator.SampleRate);
            tag.Harmons[0].Freq = 50;
            tag.Harmons[0].Val = 10;
            generator.Tags = new List<TagDataModel> { tag };
            // SetInfo runs after Tags is assigned, so it sees the one configured tag.
            generator.SetInfo();
            var comm = new TestDataComm();
            comm.ReceiveSetting(null);

            var model = new FastMonitorDataModel();
            model.Setup("", OsciDeviceType.TestData, folder, 50, 1, 1);
            model.UpdateDevice(comm.Device);
            return model;
        }

        /// <summary>
        /// Polls every 20 ms for up to 15 s, then checks once more, so a condition met at the last
        /// moment still passes.
        /// </summary>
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
                // 120000 is two files' worth of memory samples (60000 each), so reading went on
                // past a file boundary.
                Assert.True(WaitFor(() => model.GetDataProvider() != null && model.GetDataProvider().NextNo > 120000));
            }
            finally
            {
                // The model was set up with this folder, so it is stopped before the folder is
                // deleted.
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
                // No StartMonitor call comes first.
                Assert.True(model.StartRecord(path, 0, 1));
                Assert.True(WaitFor(() => model.IsRecording() && model.GetRecordDataNum() > 100));
                var closed = new ManualResetEvent(false);
                // The file is closed in the callback, so File.Exists is checked only after the
                // callback signals.
                model.StopRecord(() => closed.Set());
                Assert.True(closed.WaitOne(15000));
                Assert.True(File.Exists(path));
            }
            finally
            {
                // StopMonitor runs whatever the outcome, before the folder is deleted.
                model.StopMonitor();
                Directory.Delete(folder, true);
            }
        }
    }
}
