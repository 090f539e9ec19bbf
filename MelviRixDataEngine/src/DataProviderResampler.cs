/*
 * Builds a provider holding a chosen subset of a source provider's channels, in a chosen order,
 * renumbered from 0 and given new tag numbers and comments. Setup creates the destination and
 * records where each source channel sits inside a scan. Resample then copies the chosen byte
 * ranges of each new source scan into one reused buffer and appends it under the same scan number.
 * dataNo remembers where the previous call stopped.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;

namespace MelviRix.Data.Engine
{
    public class DataProviderResampler
    {
        protected IDataProvider srcProvider;
        protected int[] srcChannelScanSizes;
        protected int[] srcChannelScanPos;

        protected int[] channelIndexes;
        protected string[] channelNames;

        protected IDataProvider dstProvider;
        protected byte[] dstDataScan;

        protected long dataNo = -1;

        public DataProviderResampler()
        {
        }

        public IDataProvider Setup(IDataProvider provider, int[] channelIndexes,
                                    string[] chNames, string[] tagNos)
        {
            srcProvider = provider;
            dstProvider = MakeDataProvider(provider, channelIndexes, chNames, tagNos);

            this.channelIndexes = channelIndexes;
            this.channelNames = chNames;

            this.dataNo = provider.OriginNo;

            int dstLength = dstProvider.GetScanSize();
            this.dstDataScan = new byte[dstLength];

            this.srcChannelScanSizes = new int[provider.TagNum];
            this.srcChannelScanPos = new int[provider.TagNum];

            // Positions are cumulative sizes: channel sizes 6, 4 and 6 give positions 0, 6 and 10.
            int scanPos = 0;
            for (int i = 0; i < provider.TagNum; i++)
            {
                srcChannelScanSizes[i] = provider.GetChannel(i).GetScanSize();
                srcChannelScanPos[i] = scanPos;
                scanPos += srcChannelScanSizes[i];
            }

            return dstProvider;
        }

        /// <summary>
        /// Does nothing before Setup. With channelIndexes [2, 0] and the positions above, source
        /// bytes 10–15 go to 0–5 and bytes 0–5 go to 6–11.
        /// </summary>
        public void Resample()
        {
            if (srcProvider != null && dstProvider != null)
            {
                for (long i = dataNo; i < srcProvider.NextNo; i++)
                {
                    byte[] srcDataScan = srcProvider.GetScanData(i);

                    int seekPos = 0;

                    foreach (int chIndex in channelIndexes)
                    {
                        int scanPos = srcChannelScanPos[chIndex];
                        int length = srcChannelScanSizes[chIndex];

                        Array.Copy(srcDataScan, scanPos, dstDataScan, seekPos, length);

                        seekPos += length;
                    }

                    dstProvider.AppendData(i, dstDataScan);
                }

                dataNo = srcProvider.NextNo;
            }
        }

        private IDataProvider MakeDataProvider(IDataProvider provider, int[] channelIndexes,
                                                string[] chNames, string[] tagNos)
        {
            List<TagInfo> tags = new List<TagInfo>();

            // The tag count is the shorter of channelIndexes and chNames, and tagNos must have at
            // least that many entries.
            for (int i = 0; i < channelIndexes.Length && i < chNames.Length; i++)
            {
                int index = channelIndexes[i];
                TagInfo tag = provider.Tags[index].Clone() as TagInfo;

                tags.Add(tag);
            }

            for (int i = 0; i < tags.Count; i++)
            {
                tags[i].index = (short)i;
                tags[i].channelInfo.no = i;
                tags[i].tagNo = tagNos[i];
                tags[i].tagComment = chNames[i];
            }

            int maxDataNum = DataProviderHelper.CalcMaxDataNum(provider.Interval, 30);
            IDataProvider newProvider = new MemDataProvider(tags, provider.OriginNo, provider.OriginTime,
                provider.Interval, maxDataNum, true, false);

            return newProvider;
        }
    }
}
