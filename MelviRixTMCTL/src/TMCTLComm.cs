/*
 * Wraps a native instrument-communication library (tmctl.dll) in a small connection object that
 * opens a link, sends text commands and reads text or binary block replies. TMCTLComm holds the
 * connection ID and calls a private proxy, which declares the native entry points and turns their
 * integer codes into results, where 0 means success. Open must run first, because it creates the
 * proxy and stores the connection ID that every later call passes down. Text replies are cut to
 * the length the library reports, and block replies are read by their header length and then
 * pulled in fixed-size batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace MelviRix.TMCTL
{
    public class TMCTLComm
    {
        /// <summary>
        /// Stays -1 until the native initialize call writes the real connection ID through a pinned
        /// pointer.
        /// </summary>
        public int commID = -1;
        public string model = "";
        /// <summary>
        /// Only Open sets this, and only when initialization itself fails.
        /// </summary>
        public int lastErrCode = 0;

        private TMCTLProxy tmctl = null;
        /// <summary>
        /// Matches the TryParse shape, so a method group such as int.TryParse can be passed
        /// directly.
        /// </summary>
        public delegate bool ParseFun<DataType>(string s, out DataType value);
        /// <summary>
        /// Receives the second comma-separated field of the identification reply and returns false
        /// to reject the device.
        /// </summary>
        public delegate bool VerifyModelFunc(string modelStr);

        /// <summary>
        /// commType is passed unchanged as the native wire argument. The result is true only if
        /// initialization succeeds and, when verifyFunc is given, the identification check also
        /// passes.
        /// </summary>
        public bool Open(string host, int commType = 8, VerifyModelFunc verifyFunc=null)
        {
            int result = 0;
            tmctl = new TMCTLProxy();
            if (tmctl != null)
            {
                result = tmctl.Initialize(commType, host, ref commID);
                if (result == 0)
                {
                    tmctl.SetTimeout(commID, 30);
                    if (verifyFunc != null)
                    {
                        result = Send("*IDN?") ? 0 : 1;
                        int blen = 50;
                        string buf = "";
                        int rlen = 0;
                        result = Receive(ref buf, blen, ref rlen);
                        if (result == 0)
                        {
                            // For a reply of the form "A,B,C,D" this gives four fields and m[1] is
                            // "B". Replies with two or fewer fields count as a failure.
                            string[] m = buf.Split(',');
                            if (m.Length > 2)
                            {
                                result = (verifyFunc != null && !verifyFunc(m[1])) ? 1 : 0;
                                if (result==0) model = m[1];
                            }
                            else result = 1;
                        }
                    }
                }
                else lastErrCode = GetLastError();
                // Releases the connection on every failure path, including a rejected model, so a
                // failed Open leaves no session open.
                if (result != 0) Close();
            }
            return result == 0;
        }

        public void Close()
        {
            tmctl.Finish(commID);
        }

        /// <summary>
        /// The return value reflects only the send and receive. If parseFunc fails, it still
        /// returns true and leaves value unchanged.
        /// </summary>
        public bool QueryValue<DataType>(string command, ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool r = Send(command); // get raw data from tmctl
            string s = "";
            if (r) r = Receive(out s);
            if (r)
            {
                // Removes at most one trailing newline, so "12.5\n" becomes "12.5" before parsing.
                if (s.Length > 0 && s[s.Length - 1] == '\n') s = s.Substring(0, s.Length - 1); // strip the ending '\n'
                DataType parsedData;
                if (parseFunc(s, out parsedData)) value = parsedData;
            }
            return r;
        }

        /// <summary>
        /// Unlike the generic overload, value is always assigned, and it is "" when the send or
        /// receive fails.
        /// </summary>
        public bool QueryValue(string command, out string value)
        {
            bool r = Send(command); // get raw data from tmctl
            string s = "";
            if (r) r = Receive(out s);
            if (r)
            {
                if (s.Length > 0 && s[s.Length - 1]=='\n') s = s.Substring(0, s.Length -1); // strip the ending '\n'
                value = s;
            }
            else value = "";
            return r;
        }

        /// <summary>
        /// Strips a newline and then one pair of surrounding quotes, so "\"abc\"\n" gives abc.
        /// Because the length must exceed 2, an empty quoted pair "\"\"" is returned with its
        /// quotes.
        /// </summary>
        public static string ExtractString(string param)
        {
            if (param.Length > 0 && param[param.Length - 1] == '\n') param = param.Substring(0, param.Length - 1);  // strip the ending '\n'
            string body = param;
            if (param.Length > 2 && param[0] == '"' && param[param.Length-1] == '"') body = param.Substring(1, param.Length - 2);  // strip quote
            return body;
        }

        /// <summary>
        /// Adds quotes without escaping the content, the reverse of the quote stripping in
        /// ExtractString.
        /// </summary>
        public static string MakeParamString(string str)
        {
            return "\"" + str + "\"";
        }

        public bool Send(string msg)
        {
            int r = tmctl.Send(commID, msg);
            return r == 0;
        }

        /// <summary>
        /// Returns the raw native code, where 0 is success. blen is the size the library is told it
        /// may fill.
        /// </summary>
        public int Receive(ref string buf, int blen, ref int rlen)
        {
            StringBuilder sb = new StringBuilder(20000);
            int r = tmctl.Receive(commID, sb, blen, ref rlen);
            buf = sb.ToString();
            return r;
        }

        public bool Receive(out string buf)
        {
	        // Caps a single read at 2000 characters, even though the builder has more capacity.
	        int blen = 2000;
            int rlen = 0;

            StringBuilder sb = new StringBuilder(20000);
            int r = tmctl.Receive(commID, sb, blen, ref rlen);
        	if (r==0)
	        {
		        buf = sb.ToString();
            }
	        else
	        {
		        buf = "";
            }
	        return r==0;
        }

        public bool ReceiveBlockData(out byte[] buf, int trimTailSize=0, int batchDataSize = 2048, bool allowEmptyBlock = false)
        {
            return tmctl.ReceiveBlockData(commID, out buf, trimTailSize, batchDataSize, allowEmptyBlock);
        }

        public int GetLastError()
        {
            return tmctl.GetLastError(commID);
        }

        public void SetTimeout(int timeout)
        {
            tmctl.SetTimeout(commID, timeout);
        }
    }

    /// <summary>
    /// Keeps the native calls in one place. Apart from Initialize, each method passes the
    /// connection ID straight through.
    /// </summary>
    class TMCTLProxy
    {
        [DllImport("tmctl.dll")]
        private static extern unsafe int TmcInitialize(int wire, string comm, int* id);

        [DllImport("tmctl.dll")]
        private static extern int TmcFinish(int id);

        [DllImport("tmctl.dll")]
        private static extern int TmcSend(int id, string msg);

        [DllImport("tmctl.dll")]
        private static extern int TmcReceive(int id, StringBuilder sbuff, int blen, ref int rlen);

        [DllImport("tmctl.dll")]
        private static extern int TmcReceiveBlockHeader(int id, ref int length);

        [DllImport("tmctl.dll")]
        private static extern int TmcReceiveBlockData(int id, [Out] byte[] buff, int blen, ref int rlen, ref int end);

        [DllImport("tmctl.dll")]
        private static extern int TmcSetTimeout(int id, int tmo);

        [DllImport("tmctl.dll")]
        private static extern int TmcDeviceClear(int id);

        [DllImport("tmctl.dll")]
        private static extern int TmcGetLastError(int id);

        /// <summary>
        /// Pinning id lets the native function write the new connection ID directly into the
        /// caller's variable, which here is commID.
        /// </summary>
        public unsafe int Initialize(int wire, string comm, ref int id)
        {
            int r = 0;
            fixed (int* pid = &id)
            {
                r = TmcInitialize(wire, comm, pid);
            }

            return r;
        }

        public int Finish(int id)
        {
            return TmcFinish(id);
        }

        public int Send(int id, string msg)
        {
            return TmcSend(id, msg);
        }

        /// <summary>
        /// The library may leave extra characters in the builder, so it is cut back to rlen. For
        /// example, length 50 with rlen 12 removes 38 characters.
        /// </summary>
        public int Receive(int id, [Out] StringBuilder buff, int blen, ref int rlen)
        {
            int r = TmcReceive(id, buff, blen, ref rlen);
            if (r == 0)
            {
                int x = buff.Length;
                x -= rlen;
                if (x > 0)
                {
                    buff.Remove(rlen, x);
                }
            }
            return r;
        }

        /// <summary>
        /// Example: with a header length of 5000, trimTailSize 1 and batch size 2048, the loop
        /// requests 2048, 2048 and then 905 bytes until 5001 are read. Only the first 5000 bytes
        /// are stored, and the extra tail byte is consumed and dropped.
        /// </summary>
        public bool ReceiveBlockData(int id, out byte[] buff, int trimTailSize = 0, int batchDataSize = 2048, bool allowEmptyBlock = false)
        {
            bool ret = false;
            buff = null;
            int rlen = 0;
            if (TmcReceiveBlockHeader(id, ref rlen) == 0)
            {
                // A zero-length header leaves buff null, and the call succeeds only when
                // allowEmptyBlock is set.
                if (rlen > 0)
                {
                    buff = new byte[rlen];
                    int byteReceived = 0;
                    int dataBufferSize = batchDataSize;
                    byte[] dataBuffer = new byte[dataBufferSize];
                    while (byteReceived < (rlen + trimTailSize))
                    {
                        int end = 0;
                        int r = 0;
                        int remainByte = Math.Min(dataBufferSize, (rlen + trimTailSize) - byteReceived);
                        if (TmcReceiveBlockData(id, dataBuffer, remainByte, ref r, ref end) == 0)
                        {
                            // Bytes past rlen belong to the trimmed tail, so they are counted but
                            // never copied.
                            if (byteReceived < rlen)
                                Array.Copy(dataBuffer, 0, buff, byteReceived, Math.Min(r, rlen - byteReceived));
                            byteReceived += r;
                        }
                        else
                        {
                            // A native failure stops the loop with buff partly filled, and the
                            // length check below then returns false.
                            break;
                        }
                    }
                    ret = (byteReceived >= (rlen + trimTailSize));
                }
                else if (allowEmptyBlock) ret = true;
            }
            return ret;
        }

        /// <summary>
        /// The native code is reduced to a bool, unlike Receive, which passes the code through.
        /// </summary>
        public bool SetTimeout(int id, int timeout)
        {
            return TmcSetTimeout(id, timeout) == 0;
        }

        public bool DeviceClear(int id)
        {
            return TmcDeviceClear(id) == 0;
        }

        public int GetLastError(int id)
        {
            return TmcGetLastError(id);
        }
    }
}
