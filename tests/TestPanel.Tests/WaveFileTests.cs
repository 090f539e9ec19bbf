using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Message;
using MelviRix.Osci;
using MelviRix.Test.Panel;
using Xunit;

namespace TestPanel.Tests
{
    public class WaveFileTests
    {
        /// <summary>
        /// As the fast runners record: samples copied channel by channel (FastChannelData) from the
        /// acquisition buffer into a provider that writes the wave file, which WaveDataFile reads back.
        /// </summary>
        [Fact]
        public void RecordedWaveFileIsReadBackChannelAfterChannelWithTheOscilloscopesSpans()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestPanelWave_" + Guid.NewGuid().ToString("N"));
            try
            {
                // 1000 samples per second gives the 0.001 s interval written below and read back.
                var device = new OsciDevice() { SampleRate = 1000 };
                device.Channels.Add(new OsciChannel { ChNo = 1, ChLabel = "U", Range = RangeType.RT_1500V, Scale = 0.001 });
                device.Channels.Add(new OsciChannel { ChNo = 2, ChLabel = "I", Range = RangeType.RT_200V, Scale = 0.01, A = 2, B = 1 });
                List<TagInfo> tags = device.Channels.Select((c, i) => WaveDataFile.Convert(i, c)).ToList();
                var start = new DateTime(2024, 1, 1, 12, 0, 0);
                // The scales match each channel's Scale, so the read-back list can be compared
                // directly.
                var scales = new List<double> { 0.001, 0.01 };
                var offsets = new List<double> { 0, 0 };
                var source = new WVFFileDataProvider(tags, 0, start, 0.001, 100, scales, offsets);
                var recorder = new WVFFileDataProvider(tags, 0, start, 0.001, 100, scales, offsets);
                // Channel i holds n × (i + 1) for n = 0..9, so channel 0 holds 0..9 and channel 1
                // holds 0, 2, …, 18.
                for (int i = 0; i < 2; i++)
                {
                    ((FastChannelData)source.GetChannel(i)).AppendData(0, Enumerable.Range(0, 10).Select(n => (short)(n * (i + 1))).ToList());
                }
                string path = Path.Combine(folder, "wave.wvf");
                // The file is written only by the recorder; source only supplies samples, as an
                // acquisition buffer would.
                recorder.OpenWriter(path, Path.Combine(folder, "work"));
                for (int i = 0; i < 2; i++)
                {
                    var from = (FastChannelData)source.GetChannel(i);
                    ((FastChannelData)recorder.GetChannel(i)).AppendData(0, from.GetDataList(0, 9));
                }
                recorder.CloseWriter();

                var file = new WaveDataFile();
                List<TagInfo> read;
                long originNo;
                DateTime originTime;
                double interval;
                int dataNum;
                List<double> readScales, readOffsets;
                Assert.Equal(ErrorCode.Success, file.ReadWaveDataFileInfo(path, device, out read, out originNo, out originTime, out interval, out dataNum, out readScales, out readOffsets));
                Assert.Equal(2, read.Count);
                Assert.Equal(10, dataNum);
                Assert.Equal(0.001, interval, 9);
                Assert.Equal(start, originTime);
                Assert.Equal(scales, readScales);
                // The range is taken from the device's channel settings, not from anything stored
                // with the samples.
                Assert.Equal(-1.5, read[0].channelInfo.min, 9);
                Assert.Equal(1.5, read[0].channelInfo.max, 9);
                // With A = 2 and B = 1: -200 × 2 + 1 = -399.
                Assert.Equal(-399.0, read[1].channelInfo.min, 9);   // ±200 × A + B

                long from2 = 2, to = 4;
                byte[] data;
                // The range is inclusive, 3 points per channel. The 12 bytes hold channel 0's
                // points, then channel 1's, not interleaved.
                Assert.Equal(ErrorCode.Success, file.ReadWaveScanData(ref from2, ref to, out data));
                short[] samples = Enumerable.Range(0, data.Length / 2).Select(n => BitConverter.ToInt16(data, n * 2)).ToArray();
                // These are samples 2..4 of channel 0 (2, 3, 4), then of channel 1 (4, 6, 8).
                Assert.Equal(new short[] { 2, 3, 4, 4, 6, 8 }, samples);

                int num;
                DateTime begin, end;
                Assert.True(WaveDataFile.ReadWaveDataFileInfoDirectly(path, out num, out interval, out begin, out end));
                Assert.Equal(10, num);
                // Only the wave file path is accepted here; the same name with a .hdr extension
                // gives false.
                Assert.False(WaveDataFile.ReadWaveDataFileInfoDirectly(Path.ChangeExtension(path, ".hdr"), out num, out interval, out begin, out end));
                // A reader whose header was never read reports the file as not found, whatever
                // range it is asked for.
                Assert.Equal(ErrorCode.TestWaveFileNotFoundError, new WaveDataFile().ReadWaveScanData(ref from2, ref to, out data));
            }
            finally
            {
                // The writer creates the folder, so it may not exist if the test failed before
                // OpenWriter.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>A read asked past the last point ends at the last point, as the data read does.</summary>
        [Fact]
        public void ReadPastTheLastPointEndsAtTheLastPoint()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TestPanelWave_" + Guid.NewGuid().ToString("N"));
            try
            {
                var device = new OsciDevice() { SampleRate = 1000 };
                device.Channels.Add(new OsciChannel { ChNo = 1, ChLabel = "U", Range = RangeType.RT_1500V, Scale = 0.001 });
                List<TagInfo> tags = device.Channels.Select((c, i) => WaveDataFile.Convert(i, c)).ToList();
                var recorder = new WVFFileDataProvider(tags, 0, new DateTime(2024, 1, 1), 0.001, 100, new List<double> { 0.001 }, new List<double> { 0 });
                string path = Path.Combine(folder, "wave.wvf");
                recorder.OpenWriter(path, Path.Combine(folder, "work"));
                ((FastChannelData)recorder.GetChannel(0)).AppendData(0, Enumerable.Range(0, 10).Select(n => (short)n).ToList());
                recorder.CloseWriter();

                var file = new WaveDataFile();
                List<TagInfo> read;
                long originNo;
                DateTime originTime;
                double interval;
                int dataNum;
                List<double> readScales, readOffsets;
                Assert.Equal(ErrorCode.Success, file.ReadWaveDataFileInfo(path, device, out read, out originNo, out originTime, out interval, out dataNum, out readScales, out readOffsets));
                // Asking for points 8..20 of a 10-point file clamps to is read as points 8..9.
                long from = 8, to = 20;
                byte[] data;
                Assert.Equal(ErrorCode.Success, file.ReadWaveScanData(ref from, ref to, out data));
                // The clamped end is written back through the ref argument.
                Assert.Equal(9, to);
                // 2 points × 1 channel × 2 bytes = 4 bytes.
                Assert.Equal(4, data.Length);
            }
            finally
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
