using System.IO.Ports;
using LibMeasureDevice;
using Xunit;

namespace Osci.Tests
{
    public class TesterTests
    {
        /// <summary>
        /// A tester whose port cannot be opened is not valid. (The validity query itself needs a
        /// serial port, which Mono cannot open on a pseudo terminal.)
        /// </summary>
        [Fact]
        public void ATesterOnAPortThatCannotOpenIsNotValid()
        {
            var tester = new InsulationTester();
            Assert.False(tester.Open("/dev/ttyNOSUCHPORT", 9600, Parity.None, 8, StopBits.One));
            Assert.False(tester.TestCommValidity());
            tester.Close();
        }
    }
}
