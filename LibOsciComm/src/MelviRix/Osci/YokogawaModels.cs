using System.Collections.Generic;

namespace MelviRix.Osci
{
    /// <summary>DL850/DL850E ScopeCorder: 8 slots of two inputs.</summary>
    public class DL850Comm : YokogawaComm
    {
        protected override int ChannelCount { get { return 16; } }
    }

    /// <summary>DL350 ScopeCorder: 2 slots of up to four inputs.</summary>
    public class DL350Comm : YokogawaComm
    {
        protected override int ChannelCount { get { return 8; } }
    }

    /// <summary>DL950 ScopeCorder: 8 slots of two inputs.</summary>
    public class DL950Comm : YokogawaComm
    {
        protected override int ChannelCount { get { return 16; } }
    }

    /// <summary>SL1000 acquisition unit: 8 modules of two inputs.</summary>
    public class SL1000Comm : YokogawaComm
    {
        protected override int ChannelCount { get { return 16; } }
    }

    /// <summary>DLM series oscilloscope: four inputs, read as single triggered records.</summary>
    public class DLMComm : YokogawaComm
    {
        protected override int ChannelCount { get { return 4; } }
    }
}
