namespace MelviRix.CAN
{
    /// <summary>
    /// This class is used to save each CAN frame.
    /// </summary>
    public class CANFrame
    {
        /// <summary>
        /// Message ID
        /// </summary>
        public uint id;
        /// <summary>
        /// Data
        /// </summary>
        public byte[] data;
        /// <summary>
        /// Length of data (0~8)
        /// </summary>
        public int length;
        /// <summary>
        /// Time of arrival
        /// </summary>
        public long time;
        /// <summary>
        /// Flags - 
        /// canMSG_STD=0x0002, The message has a standard (11 bit) id.
        /// canMSG_EXT=0x0004, The message identifier is extended (29 bit).
        /// </summary>
        public int flags;

        public bool IsStdFrame
        {
            get
            {
                // Only bit 0x0002 is tested, so a frame built with flags 0 is neither standard nor
                // extended.
                return ((flags & 0x0002) > 0);
            }
        }

        public bool IsExtFrame
        {
            get
            {
                return ((flags & 0x0004) > 0);
            }
        }

        public CANFrame()
        {
            id = 0;
            data = null;
            length = 0;
            time = 0;
            flags = 0;
        }

        /// <summary>
        /// extFrame picks exactly one of the two id flags; no other flag bits are set.
        /// </summary>
        public CANFrame(uint id, byte[] data, int length, long time, bool extFrame)
        {
            this.id = id;
            this.data = data;
            this.length = length;
            this.time = time;
            this.flags = extFrame ? 0x0004 : 0x0002;
        }

        /// <summary>
        /// Flags are kept as given, so Kvaser receive flags pass through to Write unchanged.
        /// </summary>
        public CANFrame(uint id, byte[] data, int length, long time, int flags)
        {
            this.id = id;
            this.data = data;
            this.length = length;
            this.time = time;
            this.flags = flags;
        }
    }
}
