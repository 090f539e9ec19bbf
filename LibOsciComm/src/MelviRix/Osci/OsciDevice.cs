using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using MelviRix.Log;
using Newtonsoft.Json;

namespace MelviRix.Osci
{
    /// <summary>
    /// The acquisition setting of one oscilloscope: sample rate, record time, trigger and channels.
    /// A comm class reads it from the instrument (ReceiveSetting) and writes it back (SendSetting).
    /// </summary>
    [DataContract]
    public class OsciDevice
    {
        /// <summary>Samples per second of each channel.</summary>
        [DataMember] public long SampleRate { get; set; } = 100000;
        /// <summary>Record time in seconds.</summary>
        [DataMember] public long RecordTime { get; set; } = 60;
        /// <summary>Trigger position in percent of the record.</summary>
        [DataMember] public int PreTrigger { get; set; }
        [DataMember] public MultiLogicType LogicType { get; set; } = MultiLogicType.None;
        [DataMember] public AcquisitionModeType AcquisitionMode { get; set; } = AcquisitionModeType.LATCH_AQ;
        /// <summary>Display update interval of the instrument in milliseconds.</summary>
        [DataMember] public long Interval { get; set; } = 200;
        /// <summary>Channels taken into the record.</summary>
        [DataMember] public List<OsciChannel> Channels { get; set; } = new List<OsciChannel>();
        /// <summary>Channels the instrument has but the record leaves out (hidden on the instrument).</summary>
        [DataMember] public List<OsciChannel> NotAllowedChannels { get; set; } = new List<OsciChannel>();

        /// <summary>Samples per second at which each channel's data arrives.</summary>
        public double GetChannelsSampleRate()
        {
            return this.SampleRate;
        }

        /// <summary>
        /// Takes the instrument's setting from dev: the acquisition values, and per channel (matched
        /// by ChNo and SubChNo) the hardware setting. Label, unit and A/B of a channel this device
        /// already has are kept; the channel list follows dev.
        /// </summary>
        public void UpdateSetting(OsciDevice dev)
        {
            this.SampleRate = dev.SampleRate;
            this.RecordTime = dev.RecordTime;
            this.PreTrigger = dev.PreTrigger;
            this.LogicType = dev.LogicType;
            this.AcquisitionMode = dev.AcquisitionMode;
            this.Interval = dev.Interval;

            var channels = new List<OsciChannel>();
            foreach (OsciChannel ch in dev.Channels)
            {
                OsciChannel newCh = ch.Clone();
                OsciChannel oldCh = this.Channels.Find(c => c.ChNo == ch.ChNo && c.SubChNo == ch.SubChNo);
                if (oldCh != null)
                {
                    newCh.ChLabel = oldCh.ChLabel;
                    newCh.Unit = oldCh.Unit;
                    newCh.A = oldCh.A;
                    newCh.B = oldCh.B;
                }
                channels.Add(newCh);
            }
            this.Channels = channels;
            this.NotAllowedChannels = dev.NotAllowedChannels.ConvertAll(c => c.Clone());
        }

        /// <summary>Reads the setting kept in a device's ext data (UTF-8 JSON of this class).</summary>
        public bool Parse(byte[] ext)
        {
            bool ok = false;
            try
            {
                JsonConvert.PopulateObject(Encoding.UTF8.GetString(ext), this,
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                ok = true;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "OsciDevice.Parse: " + e.Message);
            }
            return ok;
        }

        /// <summary>The device of the demo mode: four 10 V channels at 100 kS/s.</summary>
        public static OsciDevice CreateDemoDevice()
        {
            var dev = new OsciDevice();
            for (int i = 1; i <= 4; i++)
            {
                dev.Channels.Add(new OsciChannel { ChNo = i, ChLabel = "CH" + i, Scale = 10.0 / 30000 });
            }
            return dev;
        }
    }
}
