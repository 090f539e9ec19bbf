/*
 * Reads framed data from an IComm link into caller buffers. One Receive reads until an end-mark
 * byte and trims leading filler bytes. The other Receive blocks until an exact byte count has
 * arrived. ReceiveSCPIBlock uses that exact-count Receive to parse a '#'-prefixed definite-length
 * block, whose header gives the digit count and then the payload size. Every method reports
 * success as a bool, stops at the first failed IComm.Receive call, and keeps no state between
 * calls.
 */
using System;
using System.Linq;

namespace MelviRix.Driver
{
    /// <summary>
    /// Holds static helpers only; the class has no fields.
    /// </summary>
    class CommHelper
    {
        /// <summary>
        /// 通知回線からデータを受信する（バイナリ）
        /// </summary>
        /// <param name="commObj">通信オブジェクト</param>
        /// <param name="buf">バッファ</param>
        /// <param name="length">返却した受信データ長</param>
        /// <param name="recvBlockSizeLimit">一回の受信におけるデータ量</param>
        /// <param name="endMarks">データの終端記号</param>
        /// <param name="headTrimChars">データの先頭の不要な文字（これらの文字が来たら捨てる、先頭以外に来たときは終端記号とする）</param>
        /// <returns>成功したか</returns>
        public static bool Receive(IComm commObj,byte[] buf, ref int length, int recvBlockSizeLimit, byte[] endMarks,byte[] headTrimChars = null)
        {
            length = 0;

            //受信中recvBlockSizeLimitずつ受信する
            bool recvState = true;
            bool rn = false;
            //頭の不要部のトリミング用
            int trimSize = 0;
            // With no trim set, the first byte already counts as the start of data, so end marks
            // take effect at once.
            bool trimEnd = false;
            if ((headTrimChars == null) || (headTrimChars.Length == 0))
            {
                trimEnd = true;
            }

            int idx = 0;
            while (recvState && !rn)
            {
                //受信する
                int recvLen = 0;
                // Each read asks for at most recvBlockSizeLimit bytes and never more than the
                // space left after idx.
                int needSize = Math.Min(recvBlockSizeLimit, buf.Length - idx);
                // A read that succeeds but returns zero bytes counts as a failure and ends the
                // loop.
                recvState = commObj.Receive(buf, idx, needSize, ref recvLen) && recvLen > 0;
                if (recvState)
                {
                    //終端文字をチェックして行末かどうかを判断する
                    //-------------------------------------------------
                    int i;
                    for (i = 0; (i < recvLen) && (!rn); i++)
                    {
                        if (!trimEnd)
                        {
                            if (!headTrimChars.Contains(buf[idx + i]))
                            {
                                trimEnd = true;//不要な文字以外を受信したら、それが先頭だと判断できる
                            }
                            else
                            {
                                trimSize++;
                            }
                        }
                        // This check also runs on the byte that just ended trimming, so the first
                        // data byte can itself be an end mark. A leading byte that is in both sets
                        // is trimmed rather than taken as the end.
                        if (trimEnd && endMarks.Contains(buf[idx + i]))
                        {
                            rn = true;
                        }
                    }
                    // The loop exits with i one past the end mark, so length includes the end mark
                    // itself.
                    length += i;
                    // Bytes that arrived after the end mark in the same block are zeroed and not
                    // returned.
                    if (rn)
                    {
                        for (; i < recvLen; i++)
                        {
                            //フラグ数えたとき、使ってないやつをクリアする
                            buf[idx + i] = 0;
                        }
                    }
                    else
                    {
                        //行末でない場合、バッファを伸ばしてまたもとの場所に受信する
                        idx += recvLen;
                    }
                }
                // Without an end mark, a full buffer ends the call with false.
                if (!rn && length >= buf.Length)
                {
                    recvState = false;
                }
            }
            
            // Example: trim chars {CR, LF}, end mark {LF}, input CR LF 'O' 'K' LF. The two leading
            // bytes give trimSize 2 and length 5; after the shift, buf starts with 'O','K',LF and
            // length is 3.
            if (recvState && trimSize != 0)
            {
                length -= trimSize;
                for (int i = 0; i < length; i++)
                {
                    buf[i] = buf[trimSize + i];
                }
            }
            return recvState;
        }

        /// <summary>
        /// 指定したバイト数だけ受信する（ブロックすること注意！）
        /// </summary>
        public static bool Receive(IComm commObj, byte[] buf, int offset, int size)
        {
            bool ret = true;
            int receivedSize = 0;
            // Blocks until size bytes are stored from buf[offset] on, or until a read fails; a
            // size of 0 returns true without reading.
            while (receivedSize < size && ret)
            {
                int len = 0;
                ret = commObj.Receive(buf, offset + receivedSize, size - receivedSize, ref len);
                if (ret)
                {
                    receivedSize += len;
                }
            }
            return ret;
        }

        /// <summary>
        /// Example: the header '#15' followed by 'HELLO'. digit is 1, the single digit '5' gives
        /// dataSize 5, buf gets the five payload bytes, then trimTailSize more bytes are read into
        /// temp and dropped.
        /// </summary>
        public static bool ReceiveSCPIBlock(IComm commObj, out byte[] buf, int trimTailSize, int batchDataSize)
        {
            buf = null;
            // temp holds first the two header bytes, then up to nine length digits, then the
            // dropped tail bytes.
            byte[] temp = new byte[32];

            bool ret = Receive(commObj, temp, 0, 2);
            if (ret)
            {
                // If the first byte is not '#', nothing more is read, buf stays null, and the
                // result of the header read is returned.
                if (temp[0] == ((byte)'#'))
                {
                    //数値を読み取る
                    int digit = (int)(temp[1] - ((byte)'0'));

                    // The second header byte must be a decimal digit; it gives how many size
                    // digits follow.
                    ret = digit >= 0 && digit <= 9;
                    if (ret)
                    {
                        ret = Receive(commObj, temp, 0, digit);
                    }

                    if (ret)
                    {
                        int dataSize = 0;
                        for (int i = 0; i < digit && ret; i++)
                        {
                            if (temp[i] < ((byte)'0') || temp[i] > ((byte)'9'))
                            {
                                ret = false;
                            }
                            else
                            {
                                dataSize = dataSize * 10 + (temp[i] - ((byte)'0'));
                            }
                        }

                        // A size of 0, as with '#0' or '#10', leaves buf null and reads no tail,
                        // yet ret stays true.
                        if (ret && dataSize > 0)
                        {
                            buf = new byte[dataSize];
                            ret = Receive(commObj, buf, 0, dataSize);
                            if (ret)
                            {
                                ret = Receive(commObj, temp, 0, trimTailSize);
                            }
                        }
                    }
                }
            }

            return ret;
        }
    }
}
