using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MelviRix.TMCTL;
using Xunit;

namespace TMCTL.Tests
{
    public class TMCTLCommTests
    {
        const int TmctlSocket = 10;       // 029 CommType.TM_CTL_SOCKET: "host,port"
        const int TmctlGpib = 1;          // 029 CommType.TM_CTL_GPIB: not a network link
        static readonly byte[] Block = { 0x01, 0x0A, 0x00, 0xFF, 0x23, 0x31, 0x0D, 0x7F, 0x80, 0x02 };

        // A tiny instrument on loopback: answers *IDN?, VAL? and a 10-byte block (with the line
        // feed that follows a block on the wire). Returns "127.0.0.1,<port>".
        static string StartInstrument()
        {
            // Port 0 lets the system pick a free port, read back just below, so runs do not clash.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // Only the first connection is served; no later client can connect.
                    listener.Stop();
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string line;
                    // ReadLine strips the line ending and returns null once the client closes,
                    // which ends the task.
                    while ((line = reader.ReadLine()) != null)
                    {
                        byte[] reply;
                        if (line == "*IDN?") reply = Encoding.ASCII.GetBytes("ACME,TM1000,1234,1.00\n");
                        else if (line == "VAL?") reply = Encoding.ASCII.GetBytes("42.5\n");
                        else if (line == "DATA?")
                        {
                            var ms = new MemoryStream();
                            ms.Write(Encoding.ASCII.GetBytes("#210"), 0, 4);
                            ms.Write(Block, 0, Block.Length);
                            ms.WriteByte((byte)'\n');
                            reply = ms.ToArray();
                        }
                        else continue;
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            });
            return "127.0.0.1," + port;
        }

        [Fact]
        public void LinesAndABlockPassThroughTheInstrumentLink()
        {
            var comm = new TMCTLComm();
            // The predicate receives the model from the *IDN? reply; Open succeeds only if the
            // predicate accepts it.
            Assert.True(comm.Open(StartInstrument(), TmctlSocket, m => m == "TM1000"));
            try
            {
                // The model is the second comma-separated field of "ACME,TM1000,1234,1.00".
                Assert.Equal("TM1000", comm.model);
                string value;
                Assert.True(comm.QueryValue("VAL?", out value));
                Assert.Equal("42.5", value);

                Assert.True(comm.Send("DATA?"));
                byte[] data;
                // A 4-byte batch makes the block come in several reads; the tail byte is drained.
                Assert.True(comm.ReceiveBlockData(out data, 1, 4));
                Assert.Equal(Block, data);

                // This query after the block shows that the line feed following the block was
                // consumed; if left, the next read would begin with it.
                Assert.True(comm.QueryValue("VAL?", out value));
                Assert.Equal("42.5", value);
            }
            finally
            {
                comm.Close();
            }
        }

        [Fact]
        public void OpenFailsForAnUnsupportedWireTypeOrAnotherModel()
        {
            var comm = new TMCTLComm();
            // A GPIB wire type with address "1" fails before any connection is made, and leaves a
            // non-zero error code.
            Assert.False(comm.Open("1", TmctlGpib));
            Assert.NotEqual(0, comm.lastErrCode);

            comm = new TMCTLComm();
            Assert.False(comm.Open(StartInstrument(), TmctlSocket, m => m == "OTHER"));
            // A rejected model leaves model empty rather than holding the refused name.
            Assert.Equal("", comm.model);
        }
    }
}
