using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Monitor;
using MelviRix.Test.Base;
using MelviRix.Test.Script;
using Xunit;

namespace ClientFoundation.Tests
{
    /// <summary>The non-WPF logic behind 007's status-panel pages and monitor panels.</summary>
    public class MonitorPanelTests
    {
        /// <summary>
        /// A fixed origin makes the start and end times exact.
        /// </summary>
        private static readonly DateTime Origin = new DateTime(2024, 3, 1, 8, 0, 0);

        /// <summary>A provider of two float channels (no 1 "Volt", no 2 "Mode") with the given scans.</summary>
        private static MemDataProvider MakeProvider(params double[][] scans)
        {
            var channels = new List<ChannelInfo>
            {
                new ChannelInfo { no = 1, tagNo = "Volt", unit = "V", type = 0x404, decimalPoint = 2, min = 0, max = 10 },
                new ChannelInfo { no = 2, tagNo = "Mode", unit = "", type = 0x404, decimalPoint = 0, min = 0, max = 5 },
            };
            var p = new MemDataProvider(DataProviderHelper.MakeTags(channels), 0, Origin, 1.0, 100, true, false);
            for (int i = 0; i < scans.Length; i++)
            {
                // A scan is the channel buffers joined in channel order: Volt, then Mode.
                byte[] scan = p.GetChannel(0).ConvertToDataBuffer(scans[i][0], DataStatus.DataValid, 0)
                    .Concat(p.GetChannel(1).ConvertToDataBuffer(scans[i][1], DataStatus.DataValid, 0)).ToArray();
                p.AppendData(i, scan);
            }
            return p;
        }

        [Fact]
        public void DefaultDisplaySettingShowsEveryTagAndDropsChannelsTheProviderLacks()
        {
            var provider = MakeProvider(new[] { 1.0, 0 });
            DisplaySetting setting = DisplaySettingHelper.ConstructDisplaySetting(provider, 1000, 50, LabelMode.DateTime, true, true);

            Assert.Equal(1, DisplaySetting.GetVisibleGroupNum(setting));
            Assert.Equal(new long[] { 1, 2 }, setting.groups[0].waves.Where(w => w.use).Select(w => w.logicalChNo));
            // The wave's scale maximum is the channel's max of 10.
            Assert.Equal(10, setting.groups[0].waves[0].scaleMax);
            Assert.Equal(TimeMode.Millisecond, setting.timeMode);

            // A setting saved for other channels keeps only those the provider still holds.
            setting.groups[0].waves[2].use = true;
            // Channel 7 is not in the provider, so the check must drop this wave.
            setting.groups[0].waves[2].logicalChNo = 7;
            DisplaySettingHelper.CheckDisplaySetting(provider, setting);
            Assert.Equal(2, setting.groups[0].GetValidUsedWaveNum());
        }

        [Fact]
        public void CalculatorWorksOutTheChosenStatisticBetweenTheCursors()
        {
            var provider = MakeProvider(new[] { 1.0, 0 }, new[] { 3.0, 1 }, new[] { 8.0, 2 }, new[] { 6.0, 3 });
            DisplaySetting setting = DisplaySettingHelper.ConstructDisplaySetting(provider, 1000, 50, LabelMode.Number, false, false);
            var calc = new CursorCalcDataModel();
            calc.Setup(provider, setting, 0);

            // There is no cursor range yet, so there is nothing to calculate.
            Assert.Empty(calc.ExecCursorCalc(CursorCalcType.Max));   // no range yet
            // Scans 1 to 2 hold Volt 3 and 8: the average is 5.5, the minimum 3 and the
            // peak-to-peak 5. Two decimal places give "5.50".
            calc.UpdateStartEndNo(2, 1);                            // cursors in either order
            List<CursorCalcResultItem> result = null;
            calc.ExecCursorCalcAsync(CursorCalcType.Average, (type, items) => result = items).Wait();

            Assert.Equal(new[] { "Volt", "Mode" }, result.Select(i => i.Channel));
            Assert.Equal("5.50", result[0].Value);
            Assert.Equal("V", result[0].Unit);
            Assert.Equal("3.00", calc.ExecCursorCalc(CursorCalcType.Min)[0].Value);
            Assert.Equal("5.00", calc.ExecCursorCalc(CursorCalcType.PeakToPeak)[0].Value);
        }

        [Fact]
        public void CursorsAreOrderedClippedAndLimited()
        {
            var provider = MakeProvider(new[] { 1.0, 0 }, new[] { 2.0, 0 }, new[] { 3.0, 0 });
            long a = 9, b = -4;
            // Only scans 0 to 2 exist: 9 is clipped to 2 and -4 to 0, then the pair is ordered.
            CursorHelper.CheckCursor(provider, ref a, ref b);
            Assert.Equal(0, a);
            Assert.Equal(2, b);

            a = 100; b = 10;
            // The cursors are put in order and the span is cut to 50 scans, so 10 to 59. It
            // returns false because it had to change them.
            Assert.False(CursorHelper.LimitCursor(ref a, ref b, 50));
            Assert.Equal(10, a);
            Assert.Equal(59, b);
            // Already within the limit, so it reports true.
            Assert.True(CursorHelper.LimitCursor(ref a, ref b, 50));
        }

        [Fact]
        public void DataFilePageListsTheFilesTheLoaderReadsAndFollowsRecording()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dfl_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The file text is the scan count that the stub loader reads back.
                File.WriteAllText(Path.Combine(folder, "b.ptf"), "12");
                File.WriteAllText(Path.Combine(folder, "a.ptf"), "30");
                // The loader rejects files other than .ptf, so this one is not listed.
                File.WriteAllText(Path.Combine(folder, "a.pts"), "display");
                var model = new DataFileListDataModel();
                model.SetLoadDataFileInfoFunc((string path, out int dataNum, out double interval, out DateTime start, out DateTime end) =>
                {
                    dataNum = 0; interval = 1; start = end = DateTime.MinValue;
                    if (!path.EndsWith(".ptf"))
                        return false;
                    dataNum = int.Parse(File.ReadAllText(path));
                    start = Origin;
                    end = Origin.AddSeconds(dataNum - 1);
                    return true;
                });

                // Files are listed by name, and only b.ptf is marked active.
                model.RefreshFolder(folder, new List<string>() { "b.ptf" }, false, true);
                Assert.Equal(new[] { "a.ptf", "b.ptf" }, model.Files.Select(f => f.FileName));
                Assert.Equal(30, model.Files[0].DataNum);
                // 30 scans one second apart end 29 s after the start.
                Assert.Equal(Origin.AddSeconds(29), model.Files[0].EndTime);
                Assert.Equal(new[] { false, true }, model.Files.Select(f => f.IsActive));

                // A file still recording gets its count updated in place.
                model.UpdateData("b.ptf", 13);
                // ActiveFiles replaces the active set, so b.ptf is no longer active.
                model.ActiveFiles(folder, new List<string>() { "a.ptf" });
                Assert.Equal(13, model.Files[1].DataNum);
                Assert.Equal(new[] { true, false }, model.Files.Select(f => f.IsActive));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OutputPageSendsSetValuesThroughTablesAndProtectsWithZero()
        {
            var provider = MakeProvider(new[] { 4.25, 2 });
            DisplaySetting setting = DisplaySettingHelper.ConstructDisplaySetting(provider, 1000, 50, LabelMode.Number, false, false);
            var model = new CtrlChannelValueDataModel();
            var modes = new NameValueTable("Modes");
            modes.AddItem("ON", 2);
            modes.AddItem("OFF", 0);
            model.SetValueTransTables(new List<string>() { "Mode" }, new List<string>() { "Modes" }, new List<NameValueTable>() { modes });
            model.Setup(provider, setting, -1);
            model.UpdateData(true);
            Assert.Equal(new[] { "Volt", "Mode" }, model.ChannelList.Select(c => c.Name));
            // Mode 2 is shown by its table name, "ON".
            Assert.Equal("ON", model.ChannelList[1].CurrentValue);

            var device = new RecordingDevice();
            model.ChannelList[0].Value = "3.5";
            model.ChannelList[1].Value = "OFF";
            Assert.True(model.SendData(device));
            // "OFF" is sent as its table value, 0.
            Assert.Equal(new[] { "Volt=3.5", "Mode=0" }, device.Outputs);

            model.ChannelList[1].Value = "HALF";   // not a name of the channel's table
            device.Outputs.Clear();
            // A value not in the table is skipped and makes SendData return false. Volt is still
            // sent.
            Assert.False(model.SendData(device));
            Assert.Equal(new[] { "Volt=3.5" }, device.Outputs);

            device.Outputs.Clear();
            device.Refuse = "Mode";
            // Protect sends 0 to every channel. The refused Mode makes it return false, while
            // Volt=0 still goes out.
            Assert.False(model.SendProtect(device));
            Assert.Equal(new[] { "Volt=0" }, device.Outputs);
        }

        /// <summary>A virtual device that records the outputs it accepts.</summary>
        private sealed class RecordingDevice : IVirtualDevice
        {
            public readonly List<string> Outputs = new List<string>();
            public string Refuse;

            /// <summary>
            /// Only this overload records. The other members return fixed values.
            /// </summary>
            public bool OutputCh(string chName, double value)
            {
                if (chName == Refuse)
                    return false;
                // Invariant culture keeps "3.5" the same under any locale.
                Outputs.Add(chName + "=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }

            public double Interval { get { return 1; } }
            public int CursorAIndex { get; set; }
            public int CursorBIndex { get; set; }
            public List<string> MeasChList { get { return null; } }
            public List<string> CtrlChList { get { return null; } }
            public List<string> CtrlOutChList { get { return null; } }
            public List<string> CtrlInChList { get { return null; } }
            public Dictionary<string, List<double>> MeasChDatas { get { return null; } }
            public Dictionary<string, List<double>> CtrlChDatas { get { return null; } }
            public DeviceOutputStatus OutputStatus { get { return default(DeviceOutputStatus); } }
            public bool OutputCh(int chIndex, double value) { return false; }
            public bool OutputChAsync(string chName, double value, string finishChName, string resultChName, OutputChecker finishChecker, OutputChecker resultChecker) { return false; }
            public bool UpdateChData() { return false; }
            public bool IsDeviceBusy() { return false; }
            public double GetMeasChInstValue(string chName) { return double.NaN; }
            public double GetCtrlChInstValue(string chName) { return double.NaN; }
            public bool Trigger(int triggerNo) { return false; }
        }
    }
}
