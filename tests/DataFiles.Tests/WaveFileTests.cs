using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using Xunit;

namespace DataFiles.Tests
{
    public class WaveFileTests : IDisposable
    {
        /// <summary>
        /// 1234567 ticks is 0.1234567 s, so the trigger time must keep sub-second ticks through the
        /// header.
        /// </summary>
        private static readonly DateTime Origin = new DateTime(2024, 5, 1, 12, 0, 0).AddTicks(1234567);
        /// <summary>
        /// 0.00001 s is 10 µs between samples.
        /// </summary>
        private const double Interval = 0.00001;
        private static readonly List<double> Scales = new List<double> { 0.001, 0.01 };
        private static readonly List<double> Offsets = new List<double> { 0.0, 1.0 };
        /// <summary>
        /// 32767 and -32768 check both ends of the short range.
        /// </summary>
        private static readonly short[] Ch0 = { 100, -200, 300, -400, 500, 32767 };
        private static readonly short[] Ch1 = { -1, 2, -3, 4, -5, -32768 };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DataFiles.Tests." + Guid.NewGuid().ToString("N"));

        public WaveFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static byte[] Raw(IEnumerable<short> samples)
        {
            // Two bytes per sample in the machine's byte order, as BitConverter writes them.
            return samples.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>Oscilloscope channels as 036's FastMonitorDataModel makes them.</summary>
        private static List<TagInfo> OsciTags()
        {
            return new[] { "CH1", "CH2" }.Select((name, i) => new TagInfo
            {
                index = (short)i,
                devChNo = i,
                dataType = 1028,
                decimalPoint = 6,
                tagNo = name,
                tagComment = name,
                channelInfo = new ChannelInfo { no = i, type = 260, decimalPoint = 6, tagNo = name, tagComment = name, unit = "V" },
            }).ToList();
        }

        /// <summary>Records Ch0/Ch1 as FastMonitorDataModel does: each channel's samples in two appends.</summary>
        private string Record()
        {
            string path = Path.Combine(folder, "WaveDataFile_7_1.wvf");
            var provider = new WVFFileDataProvider(OsciTags(), 0, Origin, Interval, 2000000, Scales, Offsets);
            provider.OpenWriter(path, Path.Combine(folder, "WaveDataFile_7_1"));
            // Channels arrive out of order and in two pieces at start index 0 and 4, so the writer
            // must place each piece by channel and index.
            provider.AppendData(0, 0, Raw(Ch0.Take(4)));
            provider.AppendData(1, 0, Raw(Ch1.Take(4)));
            provider.AppendData(1, 4, Raw(Ch1.Skip(4)));
            provider.AppendData(0, 4, Raw(Ch0.Skip(4)));
            // FileDataNum counts samples per channel: 4 + 2 = 6.
            Assert.Equal(6, provider.FileDataNum);
            provider.CloseWriter();
            return path;
        }

        [Fact]
        public void RecordedWaveFileIsReadBackWithItsSamplesAndTagsAndServedAsProvider()
        {
            string path = Record();

            // The .wvf holds the channels one after the other; the work files are gone.
            Assert.Equal(Raw(Ch0).Concat(Raw(Ch1)).ToArray(), File.ReadAllBytes(path));
            // The work folder stays, but empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "WaveDataFile_7_1")));

            // As 036's WaveDataFile reads it.
            var reader = new WVFDataFileReader((string)null);
            reader.SetPath(path);
            Assert.True(reader.ReadHeader());
            WVFDeviceInfo devInfo;
            Assert.True(reader.GetDeviceInfo(out devInfo));
            Assert.Equal(Interval, devInfo.hResolution);
            Assert.Equal(Origin, devInfo.triggerTime);
            Assert.Equal(new[] { "CH1", "CH2" }, devInfo.tagInfos.Select(t => t.name));
            Assert.All(devInfo.tagInfos, t => Assert.Equal(6, t.blockSize));
            Assert.Equal(Scales, devInfo.tagInfos.Select(t => t.vResolution));
            Assert.Equal(Offsets, devInfo.tagInfos.Select(t => t.vOffset));
            Assert.Equal("V", devInfo.tagInfos[1].vUnit);
            int readNum;
            byte[] data;
            // Asking for 10 samples from index 2 of a 6-sample channel returns the 4 that exist
            // rather than failing.
            Assert.True(reader.ReadData(1, 2, 10, out readNum, out data));
            Assert.Equal(4, readNum);
            Assert.Equal(Raw(Ch1.Skip(2)), data);

            // As the demo and offline loaders of 011/036 read it.
            var wvf = new WVFFileDataProvider();
            Assert.True(wvf.ReadInfo(path));
            Assert.True(wvf.ReadData(0, -1));
            IDataProvider p = wvf;
            Assert.Equal(new[] { "CH1", "CH2" }, p.Tags.Select(t => t.tagNo));
            Assert.Equal(Origin, p.OriginTime);
            Assert.Equal(Interval, p.Interval);
            Assert.Equal(6, p.DataNum);
            for (int no = 0; no < 6; no++)
            {
                double value;
                DataStatus status;
                byte alarm;
                Assert.True(p.GetData(0, no, out value, out status, out alarm));
                // Value is raw × scale + offset: 32767 × 0.001 = 32.767 for CH1, and -32768 × 0.01
                // + 1.0 = -326.68 for CH2.
                Assert.Equal(Ch0[no] * 0.001, value, 9);
                Assert.True(p.GetData(1, no, out value, out status, out alarm));
                Assert.Equal(Ch1[no] * 0.01 + 1.0, value, 9);
            }
        }

        [Fact]
        public void ConverterHeaderOfGroupsIsReadTraceByTraceAcrossGroups()
        {
            // A header as 036's WDF2WVF builds one: four traces to a group, here five traces, the
            // last holding 4-byte samples.
            string path = Path.Combine(folder, "converted.wvf");
            var header = new WVFHeaderInfo();
            header.publicInfo.traceTotalNum = 5;
            header.publicInfo.groupNum = 2;
            header.privateInfo.stdBlockSize = 3;
            header.privateInfo.stdHResolution = 0.5;
            byte[] file = new byte[0];
            for (int i = 0; i < 5; i++)
            {
                // Traces 0 to 3 fill the first group and trace 4 starts a second one.
                if (i % 4 == 0)
                {
                    header.groups.Add(new WVFGroupInfo { blockNum = 1 });
                }
                string type = i == 4 ? "IS4" : "IS2";
                var group = header.groups.Last();
                group.traces.Add(new WVFTraceInfo
                {
                    traceName = "Trace " + (i + 1),
                    blockSize = 3,
                    vResolution = i + 1,
                    vDataType = type,
                    triggerTime = Origin,
                });
                group.traceNum++;
                // Traces lie back to back: four traces of three shorts take 24 bytes, and the IS4
                // trace follows with three 4-byte ints.
                file = file.Concat(i == 4
                    ? new[] { 70000, -70000, 5 }.SelectMany(BitConverter.GetBytes)
                    : Raw(new short[] { (short)i, (short)(10 * i), (short)(100 * i) })).ToArray();
            }
            // The header is saved as a .hdr beside the .wvf; the reader, given the .wvf path,
            // finds it there.
            Assert.True(header.Save(Path.ChangeExtension(path, ".hdr")));
            File.WriteAllBytes(path, file);

            var reader = new WVFDataFileReader(path);
            Assert.True(reader.ReadHeader());
            WVFDeviceInfo devInfo;
            Assert.True(reader.GetDeviceInfo(out devInfo));
            Assert.Equal(0.5, devInfo.hResolution);
            Assert.Equal(Enumerable.Range(1, 5).Select(i => "Trace " + i), devInfo.tagInfos.Select(t => t.name));
            WVFTagInfo tag = null;
            // Trace index 3 counts across groups and is the fourth trace, whose vResolution is 4.
            Assert.True(reader.GetTagInfo(3, ref tag));
            Assert.Equal(4, tag.vResolution);
            int readNum;
            byte[] data;
            // Trace 3 holds 3, 30, 300; two samples from index 1 are 30 and 300.
            Assert.True(reader.ReadData(3, 1, 2, out readNum, out data));
            Assert.Equal(Raw(new short[] { 30, 300 }), data);
            // The last trace is read with 4-byte samples and starts 24 bytes in, past the four
            // short traces.
            Assert.True(reader.ReadData(4, 0, 3, out readNum, out data));
            Assert.Equal(new[] { 70000, -70000, 5 }.SelectMany(BitConverter.GetBytes), data);
        }

        [Fact]
        public void OfflineWaveFileIsLoadedBlockByBlockIntoVirtualProvider()
        {
            // As 036's multi-interval runner opens a finished test's wave file: a virtual provider
            // of scaled wave data, fed with the blocks WaveDataFile.ReadWaveScanData makes (each
            // channel's samples of the block one after the other).
            string path = Record();
            var reader = new WVFDataFileReader(path);
            Assert.True(reader.ReadHeader());
            var provider = new VirtualDataProvider(OsciTags(), 0, Origin, Interval, 6, 4, false, true, Scales, Offsets);
            provider.ReqDataEvent += (object sender, ref long start, ref long end, out byte[] data) =>
            {
                // start and end are inclusive, e.g. 4 to 5 gives 2 samples per channel.
                int num = (int)(end - start + 1);
                byte[][] channels = new byte[2][];
                for (int i = 0; i < 2; i++)
                {
                    int readNum;
                    Assert.True(reader.ReadData(i, start, num, out readNum, out channels[i]));
                }
                // One block holds all of channel 0's samples, then all of channel 1's.
                data = channels[0].Concat(channels[1]).ToArray();
                return true;
            };
            Assert.True(provider.LoadAllData(null));
            for (int no = 0; no < 6; no++)
            {
                double value = 0;
                ushort status = 0;
                Assert.True(provider.GetData(0, no, ref value, ref status));
                Assert.Equal(Ch0[no] * 0.001, value, 9);
                Assert.True(provider.GetData(1, no, ref value, ref status));
                Assert.Equal(Ch1[no] * 0.01 + 1.0, value, 9);
            }
        }

        [Fact]
        public void MissingHeaderMissingDataAndTruncatedDataFailToRead()
        {
            string missing = Path.Combine(folder, "none.wvf");
            WVFDeviceInfo devInfo;
            Assert.False(new WVFDataFileReader(missing).ReadHeader());
            Assert.False(new WVFDataFileReader(missing).GetDeviceInfo(out devInfo));
            Assert.False(new WVFFileDataProvider().ReadInfo(missing));

            string path = Record();
            byte[] whole = File.ReadAllBytes(path);
            int readNum;
            byte[] data;

            // A header without its data file: the header reads, the samples do not.
            File.Delete(path);
            var reader = new WVFDataFileReader(path);
            Assert.True(reader.ReadHeader());
            // Header and data are separate files, so the header reads even without the data.
            Assert.False(reader.ReadData(0, 0, 6, out readNum, out data));
            var wvf = new WVFFileDataProvider();
            Assert.True(wvf.ReadInfo(path));
            Assert.False(wvf.ReadData(0, -1));

            // A data file cut short: the first channel is whole, the second is not.
            File.WriteAllBytes(path, whole.Take(whole.Length - 2).ToArray());
            Assert.True(reader.ReadData(0, 0, 6, out readNum, out data));
            // A file shorter than the header promises fails the read instead of returning fewer
            // samples.
            Assert.False(reader.ReadData(1, 0, 6, out readNum, out data));
            Assert.True(reader.ReadData(1, 0, 5, out readNum, out data));
            wvf = new WVFFileDataProvider();
            Assert.True(wvf.ReadInfo(path));
            Assert.False(wvf.ReadData(0, -1));
        }
    }
}
