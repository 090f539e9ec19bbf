using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    /// <summary>
    /// The TM_CTL_ values are cast to int and passed to TMCTL Open as the wire type, so they must
    /// match what that library expects. Gaps in the numbering are intentional and must not be
    /// renumbered.
    /// </summary>
    public enum CommType
    {
        None = 0,

        TM_CTL_GPIB = 1,
        TM_CTL_RS232 = 2,
        TM_CTL_USB = 3,
        TM_CTL_ETHER = 4,

        TM_CTL_VXI11 = 8,
        TM_CTL_VISAUSB = 9,
        TM_CTL_SOCKET = 10,

        SOCKET = 11,
        RS232 = 12,

        // Links named by single drivers: Uart (025, taken as RS232), Simulator (047, no link),
        // CT_TCP_NV200 (043 login order), Auto, VXI11Auto and HiSLIP (048, resolved from its
        // setting file or the port; HiSLIP is passed to TMCTL as it is).
        Uart = 13,
        Simulator = 14,
        CT_TCP_NV200 = 15,
        Auto = 16,
        VXI11Auto = 17,
        HiSLIP = 18,
    }

    /// <summary>
    /// Transport contract shared by socket and TMCTL implementations. Not every implementation
    /// supports every receive overload, and may throw NotSupportedException.
    /// </summary>
    public interface IComm
    {
        #region Communication APIs
        /// <summary>
        /// Determine whether dump data or not
        /// </summary>
        bool EnableDumpData { get; set; }

        /// <summary>
        /// Obtain the underlied IO object
        /// </summary>
        /// <returns>IO object</returns>
        object GetCommObject();

        /// <summary>
        /// Return display address of underlied communication
        /// </summary>
        string GetDisplayAddress();

        /// <summary>
        /// Check whether the communication is opened or not
        /// </summary>
        /// <returns>true if the port is opened</returns>
        bool IsOpen();

        /// <summary>
        /// Open the communication port
        /// </summary>
        /// <returns>true if open ok</returns>
        bool Open();

        /// <summary>
        /// Close the communication port
        /// </summary>
        void Close();

        /// <summary>
        /// Send bytes to the communication port
        /// </summary>
        bool Send(byte[] buf, int length);

        /// <summary>
        /// Receive bytes from the communication port until end mark byte sequence has been got
        /// </summary>
        /// <param name="buf">The received data</param>
        /// <param name="length">The size of the received data</param>
        bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null);

        /// <summary>
        /// Receives exactly size bytes into buf starting at offset, or returns false.
        /// </summary>
        bool Receive(byte[] buf, int offset, int size);

        /// <summary>
        /// Receive bytes from the communication port until receiving the specified length
        /// </summary>
        /// <param name="buf">The buffer used for placing the received data</param>
        /// <param name="offset">The offset position in the buffer</param>
        /// <param name="size">The maximum size will be received. It must be less than or equal to the buf.Length</param>
        /// <param name="length">The actual length received</param>
        bool Receive(byte[] buf, int offset, int size, ref int length);

        /// <summary>
        /// Reads a SCPI definite-length block. batchDataSize is the read chunk size.
        /// Implementations may take the tail trim from their own CommParam instead of trimTailSize.
        /// </summary>
        bool ReceiveSCPIBlock(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048);

        /// <summary>
        /// Send byte sequence to the communication port with the specified timeout
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        bool Send(byte[] buf, int length, int timeout);

        /// <summary>
        /// Receive byte sequence from communication port until end mark byte sequence has been got
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null);

        /// <summary>
        /// Send a string to the communication port 
        /// </summary>
        /// <returns>true if ok</returns>
        bool SendString(string s);

        /// <summary>
        /// Receive a string from communication port until receving the endMarks
        /// </summary>
        /// <param name="s">The string received</param>
        /// <param name="endMarks">It can be null if the receiver do not support EOS mode</param>
        bool RecvString(out string s, byte[] endMarks, byte[] headTrimChars = null);
        #endregion
    }
}
