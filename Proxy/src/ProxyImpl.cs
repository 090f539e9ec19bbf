/*
 * Implements the IProxy WCF contract as thin pass-through calls to DAQMX100 and DAQDA100, each
 * keyed by the integer handle its open method returns, and to a TMCTLComm connection held in a
 * field. The service behavior makes one instance serve every call, so the receive buffer and the
 * tmctl connection are shared by all clients. Calls that return text fill that buffer and treat a
 * positive return value as the byte count passed to Convert; a zero or negative count gives an
 * empty string. The TM methods need TMOpen first and otherwise return false with empty output.
 */
using MelviRix.TMCTL;
using System;
using System.ServiceModel;
using System.Text;

namespace MelviRix.Proxy
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ProxyImpl : IProxy
    {
        private const int _bufSize = 1024;

        /// <summary>
        /// Widens each byte to a char one at a time, so bytes {0x41, 0x42} with len 2 give "AB";
        /// len must not exceed the buffer length.
        /// </summary>
        private static string Convert(byte[] buffer, int len)
        {
            string strOut = "";
            for (int i = 0; i < len; i++)
            {
                strOut += ((char)buffer[i]).ToString();
            }
            return strOut;
        }
        #region DAQMX100
        /// <summary>
        /// Reused by every string-returning call, so its content is only meaningful until the next
        /// such call.
        /// </summary>
        byte[] _recvBuffer = new byte[_bufSize];
        public int openMX100(string address, out int errCode)
        {
            errCode = 0;
            // The address is sent as ASCII bytes, so characters outside ASCII become '?'; errCode
            // ends up holding whatever the open call writes.
            return DAQMX100.openMX100(System.Text.Encoding.ASCII.GetBytes(address), out errCode);
        }

        public int closeMX100(int daqmx100)
        {
            return DAQMX100.closeMX100(daqmx100);
        }

        public int measStartMX100(int daqmx100)
        {
            return DAQMX100.measStartMX100(daqmx100);
        }

        public int measStopMX100(int daqmx100)
        {
            return DAQMX100.measStopMX100(daqmx100);
        }

        public int toUnitSerialMX100(int daqmx100, out string serialNo)
        {
            // A positive return is the byte count of the serial text; zero or negative leaves
            // serialNo empty, and the value is passed back unchanged.
            int result = DAQMX100.toUnitSerialMX100(daqmx100, _recvBuffer, _bufSize);
            if (result > 0)
            {
                serialNo = ProxyImpl.Convert(_recvBuffer, result);
            }
            else
            {
                serialNo = "";
            }

            return result;
        }

        public int statusFIFOIntervalMX100(int daqmx100, int fifoNo)
        {
            return (int)DAQMX100.statusFIFOIntervalMX100(daqmx100, fifoNo);
        }

        public int moduleTypeMX100(int daqmx100, int moduleNo)
        {
            return DAQMX100.moduleTypeMX100(daqmx100, moduleNo);
        }

        public int moduleChNumMX100(int daqmx100, int moduleNo)
        {
            return DAQMX100.moduleChNumMX100(daqmx100, moduleNo);
        }

        public int GetChannelInfoMX100(int daqmx100, int chNo,
            out int deciPos,
            out double rangeMin, out double rangeMax,
            out double min, out double max,
            out string tagNo, out string tagComment, out string unit)
        {
            // These defaults are returned for any field the query chain below does not reach:
            // deciPos 1, a 0 to 100 span and scale, and empty strings.
            deciPos = 1;
            rangeMin = 0.0;
            rangeMax = 100.0;
            min = 0.0;
            max = 100.0;
            tagNo = "";
            tagComment = "";
            unit = "";
            
            int result = DAQMX100.toChannelUnitMX100(daqmx100, chNo, _recvBuffer, _bufSize);
            if (result > 0)
            {
                unit = ProxyImpl.Convert(_recvBuffer, result);
            }
            else
            {
                unit = "";
            }

            // Each later query runs only while the previous result is positive, so the first
            // non-positive result ends the chain and is returned. For example, a unit count of 3
            // followed by a tag result of 0 sets unit, leaves tagNo empty, leaves the comment and
            // ranges at their defaults, and returns 0.
            if (result > 0)
            {
                result = DAQMX100.toChannelTagMX100(daqmx100, chNo, _recvBuffer, _bufSize);
                if (result > 0)
                {
                    tagNo = ProxyImpl.Convert(_recvBuffer, result);
                }
                else
                {
                    tagNo = "";
                }
            }

            if (result > 0)
            {
                result = DAQMX100.toChannelCommentMX100(daqmx100, chNo, _recvBuffer, _bufSize);
                if (result > 0)
                {
                    tagComment = ProxyImpl.Convert(_recvBuffer, result);
                }
                else
                {
                    tagComment = "";
                }
            }

            // Reached only when unit, tag and comment all returned text; the method then returns
            // the comment call's result.
            if (result > 0)
            {
                rangeMin = DAQMX100.channelDoubleSpanMinMX100(daqmx100, chNo);
                rangeMax = DAQMX100.channelDoubleSpanMaxMX100(daqmx100, chNo);
                int scaleType = DAQMX100.channelScaleTypeMX100(daqmx100, chNo);
                deciPos = DAQMX100.channelPointMX100(daqmx100, chNo);
                // Without a scale, min and max copy the span, so a 0 to 50 span gives min 0 and
                // max 50.
                if (scaleType != (int)DAQMX100.SCALE_TYPE.NONE)
                {
                    min = DAQMX100.channelDoubleScaleMinMX100(daqmx100, chNo);
                    max = DAQMX100.channelDoubleScaleMaxMX100(daqmx100, chNo);
                }
                else
                {
                    min = rangeMin;
                    max = rangeMax;
                }
            }

            return result;
        }

        public int measInstChMX100(int daqmx100)
        {
            return DAQMX100.measInstChMX100(daqmx100, -1);
        }

        public void measGetDataMX100(int daqmx100, int chNo,
            out double value,
            out int valid, out int status)
        {
            value = DAQMX100.dataDoubleValueMX100(daqmx100, chNo);
            valid = DAQMX100.dataValidMX100(daqmx100, chNo);
            // Any validity other than VALID replaces the value with NaN, so callers can test the
            // value alone; the status is still read.
            if (valid != (int)DAQMX100.DATA_VALID.VALID)
            {
                value = double.NaN;
            }
            status = DAQMX100.dataStatusMX100(daqmx100, chNo);
        }
        #endregion

        #region DAQDA100
        public int openDA100(string address, out int errCode)
        {
            errCode = 0;
            return DAQDA100.openDA100(Encoding.ASCII.GetBytes(address), out errCode);
        }

        public int closeDA100(int daqda100)
        {
            return DAQDA100.closeDA100(daqda100);
        }

        public double unitIntervalDA100(int daqda100)
        {
            return DAQDA100.unitIntervalDA100(daqda100);
        }

        public int unitValidDA100(int daqda100, int unitNo)
        {
            return DAQDA100.unitValidDA100(daqda100, unitNo);
        }

        public int moduleCodeDA100(int daqda100, int unitNo, int moduleNo)
        {
            return DAQDA100.moduleCodeDA100(daqda100, unitNo, moduleNo);
        }

        public int channelStatusDA100(int daqda100, int chType, int chNo)
        {
            return DAQDA100.channelStatusDA100(daqda100, chType, chNo);
        }

        public int toChannelUnitDA100(int daqda100, int chType, int chNo, out string unit)
        {
            // Same count-as-length handling as toUnitSerialMX100: a positive result gives the
            // text, otherwise unit is empty and the code is returned.
            int ret = DAQDA100.toChannelUnitDA100(daqda100, chType, chNo, _recvBuffer, _bufSize);
            if (ret > 0)
            {
                unit = ProxyImpl.Convert(_recvBuffer, ret);
                return ret;
            }

            unit = "";
            return ret;
        }

        public int channelPointDA100(int daqda100, int chType, int chNo)
        {
            return DAQDA100.channelPointDA100(daqda100, chType, chNo);
        }

        public int measInstChDA100(int daqda100, int chType)
        {
            return DAQDA100.measInstChDA100(daqda100, chType, -1);
        }

        public void measGetDataDA100(int daqda100, int chType, int chNo, out double value, out int status)
        {
            value = DAQDA100.dataDoubleValueDA100(daqda100, chType, chNo);
            status = DAQDA100.dataStatusDA100(daqda100, chType, chNo);
        }
        #endregion

        #region TMCTL
        /// <summary>
        /// Null until TMOpen is called; every TM method checks it before use.
        /// </summary>
        TMCTLComm tmctl = null;

        public bool TMOpen(string host, int commType = 8)
        {
            // Each call replaces the field with a new TMCTLComm and returns the result of its
            // Open.
            tmctl = new TMCTLComm();
            return tmctl.Open(host, commType);
        }


        public void TMClose()
        {
            if (tmctl != null)
            {
                tmctl.Close();
            }
        }

        public bool TMReceiveBlockData(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048)
        {
            bool ret = false;
            if (tmctl != null)
            {
                ret = tmctl.ReceiveBlockData(out buf, trimTailSize, batchDataSize);
            }
            else
            {
                // Without a connection buf is null rather than an empty array, and false is
                // returned.
                buf = null;
            }

            return ret;
        }

        public bool TMReceive(out string buf)
        {
            bool ret = false;
            if (tmctl != null)
            {
                ret = tmctl.Receive(out buf);
            }
            else
            {
                // Here the unopened case yields an empty string rather than null.
                buf = "";
            }

            return ret;
        }

        public bool TMSend(string msg)
        {
            bool ret = false;
            // Returns false without sending when TMOpen was never called.
            if (tmctl != null)
            {
                ret = tmctl.Send(msg);
            }

            return ret;
        }
        #endregion
    }
}
