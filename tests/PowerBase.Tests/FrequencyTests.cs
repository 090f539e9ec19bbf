using System;
using System.Collections.Generic;
using MelviRix.Power.Base;
using Xunit;

namespace PowerBase.Tests
{
    public class FrequencyTests
    {
        /// <summary>
        /// 032's instantaneous frequency of a generated sine (37.5 Hz at 20000 samples per second)
        /// is its frequency, and of the zero crossings it keeps, two apart are one period apart.
        /// </summary>
        [Fact]
        public void TheFrequencyOfAGeneratedSineIsItsFrequency()
        {
            const int sampleRate = 20000;
            const double freq = 37.5;
            var data = new List<double>();
            for (int n = 0; n < sampleRate; n++)
            {
                data.Add(100 * Math.Sin(2 * Math.PI * freq * n / sampleRate + 0.3));
            }

            var source = new ChannelDataSourse();
            source.CalcFreqIns(false, 200, 0, sampleRate, data, 0);

            Assert.Equal(freq, source.FreqIns, 3);
            Assert.True(source.ZeroPointsCnt >= 70);
            Assert.Equal(1, source.FirstZeroPointStatus);
            Assert.Equal(sampleRate / freq, source.RealZeroPoints[2] - source.RealZeroPoints[0], 1);
        }

        /// <summary>
        /// A block without zero crossings (a flat line) after a block of a sine has no cycle
        /// starts: its analysis range is the block's own samples, not the sine block's cycles.
        /// </summary>
        [Fact]
        public void ABlockWithoutCrossingsAfterASineHasNoCycleStarts()
        {
            const int sampleRate = 20000;
            var sine = new List<double>();
            var flat = new List<double>();
            for (int n = 0; n < sampleRate; n++)
            {
                sine.Add(100 * Math.Sin(2 * Math.PI * 50 * n / sampleRate));
                flat.Add(0);
            }

            var source = new ChannelDataSourse();
            source.CalcFreqIns(false, 200, 0, sampleRate, sine, 0);
            source.CalcCycleInfo(IECFreqModes.Freq50Hz, 0, false, 1000, sampleRate);
            Assert.True(source.StartPointsCnt > 40);

            source.CalcFreqIns(false, 200, 0, sampleRate, flat, 0);
            source.CalcCycleInfo(IECFreqModes.Freq50Hz, sampleRate, false, 1000, sampleRate);

            Assert.Equal(0, source.ZeroPointsCnt);
            Assert.Equal(0, source.StartPointsCnt);
            Assert.Equal(sampleRate, source.StartDataNo);
            Assert.Equal(2 * sampleRate - 1, source.EndDataNo);
        }
    }
}
