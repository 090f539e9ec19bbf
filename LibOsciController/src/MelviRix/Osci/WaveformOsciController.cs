using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Osci
{
    /// <summary>
    /// One triggered record from a trigger oscilloscope (DPO4000B, DLM): Open reads its setting,
    /// StartSingleAcq arms it, GetAcqState tells when the record is taken, GetLastWaveform reads it
    /// into a memory data provider. The wave file path is kept for the .wvf writer of
    /// MelviRix.Data.WVFFile, which is not in the build.
    /// </summary>
    public class WaveformOsciController
    {
        private OsciComm comm;
        private string waveFilePath = "";
        private List<string> tagNames;
        private bool opened;

        /// <summary>tagNames: channel labels in channel order (null or short: the instrument's).</summary>
        public bool Open(string host, OsciDeviceType devType, string waveFilePath, List<string> tagNames)
        {
            this.comm = OsciController.MakeComm(devType) as OsciComm;
            this.waveFilePath = waveFilePath ?? "";
            this.tagNames = tagNames;
            this.opened = this.comm != null && this.comm.Open(host);
            if (this.opened)
            {
                this.opened = this.comm.ReceiveSetting() && this.comm.SetupMode();
                if (!this.opened)
                {
                    this.comm.Close();
                }
            }
            if (this.comm == null)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "WaveformOsciController: no trigger oscilloscope link for " + devType);
            }
            return this.opened;
        }

        public void Close()
        {
            if (this.opened)
            {
                this.comm.Close();
                this.opened = false;
            }
        }

        public bool StartSingleAcq()
        {
            return this.opened && this.comm.StartSingleAcq();
        }

        public bool StopAcq()
        {
            return this.opened && this.comm.StopAcq();
        }

        /// <summary>isAcq: the oscilloscope still waits for its trigger or acquires.</summary>
        public bool GetAcqState(out bool isAcq)
        {
            bool isRec;
            isAcq = false;
            return this.opened && this.comm.GetDevStatus(out isAcq, out isRec);
        }

        /// <summary>
        /// Reads the record of every shown channel: waveExist is false when the record is empty;
        /// triggerDataNo is the sample number of the trigger point.
        /// </summary>
        public bool GetLastWaveform(out bool waveExist, out MemDataProvider provider, out long triggerDataNo)
        {
            waveExist = false;
            provider = null;
            triggerDataNo = -1;
            long count = 0;
            bool ok = this.opened && this.comm.ReceiveSetting() && this.comm.GetLatchCount(out count);
            if (!ok)
            {
                return false;
            }
            OsciDevice dev = this.comm.Device;
            var tags = new List<TagInfo>();
            var datas = new List<byte[]>();
            for (int i = 0; ok && i < dev.Channels.Count; i++)
            {
                OsciChannel ch = dev.Channels[i];
                if (this.tagNames != null && i < this.tagNames.Count)
                {
                    ch.ChLabel = this.tagNames[i];
                }
                byte[] data = null;
                long dataCount = 0;
                ok = this.comm.GetRawData(ch.ChNo, ch.SubChNo, 1, 0, count, ref data, ref dataCount);
                datas.Add(data);
                tags.Add(MakeTag(i, ch));
            }
            if (ok)
            {
                double interval = dev.SampleRate > 0 ? 1.0 / dev.SampleRate : 1.0;
                provider = new MemDataProvider(tags, 0, DateTime.Now, interval, (int)System.Math.Max(1, count), false, true,
                    dev.Channels.ConvertAll(c => c.Scale * c.A), dev.Channels.ConvertAll(c => c.Offset * c.A + c.B));
                for (int i = 0; i < datas.Count; i++)
                {
                    provider.AppendData(i, 0, datas[i]);
                }
                waveExist = count > 0 && dev.Channels.Count > 0;
                triggerDataNo = count * dev.PreTrigger / 100;
            }
            return ok;
        }

        /// <summary>Saves the screen of the oscilloscope as a PNG file.</summary>
        public bool GetDeviceImage(string imageFilePath)
        {
            byte[] png = null;
            bool ok = this.opened && this.comm.GetImage(out png) && png != null;
            if (ok)
            {
                File.WriteAllBytes(imageFilePath, png);
            }
            return ok;
        }

        private static TagInfo MakeTag(int index, OsciChannel ch)
        {
            return new TagInfo
            {
                index = (short)index,
                devChNo = index + 1,
                // Raw 16-bit samples, scaled by the provider's gains and offsets.
                dataType = 2,
                decimalPoint = 0,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                channelInfo = new ChannelInfo
                {
                    no = index + 1,
                    type = 260,
                    decimalPoint = 6,
                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,
                    unit = ch.Unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4],
                },
            };
        }
    }
}
