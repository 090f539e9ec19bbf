using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MelviRix.CAN;
using MelviRix.Device.CAN;
using Xunit;

namespace CAN.Tests
{
    public class CANDataProcessorTests
    {
        /// <summary>
        /// Minimum and Maximum are kept at ±1E+31, so every value the tests use lies inside the
        /// range.
        /// </summary>
        static string Signal(string name, int startBit, int bitSize, string byteOrder, string valueType, string factor = "1", string offset = "0")
        {
            return "<Signal><SIGName>" + name + "</SIGName><StartBit>" + startBit + "</StartBit><BitSize>" + bitSize
                + "</BitSize><ByteOrder>" + byteOrder + "</ByteOrder><ValueType>" + valueType + "</ValueType><Unit></Unit><Factor>"
                + factor + "</Factor><Offset>" + offset + "</Offset><Minimum>-1E+31</Minimum><Maximum>1E+31</Maximum><SIGLoadNo>0</SIGLoadNo></Signal>";
        }

        static string Group(string name, int id, int bitSize, IEnumerable<string> signals)
        {
            return "<Group><Message><MSGName>" + name + "</MSGName><FrameFormat>STD</FrameFormat><MSGId>" + id
                + "</MSGId><MSGBitSize>" + bitSize + "</MSGBitSize></Message>" + string.Concat(signals) + "</Group>";
        }

        // The layout ParseSymbolFile cuts apart: three sections, each starting on its own line.
        static string WriteSymbolFile(params string[] groups)
        {
            // A fresh folder for each call, so tests never share a symbol file or anything written
            // beside it.
            string dir = Path.Combine(Path.GetTempPath(), "can-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "symbol.sbl");
            var lines = new List<string> { "<SBLVersion>1.0</SBLVersion>", "<Model>Test</Model>", "<CanSymbolTable>" };
            lines.AddRange(groups);
            lines.Add("</CanSymbolTable>");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void FrameEncodedBy027DecodesBackThroughTheConverter()
        {
            // Status packs three little-endian signals at bits 0, 16 and 32, with a 10-bit signed
            // value and a Float. Drive has a big-endian signal beside a scaled one, so both byte
            // orders and the factor/offset path are covered.
            string path = WriteSymbolFile(
                Group("Status", 0x100, 64, new[] {
                    Signal("Temp", 0, 10, "Little", "Signed"),
                    Signal("Speed", 16, 12, "Little", "Unsigned"),
                    Signal("Ratio", 32, 32, "Little", "Float") }),
                Group("Drive", 0x200, 32, new[] {
                    Signal("Torque", 4, 16, "Big", "Unsigned"),
                    Signal("Level", 0, 8, "Little", "Unsigned", "0.5", "10") }));
            var processor = new CANDataProcessor();
            CANAdapterSetting setting;
            List<CANSignalSetting> signals;
            // Setup must leave no .ini file beside the symbol file.
            Assert.True(processor.Setup(path, out setting, out signals));
            Assert.False(File.Exists(Path.ChangeExtension(path, ".ini")));
            try
            {
                // The signals list keeps file order: 0 to 2 belong to Status and 3 to 4 to Drive.
                // -5 has to survive the 10-bit signed field.
                signals[0].SignalValue = -5;
                signals[1].SignalValue = 1234;
                signals[2].SignalValue = 3.5f;
                signals[3].SignalValue = 0xABC;
                signals[4].SignalValue = 60;    // 027 writes 60 * 0.5 + 10 = 40 into the frame

                uint id1, id2;
                byte[] data1, data2;
                byte len1, len2;
                // One call per message. The frame for Temp carries every signal of Status, as the
                // three decoded values show.
                processor.GetCANMsg(signals[0], out id1, out data1, out len1);
                processor.GetCANMsg(signals[3], out id2, out data2, out len2);
                // Zeroing the settings means the decoded values can only come from the frames.
                foreach (CANSignalSetting s in signals) s.SignalValue = 0;

                List<CANSignalSetting> decoded;
                Assert.True(processor.ParseCANMsg(id1, data1, len1, out decoded));
                Assert.Equal(new[] { "Temp", "Speed", "Ratio" }, decoded.Select(s => s.SignalName));
                Assert.Equal(new[] { -5f, 1234f, 3.5f }, decoded.Select(s => s.SignalValue));

                Assert.True(processor.ParseCANMsg(id2, data2, len2, out decoded));
                Assert.Equal(new[] { "Torque", "Level" }, decoded.Select(s => s.SignalName));
                // The converter gives 40 * 0.5 + 10 = 30; ParseCANMsg undoes the scaling, leaving the
                // frame's raw 40 in SignalValue.
                Assert.Equal(new[] { (float)0xABC, 40f }, decoded.Select(s => s.SignalValue));

                // No group has id 0x300, so the frame is refused.
                Assert.False(processor.ParseCANMsg(0x300, data1, len1, out decoded));
            }
            finally
            {
                // Finish runs even when an assertion fails.
                processor.Finish();
            }
        }

        [Fact]
        public void UnderACommaDecimalCultureAFractionalFactorReachesTheConverterUnchanged()
        {
            string path = WriteSymbolFile(Group("Drive", 0x200, 32, new[] { Signal("Level", 0, 8, "Little", "Unsigned", "0.5", "10") }));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma. The factor "0.5" must still be read as one half,
            // or the raw value would no longer come out at 40.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var processor = new CANDataProcessor();
            try
            {
                CANAdapterSetting setting;
                List<CANSignalSetting> signals;
                Assert.True(processor.Setup(path, out setting, out signals));
                signals[0].SignalValue = 60;
                uint id;
                byte[] data;
                byte len;
                processor.GetCANMsg(signals[0], out id, out data, out len);
                List<CANSignalSetting> decoded;
                Assert.True(processor.ParseCANMsg(id, data, len, out decoded));
                Assert.Equal(40f, decoded.Single().SignalValue);
            }
            finally
            {
                processor.Finish();
                // Restores the thread's culture so later tests on this thread do not run under
                // de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public static IEnumerable<object[]> RefusedFiles()
        {
            // 301 signals: one over the limit of 300.
            yield return new object[] { Group("Many", 0x10, 64, Enumerable.Range(0, 301).Select(i => Signal("S" + i, 0, 8, "Little", "Unsigned"))) };
            // A Float signal must be 32 (or 64) bits wide.
            yield return new object[] { Group("Bad", 0x10, 64, new[] { Signal("Ok", 0, 8, "Little", "Unsigned"), Signal("Half", 8, 16, "Little", "Float") }) };
        }

        [Theory]
        [MemberData(nameof(RefusedFiles))]
        public void FileOverTheSignalLimitOrWithABadSignalIsRefused(string group)
        {
            var processor = new CANDataProcessor();
            CANAdapterSetting setting;
            List<CANSignalSetting> signals;
            // A refused file leaves no signals, and no message can be decoded afterwards.
            Assert.False(processor.Setup(WriteSymbolFile(group), out setting, out signals));
            Assert.Empty(signals);
            List<CANSignalSetting> decoded;
            Assert.False(processor.ParseCANMsg(0x10, new byte[8], 8, out decoded));
        }
    }
}
