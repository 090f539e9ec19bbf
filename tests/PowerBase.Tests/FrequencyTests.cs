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
    }
}
