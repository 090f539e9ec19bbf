using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversB.Tests
{
    /// <summary>
    /// 048: the WT power analysers, set up by a definition file and reached over TMCTL's raw TCP
    /// link (VXI11Auto with a port), which the tmctl stand-in speaks.
    /// </summary>
    public class WTTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "DriversB.Tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Writes a definition file with the measured items URMS and IRMS of element 1 and the
        /// SIGMA power, and returns its path without ".ini": WT takes that name from ExtData and
        /// combines it under Drivers\WT, which a rooted path replaces.
        /// </summary>
        string DefineFile(string defineType)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, defineType);
            File.WriteAllLines(path + ".ini", new[]
            {
                "WT-CAN Setting File", "1", defineType + " analyser", "LAN,10001", defineType, "200", "", "", "",
                "1,V,0,600,,,,,URMS,1",
                "2,A,0,50,,,,,IRMS,1",
                "3,W,0,30000,,,,,P,SIGMA",
            });
            return path;
        }

        static byte[] Floats(bool msbFirst, params float[] values)
        {
            return values.SelectMany(v =>
            {
                byte[] b = BitConverter.GetBytes(v);
                return msbFirst ? b.Reverse() : b;
            }).ToArray();
        }

        [Fact]
        public void WTSetsUpTheDefinedItemsAndReadsTheirValuesMsbFirst()
        {
            using (var dev = new ScriptedDevice(command =>
                command == "*IDN?" ? "YOKOGAWA,WT1806,91K000001,F1.01\n"
                : command == ":NUMeric:VALue?" ? ScriptedDevice.Block(Floats(true, 230.1f, 4.5f, 1035.4f)) + "\n"
                : null))
            {
                var job = DeviceJob.Connect(new WT(), dev.Param(DefineFile("WT1800"), CommType.VXI11Auto));
                Assert.Equal("91K000001", job.SerialNo);
                Assert.Equal(TimeSpan.FromMilliseconds(200), job.Interval);
                Assert.Equal(new[] { "E1:URMS", "E1:IRMS", "SIGMA:P", "Send_Command", "ReadBack_Result" }, job.Channels.ConvertAll(c => c.tagNo));
                Assert.Equal(new double[] { 230.1f, 4.5f, 1035.4f, 0, 0 }, job.Values());
                Assert.Equal(new[] { ":NUMeric:NUMber 3", ":NUMeric:ITEM1 URMS,1", ":NUMeric:ITEM2 IRMS,1", ":NUMeric:ITEM3 P,SIGMA" },
                    dev.Commands.FindAll(c => c.StartsWith(":NUMeric:N") || c.StartsWith(":NUMeric:I")));
                Assert.True(job.Device.Disconnect());
            }
        }

        [Fact]
        public void WT5000ReadsLsbFirstValuesWithItsMarksAndReportsWhichUpdateRateTheAnalyserTook()
        {
            string rate = "1";
            using (var dev = new ScriptedDevice(command =>
            {
                switch (command)
                {
                    case "*IDN?": return "YOKOGAWA,WT5000,C2QA00001,F1.01\n";
                    case ":NUMERIC:BYTEORDER?": return "LSBF\n";
                    // 230.1, then the bit patterns the analyser sends for no data and for overflow.
                    case ":NUMeric:VALue?": return ScriptedDevice.Block(Floats(false, 230.1f,
                        BitConverter.ToSingle(BitConverter.GetBytes(2123701230), 0),
                        BitConverter.ToSingle(BitConverter.GetBytes(2123691370), 0))) + "\n";
                    case ":UPDate:RATE 500ms": rate = "0.5"; return null;
                    case ":UPDate:RATE?": return rate + "\n";
                }
                return null;
            }))
            {
                var param = dev.Param(DefineFile("WT5000"), CommType.VXI11Auto);
                var first = DeviceJob.Connect(new WT(), param);
                Assert.Equal(new double[] { 230.1f, double.NaN, double.MaxValue, 0, 0 }, first.Values());
                first.Device.Disconnect();

                // The next run gets the channels the device reported, Send_Command (4) among them.
                var job = DeviceJob.Connect(new WT(), dev.Param(param.ExtData, CommType.VXI11Auto), first.Channels);
                Assert.Equal(1, job.Device.WriteData(new Dictionary<int, double> { { 4, 9904 } }));
                Assert.True(job.Read());
                Assert.Equal(1.0, job.Data[5][0]);

                // Asked for 2 s, the analyser stays at 500 ms: the result names the 500 ms code.
                Assert.Equal(1, job.Device.WriteData(new Dictionary<int, double> { { 4, 9906 } }));
                Assert.True(job.Read());
                Assert.Equal(9904.0, job.Data[5][0]);
                Assert.Contains(":UPDate:RATE 2s", dev.Commands);
                job.Device.Disconnect();
            }
        }

        [Fact]
        public void WTConfirmsAVoltageRangeAndTakesAnUpdateRateOutsideItsTableAsAnError()
        {
            using (var dev = new ScriptedDevice(command =>
                command == "*IDN?" ? "YOKOGAWA,WT1806,91K000001,F1.01\n"
                : command == ":NUMeric:VALue?" ? ScriptedDevice.Block(Floats(true, 230.1f, 4.5f, 1035.4f)) + "\n"
                : command == ":VOLTage:RANGE:ELEMent1?" ? "6\n"
                : command == ":RATE?" ? "3\n"
                : null))
            {
                var param = dev.Param(DefineFile("WT1800"), CommType.VXI11Auto);
                var first = DeviceJob.Connect(new WT(), param);
                first.Device.Disconnect();
                var job = DeviceJob.Connect(new WT(), dev.Param(param.ExtData, CommType.VXI11Auto), first.Channels);

                // 1003: element 1 to the 6 V range, which the analyser reads back.
                Assert.Equal(1, job.Device.WriteData(new Dictionary<int, double> { { 4, 1003 } }));
                Assert.True(job.Read());
                Assert.Equal(1.0, job.Data[5][0]);

                // 9906 asks for 2 s; 3 s is no rate of the table, so the result is SET_ERR (0).
                Assert.Equal(1, job.Device.WriteData(new Dictionary<int, double> { { 4, 9906 } }));
                Assert.True(job.Read());
                Assert.Equal(0.0, job.Data[5][0]);
                job.Device.Disconnect();
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
