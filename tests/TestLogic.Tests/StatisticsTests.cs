using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using Xunit;

namespace TestLogic.Tests
{
    public class StatisticsTests
    {
        [Fact]
        public void StatisticsOfAMemoryProviderGiveEachChannelsExtremesAndTheAmbientChannels()
        {
            // One group: an ambient channel and a device channel, recorded every second.
            var setting = new TempUpTestSetting();
            setting.Setting.Groups[0].Name = "G1";
            setting.Setting.Groups[0].Channels.Add(new TestChannelSetting() { Name = "环境" });
            setting.Setting.Groups[0].Channels.Add(new TestChannelSetting() { Name = "线圈" });
            // Tag index 0 of the group is its ambient channel, "环境".
            setting.GroupAmbients[0].TagIndexList.Add(0);
            var channels = new List<ChannelInfo>
            {
                new ChannelInfo { no = 1, tagNo = "T1", unit = "℃", type = 0x404, decimalPoint = 1, min = -50, max = 200 },
                new ChannelInfo { no = 2, tagNo = "T2", unit = "℃", type = 0x404, decimalPoint = 1, min = -50, max = 200 },
            };
            var origin = new DateTime(2024, 1, 1, 8, 0, 0);
            var provider = new MemDataProvider(DataProviderHelper.MakeTags(channels), 0, origin, 1, 100, true, false);
            double[][] scans = { new[] { 20.0, 21.0 }, new[] { 21.0, 60.0 }, new[] { 22.0, 55.0 }, new[] { 23.0, 50.0 } };
            for (int i = 0; i < scans.Length; i++)
            {
                // One scan holds both channels' buffers concatenated in channel order.
                provider.AppendData(i, provider.GetChannel(0).ConvertToDataBuffer(scans[i][0], DataStatus.DataValid, 0)
                    .Concat(provider.GetChannel(1).ConvertToDataBuffer(scans[i][1], DataStatus.DataValid, 0)).ToArray());
            }

            StatisticGroup group = new TempUpDataStatistics(setting, provider).GenerateStatisticResult().statisticGroups[0];

            Assert.Equal("G1", group.groupName);
            StatisticChannel ambient = group.statisticChannels[0];
            StatisticChannel coil = group.statisticChannels[1];
            Assert.True(ambient.isAmbientCh);
            Assert.False(coil.isAmbientCh);
            Assert.Equal(ChannelKind.Device, coil.kind);
            Assert.Equal(60.0, coil.maxTemper, 6);
            // Scan index 1 is one second after the origin. The coil's peak of 60 falls there, and
            // the ambient then reads 21.
            Assert.Equal(origin.AddSeconds(1), coil.maxTemperTime);
            Assert.Equal(21.0, coil.minTemper, 6);
            Assert.Equal(50.0, coil.endTemper, 6);
            Assert.Equal(new[] { 21.0 }, coil.AmbientTempersOnMaxTemper);
            // Rise at the peak is 60 − 21 = 39. End rise is the last scan: 50 − 23 = 27.
            Assert.Equal(39.0, coil.MaxTemperRise, 6);
            Assert.Equal(27.0, coil.endTemperRise, 6);

            // A cursor range takes only the scans between the cursors.
            StatisticChannel ranged = new TempUpDataStatistics(setting, provider, 3, 2).GenerateStatisticResult().statisticGroups[0].statisticChannels[1];
            Assert.Equal(55.0, ranged.maxTemper, 6);
            Assert.Equal(new[] { 22.0 }, ranged.startAmbientTempers);
        }
    }
}
