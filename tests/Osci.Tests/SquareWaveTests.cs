using System.Collections.Generic;
using System.Text;
using TestDataBuilder;
using Xunit;

namespace Osci.Tests
{
    /// <summary>
    /// 044's square wave at 50 Hz and 100000 samples/s (2000 samples a period): PWM percent of each
    /// period high, the rest low, starting OffSet percent into the period (a negative OffSet counts
    /// back from the period's end).
    /// </summary>
    public class SquareWaveTests
    {
        private static string Runs(double pwm, double offSet, int dataNum)
        {
            var tag = new TagDataModel(100000) { PhaseType = EnumPhaseType.方波, Freq = 50, PWM = pwm, OffSet = offSet };
            tag.SetInfo(false, 0);
            List<double> samples = tag.CreateSqareList(dataNum);
            var runs = new StringBuilder();
            for (int i = 0; i < samples.Count; )
            {
                int start = i;
                while (i < samples.Count && samples[i] == samples[start])
                {
                    i++;
                }
                runs.Append(samples[start] > 0 ? " H" : " L").Append(i - start);
            }
            return runs.ToString().Trim();
        }

        [Fact]
        public void ASquareWaveHasItsDutyCycleAndStartsAtItsOffset()
        {
            Assert.Equal("H500 L1500 H500 L1500", Runs(25, 0, 4000));
            Assert.Equal("L500 H1000 L1000 H500", Runs(50, -25, 3000));
        }
    }
}
