using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Power.Base;
using Xunit;

namespace PowerBase.Tests
{
    /// <summary>
    /// Both cases use the one FilterDataModel instance, so they stay in one class and never run
    /// at the same time.
    /// </summary>
    public class FilterDataTests
    {
        /// <summary>
        /// A range that starts inside the ten stored samples and runs past their end gives the
        /// samples left from its start.
        /// </summary>
        [Fact]
        public void ARangeRunningPastTheStoredDataGivesTheSamplesLeft()
        {
            FilterDataModel filter = FilterDataModel.Instance;
            filter.InitTest(new List<int>(), new List<int>(), new List<int>());
            filter.AppendDataTest(10);

            Assert.Equal(new List<double> { 5, 6, 7, 8, 9 }, filter.GetCalcDataList(FilterType.Line, 0, 5, 100));
        }

        /// <summary>
        /// A test source of element 2 alone takes the zero points of channels 2 and 3, the ones
        /// its samples come from.
        /// </summary>
        [Fact]
        public void ATestSourceTakesTheZeroPointsOfItsElementsChannels()
        {
            var channels = new List<ChannelInfo>();
            for (int i = 0; i < 4; i++)
            {
                channels.Add(new ChannelInfo { no = i + 1, tagNo = "T" + (i + 1), type = 0x408 });
            }
            var provider = new MemDataProvider(DataProviderHelper.MakeTags(channels), 0, System.DateTime.Now, 0.00001, 100, true, false);
            FilterDataModel filter = FilterDataModel.Instance;
            filter.Init(provider, new List<int>(), new List<int>(), new List<int>());
            var zeros = new List<List<long>> { new List<long> { 10, 11 }, new List<long> { 20, 21 }, new List<long> { 30, 31 }, new List<long> { 40, 41 } };
            var realZeros = new List<List<double>> { new List<double> { 10.5, 11.5 }, new List<double> { 20.5, 21.5 }, new List<double> { 30.5, 31.5 }, new List<double> { 40.5, 41.5 } };
            filter.AddZeroPoints(0, zeros, realZeros, new List<int> { 2, 2, 2, 2 }, new List<long> { 1000, 1000, 1000, 1000 });

            var source = new TestSourseDataModel();
            source.Init(2, 100000);
            source.UpdateData(filter, new List<int> { 2 }, 0, 99, false);

            Assert.Equal(new long[] { 30, 31 }, source.ZeroPoints[0].ConvertAll(z => z.DataNo));
            Assert.Equal(new long[] { 40, 41 }, source.ZeroPoints[1].ConvertAll(z => z.DataNo));
            Assert.Equal(new double[] { 40.5, 41.5 }, source.RealZeroPoints[1].ConvertAll(z => z.DataNo));
        }
    }
}
