using MelviRix.Power.Base;
using Xunit;

namespace PowerBase.Tests
{
    public class FlickSettingTests
    {
        /// <summary>
        /// A clone of the flicker settings has the same virtual tests, not the constructor's
        /// defaults followed by the copied ones.
        /// </summary>
        [Fact]
        public void ACloneHasTheSameVirtualTests()
        {
            var settings = new FlickSetDataModel();
            settings.VirtualFlickTestList.RemoveAt(0);

            FlickSetDataModel clone = settings.Clone();

            Assert.Equal(settings.VirtualFlickTestList.Count, clone.VirtualFlickTestList.Count);
            for (int i = 0; i < settings.VirtualFlickTestList.Count; i++)
            {
                Assert.Equal(settings.VirtualFlickTestList[i].Psi, clone.VirtualFlickTestList[i].Psi);
            }
        }
    }
}
