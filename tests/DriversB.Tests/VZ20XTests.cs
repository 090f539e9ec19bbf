using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversB.Tests
{
    /// <summary>
    /// 045: the VZ20X recorder over Modbus/TCP. Not compiled while 045 is out of the build (it
    /// needs StructBytesConvertor, see DriversB.Tests.csproj).
    /// </summary>
    public class VZ20XTests
    {
        /// <summary>
        /// Big-endian 16 bits: 0x12, 0x34 gives 0x1234.
        /// </summary>
        static ushort U16(byte[] b, int i)
        {
            return (ushort)(b[i] << 8 | b[i + 1]);
        }

        /// <summary>
        /// Big-endian, low byte last; a negative value keeps its sign bits, so BE(-20000, 4) is its
        /// two's complement.
        /// </summary>
        static byte[] BE(long value, int size)
        {
            var bytes = new byte[size];
            for (int i = 0; i < size; i++)
            {
                bytes[size - 1 - i] = (byte)(value >> (8 * i));
            }
            return bytes;
        }

        /// <summary>
        /// A VZ20X: its clock (set at register 0, read at 4), serial no, interval code 2 (50 ms),
        /// eight 0..10 V channels with 3 decimals, start/stop actions, and one batch of two
        /// samples a second ahead of the clock, then no data.
        /// </summary>
        static byte[] Answer(byte[] request, ref long clockMs, ref bool dataSent)
        {
            // Modbus/TCP: a 7-byte header with the unit at 6, then the function code at 7, the
            // start register at 8-9 and the count at 10-11.
            byte fc = request[7];
            ushort start = U16(request, 8);
            var pdu = new List<byte> { fc };
            if (fc == 16)
            {
                if (start == 0)
                {
                    // A write to register 0 carries the clock as 8 big-endian bytes of
                    // milliseconds since 1970, from byte 13 after the byte count.
                    clockMs = BitConverter.ToInt64(request.Skip(13).Take(8).Reverse().ToArray(), 0);
                }
                pdu.AddRange(request.Skip(8).Take(4));
            }
            else if (fc == 3)
            {
                // The clock reads back 200 ms ahead of the value set.
                byte[] data = start == 4 ? BE(clockMs + 200, 8)
                    : start == 5520 ? Encoding.ASCII.GetBytes("VZ2000000123")
                    : start == 6800 ? BE(2, 2)
                    // IN 5 (V), RH/RL, SH 10000 / SL 0, SDP 3, BSL, RJC, UNIT.
                    : new[] { BE(5, 2), BE(20000, 4), BE(-20000, 4), BE(10000, 4), BE(0, 4), BE(3, 2), BE(0, 2), BE(0, 2), BE(0, 2) }.SelectMany(x => x).ToArray();
                // The driver must ask for exactly as many registers as the reply holds, two bytes
                // each.
                Assert.Equal(U16(request, 10) * 2, data.Length);
                pdu.Add((byte)data.Length);
                pdu.AddRange(data);
            }
            else if (fc == 70)
            {
                pdu.AddRange(request.Skip(8).Take(2));
            }
            else if (fc == 71 && !dataSent)
            {
                dataSent = true;
                // The batch starts one second after the set clock, with samples 50 ms apart.
                DateTime t = new DateTime(1970, 1, 1).AddMilliseconds(clockMs + 1000);
                pdu.Add(0);
                for (int s = 0; s < 2; s++, t = t.AddMilliseconds(50))
                {
                    pdu.AddRange(Encoding.ASCII.GetBytes(t.ToString("yyyy/MM/ddHH:mm:ss.fff", CultureInfo.InvariantCulture)));
                    for (int ch = 1; ch <= 8; ch++)
                    {
                        // With 3 decimals the raw 1001 of channel 1, sample 1, reads as 1.001.
                        pdu.AddRange(BE(ch * 1000 + s, 4));
                    }
                    // Channel 7 over range, channel 8 off.
                    pdu.AddRange(new byte[] { 0, 0, 0, 0, 0, 0, 1, 3 });
                }
                pdu.AddRange(BE(0, 2));
            }
            else
            {
                // Any other request, and a 71 after the batch, gets the single byte 1.
                pdu.Add(1);
            }
            // The length field counts the unit byte plus the PDU; transaction and protocol ids are
            // echoed.
            return request.Take(4).Concat(BE(pdu.Count + 1, 2)).Concat(new[] { request[6] }).Concat(pdu).ToArray();
        }

        [Fact]
        public void VZ20XLogsInSetsItsClockAndReadsTheNewSamplesOfItsEightChannels()
        {
            long clockMs = 0;
            bool dataSent = false;
            // A request is complete once the 6 header bytes and the length in bytes 4-5 have
            // arrived; 0 means wait for more.
            using (var dev = new ScriptedDevice(
                received => received.Count >= 6 && received.Count >= 6 + (received[4] << 8 | received[5]) ? 6 + (received[4] << 8 | received[5]) : 0,
                request => Answer(request, ref clockMs, ref dataSent)))
            {
                var job = DeviceJob.Connect(new VZ20X(), dev.Param(extData: "0,admin,0,secret"));
                Assert.Equal("VZ2000000123", job.SerialNo);
                Assert.Equal(TimeSpan.FromMilliseconds(50), job.Interval);
                Assert.Equal(8, job.Channels.Count);
                // SH 10000 and SL 0 with 3 decimals give the range 0 to 10.
                Assert.Equal(new[] { "CH01", "V", "0", "10" }, new[] { job.Channels[0].tagNo, job.Channels[0].unit, job.Channels[0].min.ToString(), job.Channels[0].max.ToString() });
                Assert.Equal(new[] { 1.0, 1.001 }, job.Data[1]);
                Assert.Equal(new[] { 6.0, 6.001 }, job.Data[6]);
                Assert.Equal(new[] { double.MaxValue, double.MaxValue }, job.Data[7]);
                Assert.True(job.Data[8].All(double.IsNaN));
                // DataTime is the time of the first sample in the batch.
                Assert.Equal(new DateTime(1970, 1, 1).AddMilliseconds(clockMs + 1000), job.DataTime);
                Assert.True(job.Device.Disconnect());
            }
        }
    }
}
