using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// Each test builds its own in-memory provider and device, so no state carries between tests.
    /// </summary>
    public class ScriptTests
    {
        /// <summary>A script that moves to step 1 on its first run, then fails or throws as told.</summary>
        class StepScript : ITestScript
        {
            public int Executed;
            public int Finished;
            public bool FailSecond;
            public string Throw;

            public void Initialize(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam)
            {
                if (Throw == "Initialize") throw new InvalidOperationException("init failed");
            }

            public bool Execute(double stepTime, IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam,
                ref int stepIndex, ref List<int> metricIndexes, ref Message message, ref bool finished)
            {
                // Executed counts every call, which is how the tests prove the runner stopped
                // calling the script after a failure.
                Executed++;
                // The index is pinned at 1 on every run, so the step index never tells the runs
                // apart; only Executed does.
                stepIndex = 1;
                // This returns false only on the second call, and only with FailSecond set; every
                // other call reports success.
                return !(FailSecond && Executed == 2);
            }

            public void CalcMetrics(IVirtualDevice device, IVirtualDevice subDevice, Dictionary<string, double> testParams, ref object customParam,
                List<double> metrics, List<string> levels, List<int> metricIndexes)
            {
                // This is the first channel's instant value, so 1.5 in the first test's first
                // scan.
                metrics.Add(device.GetMeasChInstValue("V"));
            }

            public void Finish(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam)
            {
                Finished++;
            }
        }

        /// <summary>
        /// Each comment becomes a channel name in index order, numbered from 1. Names ending in
        /// "[O]" or "[I]" are sorted into the control output and input lists, and the rest are
        /// measurement channels.
        /// </summary>
        static MemDataProvider Provider(params string[] comments)
        {
            var channels = comments.Select((c, i) => new ChannelInfo { no = i + 1, tagNo = "T" + i, tagComment = c, type = 0x404, decimalPoint = 2, min = -100, max = 100 }).ToList();
            return new MemDataProvider(DataProviderHelper.MakeTags(channels), 0, new DateTime(2024, 1, 1), 1, 100, true, false);
        }

        static void Append(MemDataProvider provider, long no, params double[] values)
        {
            // Values go to channels by position, so pass exactly one value per channel, in the
            // order the names were given.
            provider.AppendData(no, values.SelectMany((v, i) => provider.GetChannel(i).ConvertToDataBuffer(v, DataStatus.DataValid, 0)).ToArray());
        }

        [Fact]
        public void RunnerDrivesTheScriptUntilItFailsThenStopsCallingIt()
        {
            var provider = Provider("V", "Cmd[O]");
            Append(provider, 0, 1.5, 0);
            var device = new TestVirtualDevice(1);
            device.Setup(provider);
            var script = new StepScript() { FailSecond = true };
            var runner = new TestScriptRunner();
            runner.Setup(script, device, new Dictionary<string, double>());

            runner.StartScript();
            bool finished = false;
            var indexes = new List<int>();
            Message message = null;
            runner.ExecuteScript(ref finished, ref indexes, ref message);
            var metrics = new List<double>();
            Assert.True(runner.CalcMetrics(indexes, metrics, new List<string>()));
            Assert.Equal(new[] { 1.5 }, metrics);

            runner.ExecuteScript(ref finished, ref indexes, ref message);   // the script fails
            // This call after the failure must not reach the script, so Executed stays at 2.
            runner.ExecuteScript(ref finished, ref indexes, ref message);
            Assert.Equal(2, script.Executed);
            // CalcMetrics keeps returning false while the error stands, even though indexes still
            // hold the earlier step.
            Assert.False(runner.CalcMetrics(indexes, metrics, new List<string>()));
            runner.StopScript();
            // Stopping after a failure does not call Finish.
            Assert.Equal(0, script.Finished);

            // A new start clears the error.
            runner.StartScript();
            runner.StopScript();
            // Finish is called once on the clean stop after the restart.
            Assert.Equal(1, script.Finished);
        }

        [Fact]
        public void ScriptExceptionIsReportedWithItsMessage()
        {
            var device = new TestVirtualDevice(1);
            device.Setup(Provider("V"));
            var runner = new TestScriptRunner();
            string reported = null;
            runner.RunScriptErrorEvent = (sender, text) => reported = text;
            var script = new StepScript() { Throw = "Initialize" };
            runner.Setup(script, device, new Dictionary<string, double>());

            runner.StartScript();
            bool finished = false;
            var indexes = new List<int>();
            Message message = null;
            runner.ExecuteScript(ref finished, ref indexes, ref message);
            // The exception's own message reaches the handler, and Execute is never called after
            // the failed Initialize.
            Assert.Equal("init failed", reported);
            Assert.Equal(0, script.Executed);
        }

        [Fact]
        public void VirtualDeviceSplitsChannelsAndCachesEachScan()
        {
            var provider = Provider("V", "Cmd[O]", "Done[I]");
            var device = new TestVirtualDevice(1);
            device.Setup(provider);
            Assert.Equal(new[] { "V" }, device.MeasChList);
            Assert.Equal(new[] { "Cmd[O]" }, device.CtrlOutChList);
            Assert.Equal(new[] { "Done[I]" }, device.CtrlInChList);

            Append(provider, 0, 1, 0, 0);
            Append(provider, 1, 2, 0, 1);
            // One update picks up every scan appended since the last one, here scans 0 and 1.
            device.UpdateChData();
            Append(provider, 2, 3, 0, 1);
            device.UpdateChData();
            // MeasChDatas accumulates across updates and is not replaced by each scan.
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, device.MeasChDatas["V"]);
            // The instant value is the latest scan's value, 1 from scan 2, not the first scan's 0.
            Assert.Equal(1.0, device.GetCtrlChInstValue("Done[I]"));
            // An unknown channel name reads as 0, not as an error.
            Assert.Equal(0.0, device.GetMeasChInstValue("unknown"));
        }

        [Fact]
        public void OutputThatCannotReachTheServerFailsAndEmptiesTheQueue()
        {
            var provider = Provider("Cmd[O]", "Done[I]", "Result[I]");
            Append(provider, 0, 0, 0, 0);
            var device = new TestVirtualDevice(1);
            device.Setup(provider);
            // Both checkers count any change in value as done.
            OutputChecker changed = (a, b) => a != b;

            // Queuing succeeds without a server, so the failure shows only when UpdateChData tries
            // to send.
            Assert.True(device.OutputChAsync("Cmd", 5, "Done[I]", "Result[I]", changed, changed));
            Assert.True(device.OutputChAsync("Cmd", 6, "Done[I]", "Result[I]", changed, changed));
            // No test server is connected: the first send fails and the queue is dropped.
            device.UpdateChData();
            Assert.Equal(DeviceOutputStatus.Failed, device.OutputStatus);
            device.UpdateChData();
            // The second output is not retried, because the queue was emptied with the first
            // failure.
            Assert.Equal(DeviceOutputStatus.Failed, device.OutputStatus);
        }
    }
}
