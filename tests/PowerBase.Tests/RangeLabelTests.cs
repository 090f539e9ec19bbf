using MelviRix.Osci;
using MelviRix.Power.Base;
using Xunit;

namespace PowerBase.Tests
{
    public class RangeLabelTests
    {
        /// <summary>
        /// RT_500V shares its value with Range500mV, whose name Mono's ToString gives; the labels
        /// are still made from the RT_ name.
        /// </summary>
        [Fact]
        public void ARangeSharingItsValueWithARangeNameIsLabelledByItsRtName()
        {
            Assert.Equal("500V", CommonFunc.ExtractWTURangeTypeString(RangeType.RT_500V));
            Assert.Equal("300V(500V)", CommonFunc.ExtractDLURangeTypeString(RangeType.RT_500V));
        }
    }
}
