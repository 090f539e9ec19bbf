using System.Runtime.Serialization;

namespace MelviRix.Osci
{
    /// <summary>
    /// One input channel (or sub-channel of a module) of an oscilloscope: its hardware setting and
    /// how its raw 16-bit samples become a physical value (raw * Scale + Offset, then * A + B).
    /// </summary>
    [DataContract]
    public class OsciChannel
    {
        /// <summary>Channel number, from 1.</summary>
        [DataMember] public int ChNo { get; set; }
        /// <summary>Sub-channel of a multi-input module, from 1; 0 when the channel has none.</summary>
        [DataMember] public int SubChNo { get; set; }
        [DataMember] public string ChLabel { get; set; } = "";
        [DataMember] public string Unit { get; set; } = "V";
        [DataMember] public RangeType Range { get; set; } = RangeType.Range10V;
        [DataMember] public ProbeType Probe { get; set; } = ProbeType.Voltage1x;
        [DataMember] public CouplingMode Coupling { get; set; } = CouplingMode.DC;
        [DataMember] public OrTriggerType OrTrigger { get; set; } = OrTriggerType.NotUsed;
        [DataMember] public AndTriggerType AndTrigger { get; set; } = AndTriggerType.NotUsed;
        /// <summary>Linear scaling of the physical value: value * A + B.</summary>
        [DataMember] public double A { get; set; } = 1;
        [DataMember] public double B { get; set; } = 0;
        /// <summary>Physical value of one raw step.</summary>
        [DataMember] public double Scale { get; set; } = 1;
        /// <summary>Physical value of raw 0.</summary>
        [DataMember] public double Offset { get; set; } = 0;
        /// <summary>How the signal is connected (IConType as a number).</summary>
        [DataMember] public int ConType { get; set; }

        public OsciChannel Clone()
        {
            return (OsciChannel)this.MemberwiseClone();
        }
    }
}
