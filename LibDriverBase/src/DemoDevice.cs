/*
 * Simulates a data source so the driver path can run without hardware. Setup fixes the channel
 * list, one wave shape per channel and the value range. Each ReadData call advances a shared
 * sample counter and returns one computed value per channel. WriteData stores values that only
 * Const channels report back. Setup must run before ReadData, because waveTypes is indexed in step
 * with channels and needs at least as many entries.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    public class DemoDevice
    {
        /// <summary>
        /// 最小値
        /// </summary>
        protected double min;
        /// <summary>
        /// 最大値
        /// </summary>
        protected double max = 100;
        /// <summary>
        /// チャネルのデータ
        /// </summary>
        protected Dictionary<int, double> chValueDict = new Dictionary<int, double>();
        /// <summary>
        /// One generator per instance feeds the Random wave.
        /// </summary>
        private Random random = new Random();
        /// <summary>
        /// チャネル情報
        /// </summary>
        protected List<ChannelInfo> channels = new List<ChannelInfo>();
        /// <summary>
        /// データナンバー
        /// </summary>
        protected long dataNo = -1;
        /// <summary>
        /// 波形設定
        /// </summary>
        protected List<WaveType> waveTypes = new List<WaveType>();

        /// <summary>
        /// Connect and Disconnect ignore comm and always succeed, since nothing is opened.
        /// </summary>
        public bool Connect(IComm comm, bool reconnect)
        {
            return true;
        }
        public bool Disconnect(IComm comm)
        {
            return true;
        }

        /// <summary>
        /// The lists are stored by reference, so later changes by the caller show up here.
        /// Duplicate channel numbers make Dictionary.Add throw.
        /// </summary>
        public void Setup(List<WaveType> waveTypes, double min,double max, List<ChannelInfo> channels)
        {
            dataNo = -1;

            this.waveTypes = waveTypes;
            this.min = min;
            this.max = max;
            this.channels = channels;
            chValueDict.Clear();
            foreach (var ch in channels)
            {
                // Every channel starts at 0, which is what Const waves report until WriteData sets
                // a value.
                chValueDict.Add(ch.no, 0);
            }
        }

        public bool ReadData(IComm comm
            , out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            configChanged = false;
            sessionChanged = false;

            dataTime = DateTime.Now;
            // All channels in one call share the same dataNo, so their phase offsets come only
            // from chNo.
            dataNo++;
            dataDict = new Dictionary<int, List<double>>();
            for (int i = 0; i < channels.Count; i++)
            {
                // The period is fixed at 100 here, so Slope and Triangle repeat every 100 reads.
                double value = this.CalcData(waveTypes[i], channels[i].no, min, max, dataNo, 100);
                // If two channels share a number, only the first one's value is kept.
                if (!dataDict.ContainsKey(channels[i].no))
                {
                    dataDict.Add(channels[i].no, new List<double>() { value });
                }
            }
            return true;
        }

        public int WriteData(IComm comm
            , Dictionary<int, double> dataDict)
        {
            // Entries for channels that were not set up are skipped, but the return value still
            // counts every entry passed in.
            foreach (var data in dataDict)
            {
                if (this.chValueDict.ContainsKey(data.Key))
                {
                    chValueDict[data.Key] = data.Value;
                }
            }
            return dataDict.Count;
        }

        /// <summary>
        /// The Const wave returns the last written value and Random draws between min and max. The
        /// others depend on chNo and dataNo,
        /// and chNo offsets each channel's phase.
        /// </summary>
        protected double CalcData(WaveType waveType, int chNo, double min, double max, long dataNo, int period)
        {
            double value = 0;
            if (waveType == WaveType.Const)
            {
                if (this.chValueDict.ContainsKey(chNo))
                {
                    value = this.chValueDict[chNo];
                }
            }
            else if (waveType == WaveType.Sin)
            {
                // dataNo is used as degrees and chNo as a phase offset in radians. Example: min 0,
                // max 100, chNo 0, dataNo 90 gives 50 × (1 + 1) = 100.
                value = (max - min) / 2 * (1 + Math.Sin((chNo) + dataNo * Math.PI / 180)) + min;
            }
            else if (waveType == WaveType.Square)
            {
                value = (max - min) / 2 * (1 + Math.Sin((chNo) + dataNo * Math.PI / 180)) + min;

                // Sine values above max1 clamp to max1, values below max2 clamp to max2, and the
                // middle band gives 0. With min 0 and max 100, max1 ≈ 66.7 and max2 ≈ 33.3, so a
                // sine value of 80 yields 66.7 and 50 yields 0.
                var max1 = max - (max - min) / 3;
                var max2 = min + (max - min) / 3;

                if (value > max1)
                {
                    value = max1;
                }
                else if (value < max2)
                {
                    value = max2;
                }
                else
                {
                    value = 0;
                }
            }
            else if (waveType == WaveType.Slope)
            {
                //傾きは可変とする
                if (period < 0)
                {
                    period = 3600;
                }
                // Example: min 0, max 100, chNo 2, dataNo 10, period 100. (6 + 10) % 100 = 16,
                // giving 16; the ramp drops back to min at the start of each period.
                value = (max - min) * ((chNo * 3 + dataNo) % period) / period + min;
            }
            else if (waveType == WaveType.Triangle)
            {
                //傾きは可変とする
                if (period < 0)
                {
                    period = 240;
                }
                var tempValue = ((chNo * 3 + dataNo) % period);
                // Same inputs as a Triangle: 16 is below 50, so the value is 2 × 100 × 16 / 100 =
                // 32. At 75 the value falls to 2 × 100 × 25 / 100 = 50.
                if (tempValue < period / 2)
                {
                    value = 2 * (max - min) * tempValue / period + min;
                }
                else
                {
                    value = 2 * (max - min) * (period - tempValue) / period + min;
                }
            }
            else if (waveType == WaveType.Ln)
            {
                int maxPeriod = 50000;
                // The counter wraps at maxPeriod, so the curve starts at min (Log of 1 is 0),
                // rises logarithmically toward max and then restarts.
                value = (max - min) * Math.Log((chNo * 3 + dataNo + 1) % maxPeriod) / Math.Log(maxPeriod) + min;
            }
            else if (waveType == WaveType.Random)
            {
                // NextDouble lies in [0, 1), so the value lies in [min, max).
                value = (max - min) * random.NextDouble() + min;
            }

            return value;
        }
    }
}
