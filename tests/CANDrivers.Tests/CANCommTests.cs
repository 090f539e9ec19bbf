using System.Collections.Generic;
using System.Linq;
using MelviRix.CAN;
using Xunit;

namespace CANDrivers.Tests
{
    /// <summary>026: CAN frames through the ICP DAS gateway (TCP port 10003) and Kvaser CANlib.</summary>
    [Collection("Kvaser virtual bus")]
    public class CANCommTests
    {
        [Fact]
        public void ICPDASCommReadsAndWritesFramesAsGatewayTextLines()
        {
            using (var gateway = new ScriptedDevice(10003))
            {
                var comm = new ICPDASCANComm();
                Assert.True(comm.Open(gateway.Host));

                // 't' is a standard frame with three hex id digits and 'e' an extended one with
                // eight. Then come the length digit and the data in hex, and each line ends in
                // '\r'. For example, "t1002DC05" is id 0x100, two bytes DC 05.
                gateway.Send("t1002DC05\re18FF00013AABBCC\r");
                List<CANFrame> frames;
                Assert.True(comm.Read(out frames));
                Assert.Equal(2, frames.Count);
                Assert.Equal(new object[] { 0x100u, 2, true }, new object[] { frames[0].id, frames[0].length, frames[0].IsStdFrame });
                Assert.Equal(new byte[] { 0xDC, 0x05 }, frames[0].data);
                Assert.Equal(new object[] { 0x18FF0001u, 3, true }, new object[] { frames[1].id, frames[1].length, frames[1].IsExtFrame });
                Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, frames[1].data);

                Assert.True(comm.Write(new CANFrame(0x123, new byte[] { 0x01, 0xA2 }, 2, 0, false)));
                Assert.True(comm.Write(new CANFrame(0x18FF0002, new byte[] { 0x0F }, 1, 0, true)));
                // Written frames go out in the same text form. For example, "t123201A2" is id
                // 0x123, length 2, data 01 A2.
                Assert.Equal(new[] { "t123201A2", "e18FF000210F" }, gateway.ReadLinesUntil(l => l.StartsWith("e")));
                comm.Close();
            }
        }

        [Fact]
        public void ICPDASCommHoldsAPartialLineAndDropsLinesItCannotParse()
        {
            using (var gateway = new ScriptedDevice(10003))
            {
                var comm = new ICPDASCANComm();
                Assert.True(comm.Open(gateway.Host));
                List<CANFrame> frames;

                gateway.Send("t2001\rt20");
                Assert.True(comm.Read(out frames));
                Assert.Empty(frames);    // "t2001" has no data bytes; "t20" waits for its end

                // The rest of "t201..."; then an error report, an unknown line, a zero-length
                // frame and a frame with a bad hex digit.
                gateway.Send("1107\r?5\rx1237\rt3000\rt3001G0\r");
                Assert.True(comm.Read(out frames));
                // Only the joined "t201107" survives. The error report, the unknown line, the
                // zero-length frame and the bad hex digit are all dropped rather than returned.
                CANFrame frame = Assert.Single(frames);
                Assert.Equal(0x201u, frame.id);
                Assert.Equal(new byte[] { 0x07 }, frame.data);
                comm.Close();
            }
        }

        [Fact]
        public void ICPDASCommReadFailsOnceTheGatewayHasHungUp()
        {
            var comm = new ICPDASCANComm();
            using (var gateway = new ScriptedDevice(10003))
            {
                Assert.True(comm.Open(gateway.Host));
                gateway.Send("t1001DC\r");
            }
            List<CANFrame> frames;
            // Data that arrived before the hang-up is still read once; every later Read fails.
            Assert.True(comm.Read(out frames));
            Assert.False(comm.Read(out frames));
            Assert.False(comm.Read(out frames));
            comm.Close();
        }

        [Fact]
        public void KvaserCommFrameWrittenOnOneVirtualChannelIsReadOnTheOther()
        {
            var sender = new KvaserCANComm();
            var receiver = new KvaserCANComm();
            // The parameter is the virtual channel, optionally followed by '-' and a bitrate,
            // written with K or in bit/s. A bare "0" also opens.
            Assert.True(sender.Open("0-500K"));
            Assert.True(receiver.Open("1-250000"));
            try
            {
                List<CANFrame> frames;
                // A Read with nothing waiting succeeds with an empty list; an empty list is not a
                // failure.
                Assert.True(receiver.Read(out frames));
                Assert.Empty(frames);

                Assert.True(sender.Write(new CANFrame(0x18FF0001, new byte[] { 1, 2, 3 }, 3, 0, true)));
                Assert.True(sender.Write(new CANFrame(0x123, new byte[] { 9 }, 1, 0, false)));

                // One frame a call, in the order sent; the buffer is always 8 bytes.
                Assert.True(receiver.Read(out frames));
                CANFrame ext = Assert.Single(frames);
                Assert.Equal(new object[] { 0x18FF0001u, 3, true }, new object[] { ext.id, ext.length, ext.IsExtFrame });
                Assert.Equal(new byte[] { 1, 2, 3 }, ext.data.Take(3));
                Assert.True(receiver.Read(out frames));
                Assert.Equal(new object[] { 0x123u, 1, true }, new object[] { frames[0].id, frames[0].length, frames[0].IsStdFrame });
            }
            finally
            {
                sender.Close();
                receiver.Close();
            }
        }

        [Fact]
        public void OpenFailsForABadParameterOrAMissingDeviceAndReadFailsAfterClose()
        {
            Assert.False(new KvaserCANComm().Open("a-500K"));
            Assert.False(new KvaserCANComm().Open("7"));            // only virtual channels 0 and 1

            string freeHost;
            // The port is free again after Dispose, so nothing listens at this host.
            using (var gateway = new ScriptedDevice(10003))
            {
                freeHost = gateway.Host;
            }
            Assert.False(new ICPDASCANComm().Open(freeHost));

            var comm = new KvaserCANComm();
            Assert.True(comm.Open("0"));
            comm.Close();
            List<CANFrame> frames;
            Assert.False(comm.Read(out frames));
        }
    }
}
