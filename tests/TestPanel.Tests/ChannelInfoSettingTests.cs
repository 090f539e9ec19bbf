using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using Xunit;

namespace TestPanel.Tests
{
    public class ChannelInfoSettingTests
    {
        /// <summary>
        /// A Min entered at a Max so large that one display step no longer changes it ends at
        /// Max, and setting it returns (the Min and Max setters called each other until the
        /// stack overflowed).
        /// </summary>
        [Fact]
        public void AMinAtAVeryLargeMaxEndsAtMax()
        {
            var channel = new ChannelInfo { min = 0, max = 1e20, decimalPoint = 2 };
            var item = new ChannelInfoSettingViewItem(new BenchTerminalSetting { Channel = new DeviceChannelSetting { Channel = channel } }, "dev");

            item.Min = 1e20;

            Assert.Equal(1e20, item.Min);
            Assert.Equal(1e20, item.Max);
        }
    }
}
