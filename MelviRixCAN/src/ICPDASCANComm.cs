/*
 * Talks to a CAN gateway over TCP port 10003 using an ASCII record protocol. Each record ends in a
 * carriage return and starts with 't' for an 11-bit id, 'e' for a 29-bit id or '?' for an error
 * code, followed by the hex id, one length digit and the hex data bytes. Open creates and connects
 * the socket that Read, Write and Close then share. Read keeps received text in recvText between
 * calls, so a record split across two receives waits until its remainder arrives. It then hands
 * each complete record to the Process methods, which build CANFrame objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelviRix.Log;

namespace MelviRix.CAN
{
    /// <summary>
    /// This class is used to comm with the CAN card give by ICPDAS.
    /// </summary>
    public class ICPDASCANComm : ICANComm
    {
        private Socket moduleCANClient;

        /// <summary>
        /// Holds the raw bytes of one receive, at most 1024 per Read call.
        /// </summary>
        private byte[] recvBuffer = new byte[1024];
        /// <summary>
        /// Carries a trailing record that has no carriage return yet over to the next Read, so
        /// frames split across TCP segments are not lost.
        /// </summary>
        private string recvText = "";
        private static readonly char[] CANDataSplitters = { '\r' };
        private static readonly string CANDataSplitterStr = "\r";

        #region API

        public ICPDASCANComm()
        { }

        public bool Open(string param)
        {
            // A new socket is created on each call, so the Connected check below is false and the
            // connect branch always runs.
            moduleCANClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A Read waits up to 30 s for data; if none arrives, the timeout exception makes Read
            // disconnect and return false.
            moduleCANClient.SendTimeout = 5 * 1000;
            moduleCANClient.ReceiveTimeout = 30 * 1000;

            bool result = true;
            if (!moduleCANClient.Connected)
            {
                try
                {
                    // param is the host name or IP address of the gateway; the port is fixed.
                    moduleCANClient.Connect(param, 10003);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("ICPDASCANComm.Open({0}) succeed.", param));
                    result = true;
                }
                catch (Exception ex)
                {
                    result = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ICPDASCANComm.Open({0}) failed. Exception:{1}", param, ex.Message));
                }
            }

            return result;
        }

        public void Close()
        {
            if (IsOpened())
            {
                // Disconnect ends the connection, so IsOpened reports false afterwards while the
                // socket object is kept.
                moduleCANClient.Disconnect(false);
            }
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "ICPDASCANComm.Close().");
        }

        public bool IsOpened()
        {
            return (moduleCANClient != null) && moduleCANClient.Connected;
        }

        /// <summary>
        /// Does one blocking receive and returns every complete record buffered so far. On a closed
        /// connection or a socket error it returns false with an empty list and leaves recvText
        /// untouched.
        /// </summary>
        public bool Read(out List<CANFrame> dataList)
        {
            bool result = true;
            dataList = new List<CANFrame>();
            try
            {
                EndPoint remoteEP = moduleCANClient?.RemoteEndPoint;
                // With no socket, result2 is 0 and the null check below keeps result true, so Read
                // returns true with whatever is already buffered.
                int result2 = moduleCANClient != null ? moduleCANClient.ReceiveFrom(recvBuffer, 0, recvBuffer.Length, SocketFlags.None, ref remoteEP) : 0;
                if (result2 > 0)
                {
                    recvText += Encoding.ASCII.GetString(recvBuffer, 0, result2);
                }
                else if (moduleCANClient != null)
                {
                    // Zero bytes: the gateway has closed the connection.
                    result = false;
                }
            }
            catch (Exception ex)
            {
                result = false;
                // The nested try stops a failing Disconnect from replacing the original error that
                // gets logged below.
                try
                {
                    moduleCANClient?.Disconnect(false);
                }
                catch (SocketException)
                {
                }
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ICPDASCANComm.Read() error happened. Exception:{0}", ex.Message));
            }
            if (result && recvText.Length > 0)
            {
                // Example: "t1232ABCD\rt45" splits into "t1232ABCD" and "t45". Because the text
                // does not end in '\r', "t45" goes back into recvText and only the first record is
                // parsed. RemoveEmptyEntries drops blanks left by consecutive carriage returns.
                string[] allData = recvText.Split(CANDataSplitters, StringSplitOptions.RemoveEmptyEntries);
                int allDataCount = allData.Length;
                if (recvText.EndsWith(CANDataSplitterStr))
                {
                    recvText = "";
                }
                else
                {
                    recvText = allData[allData.Length - 1];
                    allDataCount--;
                }
                for (int i = 0; i < allDataCount; ++i)
                {
                    string data = allData[i];
                    CANFrame frame = null;
                    // Entries are never empty here, so data[0] is safe; records with any other
                    // leading character produce no frame.
                    if (data[0] == 't')
                    {
                        this.ProcessStdCANData(data, out frame);
                    }
                    else if (data[0] == 'e')
                    {
                        this.ProcessExtCANData(data, out frame);
                    }
                    else if (data[0] == '?')
                    {
                        this.ProcessErrorCANData(data);
                    }
                    if (frame != null)
                    {
                        dataList.Add(frame);
                    }
                }
            }

            return result;
        }

        public bool Write(CANFrame data)
        {
            // The payload is hex-encoded up to length bytes. A frame with neither flag bit set
            // goes out as a standard frame, because only IsExtFrame is checked.
            string str = CANHelper.MakeCANFrameStr(data.data, data.length);
            return this.SendCANMsg(data.id, str, (byte)data.length, data.IsExtFrame);
        }

        /// <summary>
        /// Builds and sends one record. Example: id 0x123, standard, length 2, data AB CD gives
        /// "t1232ABCD\r". The id is padded and then cut to its last 3 hex digits for standard
        /// frames or its last 8 for extended ones. The length is written in decimal.
        /// </summary>
        private bool SendCANMsg(uint msgID, string msgStr, byte dataLen, bool ext)
        {
            bool result = false;
            string str1 = "";
            string str2 = "";
            if (!ext)
            {
                str1 = ("000" + string.Format("{0:X8}", msgID));
                str2 = "t" + str1.Substring(str1.Length - 3) + Convert.ToString(dataLen) + msgStr;
            }
            else
            {
                str1 = ("00000000" + string.Format("{0:X8}", msgID));
                str2 = "e" + str1.Substring(str1.Length - 8) + Convert.ToString(dataLen) + msgStr;
            }
            str2 += "\r";

            byte[] sendData = Encoding.Default.GetBytes(str2.ToCharArray());
            try
            {
                if (moduleCANClient != null)
                {
                    result = (moduleCANClient.Send(sendData, 0, sendData.Length, SocketFlags.None) == sendData.Length);
                }
            }
            catch (Exception ex)
            {
                // After a send error the connection is dropped, so IsOpened turns false and the
                // method returns false.
                moduleCANClient?.Disconnect(false);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("SendCANMsg() error happened in AutoCAN.cs. Exception:{0}", ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Parses 't', 3 hex id digits, one length digit and 2 hex characters per byte. Example
        /// "t1232ABCD": id 0x123, length 2, value 0xABCD. On a little-endian machine BitConverter
        /// gives CD AB 00 …; the first 2 bytes are kept and reversed to AB CD, matching the text
        /// order. The frame time is left at 0.
        /// </summary>
        private bool ProcessStdCANData(string strData, out CANFrame frame)
        {
            frame = null;
            uint msgID = 0;
            byte msgLength = 0;
            bool result = false;
            ulong msgValue = 0;
            if (strData.Length >= 5 && uint.TryParse(strData.Substring(1, 3), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out msgID))
            {
                // A non-digit yields a value outside 1..8, for example 'A' gives 17 and characters
                // below '0' wrap to a large byte. The range check below rejects these, as it does
                // length 0, so no frame is built.
                msgLength = (byte)(strData[4] - '0');
                if (msgLength > 0 && msgLength <= 8 && strData.Length >= (5 + msgLength * 2)
                    && ulong.TryParse(strData.Substring(5, msgLength * 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out msgValue))
                {
                    byte[] msgData = BitConverter.GetBytes(msgValue);
                    if (msgLength < 8)
                    {
                        byte[] tempBytes = new byte[msgLength];
                        Array.Copy(msgData, tempBytes, msgLength);
                        msgData = tempBytes;
                    }
                    frame = new CANFrame(msgID, CANHelper.EndianConvert(msgData), msgLength, 0, false);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Same scheme as ProcessStdCANData, but with an 8-digit hex id, the length at index 9 and
        /// the data from index 10, marked as extended.
        /// </summary>
        private bool ProcessExtCANData(string strData, out CANFrame frame)
        {
            frame = null;
            uint msgID = 0;
            byte msgLength = 0;
            bool result = false;
            ulong msgValue = 0;
            if (strData.Length >= 10 && uint.TryParse(strData.Substring(1, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out msgID))
            {
                msgLength = (byte)(strData[9] - '0');
                if (msgLength > 0 && msgLength <= 8 && strData.Length >= (10 + msgLength * 2)
                    && ulong.TryParse(strData.Substring(10, msgLength * 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out msgValue))
                {
                    byte[] msgData = BitConverter.GetBytes(msgValue);
                    if (msgLength < 8)
                    {
                        byte[] tempBytes = new byte[msgLength];
                        Array.Copy(msgData, tempBytes, msgLength);
                        msgData = tempBytes;
                    }
                    frame = new CANFrame(msgID, CANHelper.EndianConvert(msgData), msgLength, 0, true);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Parses the decimal code after '?' and logs it only when it is positive. A bare "?" or a
        /// non-numeric code fails TryParse.
        /// </summary>
        private bool ProcessErrorCANData(string strData)
        {
            int nErrorCode = 0;
            bool result = int.TryParse(strData.Substring(1), out nErrorCode);

            if (result && nErrorCode > 0)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ICPDASCANComm.ProcessErrorCANData({0}), errorCode:{1}", strData, nErrorCode));
            }

            return result;
        }

        #endregion
    }
}
