using System.Diagnostics;
using System.Text;
using MelviRix.Proxy;
using Tests.Shared;
using Xunit;

namespace Proxy.Tests
{
    public class ProxyTests
    {
        /// <summary>
        /// The block holds a line feed, a carriage return, a zero byte and bytes above 0x7F. It
        /// comes back equal only if it is read by its length and not as a text line.
        /// </summary>
        static readonly byte[] Block = { 0x01, 0x0A, 0x00, 0xFF, 0x23, 0x31, 0x0D, 0x7F, 0x80, 0x02 };

        /// <summary>
        /// Scripted replies by command text; any other command gets null.
        /// </summary>
        static string Instrument(string command)
        {
            switch (command)
            {
                case "*IDN?": return "ACME,TM1000,1234,1.00\n";
                // a 10-byte block and the line feed after it
                case "WAV?": return "#210" + Encoding.GetEncoding(28591).GetString(Block) + "\n";
                default: return null;
            }
        }

        [Fact]
        public void ProxyOpensAnInstrumentSendsAndReadsALineAndABlockThenStopsOnExit()
        {
            using (var instrument = new ScriptedDevice(Instrument))
            {
                ushort port = 0;
                Process proxy = null;
                // StartProxy fills in both the port and the process through ref, and the finally
                // block uses both.
                Assert.True(ProxyHelper.StartProxy(ref port, ref proxy));
                var executor = new ProxyExecutor();
                try
                {
                    Assert.True(executor.Open(string.Format("net.tcp://localhost:{0}", port)));
                    bool opened = false, sent = false, lineRead = false, blockRead = false;
                    string line = null;
                    byte[] block = null;
                    // wire type 8 (the default), host with the instrument's port
                    Assert.True(executor.Execute(p => opened = p.TMOpen("127.0.0.1:" + instrument.Port)));
                    Assert.True(opened);
                    // Both commands are sent before anything is read, so the replies must come
                    // back in order: the line from the first command, then the block. The && sends
                    // WAV? only if *IDN? was sent.
                    Assert.True(executor.Execute(p => sent = p.TMSend("*IDN?") && p.TMSend("WAV?")));
                    Assert.True(sent);
                    Assert.True(executor.Execute(p => lineRead = p.TMReceive(out line)));
                    Assert.True(lineRead);
                    // The received line may still end in its line feed.
                    Assert.Equal("ACME,TM1000,1234,1.00", line.TrimEnd('\n'));
                    Assert.True(executor.Execute(p => blockRead = p.TMReceiveBlockData(out block, 1)));
                    Assert.True(blockRead);
                    Assert.Equal(Block, block);
                    Assert.True(executor.Execute(p => p.TMClose()));
                    // The instrument saw exactly these two commands, in this order.
                    Assert.Equal(new[] { "*IDN?", "WAV?" }, instrument.Commands);
                }
                finally
                {
                    // This runs even when an assertion fails, so the proxy process is not left
                    // running.
                    executor.Close();
                    ProxyHelper.StopProxy(port, proxy);
                }
                // ended by "exit" on its input, not killed
                Assert.True(proxy.HasExited);
                Assert.Equal(0, proxy.ExitCode);
                Assert.False(ProxyHelper.IsProxyRunning(proxy));
            }
        }
    }
}
