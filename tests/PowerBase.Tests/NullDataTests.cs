using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Osci;
using MelviRix.Power.Base;
using Xunit;

namespace PowerBase.Tests
{
    /// <summary>
    /// NULL averaging over the one million points it needs, for one element (voltage and current
    /// channel) of a WT5000 module, whose zero-point limit is 0.2 at the 1000 V range.
    /// </summary>
    public class NullDataTests
    {
        private static NULLDataManager RunNull(double voltage, double current, bool currentHasRanges)
        {
            var channels = new List<ChannelInfo>
            {
                new ChannelInfo { no = 1, tagNo = "U1", type = 0x408 },
                new ChannelInfo { no = 2, tagNo = "I1", type = 0x408 },
            };
            var provider = new MemDataProvider(DataProviderHelper.MakeTags(channels), 0, System.DateTime.Now, 0.00001, 1000000, true, false);
            byte[] scan = provider.GetChannel(0).ConvertToDataBuffer(voltage, DataStatus.DataValid, 0)
                .Concat(provider.GetChannel(1).ConvertToDataBuffer(current, DataStatus.DataValid, 0)).ToArray();
            var data = new byte[scan.Length * 1000000];
            for (int i = 0; i < 1000000; i++)
            {
                scan.CopyTo(data, i * scan.Length);
            }
            provider.AppendData(0, data);

            NULLDataManager.Instance.Reset();
            NULLDataManager manager = NULLDataManager.Instance;
            manager.Setup(provider, new List<ProjectElementSetting> { new ProjectElementSetting { Module = "x5A150V" } });
            manager.SetTagNum(2);
            var ranges = new List<StringValuePair> { new StringValuePair((int)RangeType.RT_1000V, "1000V") };
            manager.SetChannelRangeList(0, ranges);
            if (currentHasRanges)
            {
                manager.SetChannelRangeList(1, ranges);
            }
            manager.RangeCnt = 1;
            manager.SetNull(true);
            manager.Init();
            manager.PreparNULLData();
            return manager;
        }

        /// <summary>
        /// A channel whose range list was never set is left out, and the others get their offset.
        /// </summary>
        [Fact]
        public void NullSkipsAChannelWithoutRanges()
        {
            NULLDataManager manager = RunNull(0.125, 0, false);

            Assert.True(manager.IsReady);
            Assert.Equal(0.125, manager.ChRangeNULLList[0][0].NULLValue, 6);
            Assert.Null(manager.ChRangeNULLList[1]);
            Assert.Equal(NullStatus.OK, manager.NullState);
        }

        /// <summary>
        /// A zero point far below the limit is held at minus the limit and flagged, as one far
        /// above it is held at the limit.
        /// </summary>
        [Fact]
        public void NullCapsAnOffsetBeyondTheLimitInEitherDirection()
        {
            NULLDataManager manager = RunNull(-5, 5, true);

            Assert.Equal(-0.2, manager.ChRangeNULLList[0][0].NULLValue, 6);
            Assert.True(manager.ChRangeNULLList[0][0].IsExceeded);
            Assert.Equal(0.2, manager.ChRangeNULLList[1][0].NULLValue, 6);
            Assert.Equal(NullStatus.NG, manager.NullState);
        }
    }
}
