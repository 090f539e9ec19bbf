using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// A channel of a scaled (wave) memory provider, reached one channel at a time: its raw 2-byte
    /// samples are read out as a List&lt;short&gt; and appended to another provider's channel,
    /// as the fast runners copy wave data from the acquisition buffer into the displayed one.
    /// </summary>
    public class FastChannelData : ChannelData
    {
        private readonly MemDataProvider provider;
        private readonly int tagIndex;

        public FastChannelData(MemDataProvider provider, int tagIndex, TagInfo tag, bool dataStatusExist, double gain, double offset)
            : base(provider, tagIndex, tag, dataStatusExist, gain, offset, true)
        {
            this.provider = provider;
            this.tagIndex = tagIndex;
        }

        /// <summary>
        /// The raw samples from startNo to endNo (a List&lt;short&gt;), or null when the provider
        /// does not hold that whole range.
        /// </summary>
        public object GetDataList(long startNo, long endNo)
        {
            byte[] data;
            if (!provider.GetData(tagIndex, startNo, endNo, out data))
            {
                return null;
            }
            int size = GetScanSize();
            int pos = DataStatusExist ? 2 : 0;
            List<short> samples = new List<short>(data.Length / size);
            for (int i = 0; i < data.Length; i += size)
            {
                samples.Add(BitConverter.ToInt16(data, i + pos));
            }
            return samples;
        }

        /// <summary>
        /// Puts raw samples (a List&lt;short&gt;, as GetDataList gives) at dataNo on; the
        /// provider adds scans after its NextNo as needed. With a status word in the channel, each
        /// sample takes the status of statusList (Normal when none is given).
        /// </summary>
        public void AppendData(long dataNo, object dataList, List<DataStatus> statusList = null)
        {
            List<short> samples = dataList as List<short>;
            if (samples == null)
            {
                return;
            }
            int size = GetScanSize();
            int pos = DataStatusExist ? 2 : 0;
            byte[] data = new byte[samples.Count * size];
            for (int i = 0; i < samples.Count; i++)
            {
                if (DataStatusExist && statusList != null && i < statusList.Count)
                {
                    data[i * size + 1] = (byte)statusList[i];
                }
                byte[] sample = BitConverter.GetBytes(samples[i]);
                data[i * size + pos] = sample[0];
                data[i * size + pos + 1] = sample[1];
            }
            provider.AppendData(tagIndex, dataNo, data);
        }

        /// <summary>
        /// Packs the channel's samples. They already lie in the provider's ring two bytes each, so
        /// there is nothing further to pack.
        /// </summary>
        public void CompressData()
        {
        }

        /// <summary>
        /// Keeps the newest samples within the provider's MaxDataNum: the provider's ring already
        /// drops the oldest scans as new ones come past its capacity.
        /// </summary>
        public void LimitDataNum()
        {
        }
    }
}
