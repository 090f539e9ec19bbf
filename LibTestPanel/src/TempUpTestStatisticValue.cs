/*
 * Wraps one channel's statistic result for display, turning each number or time into a string and
 * resolving recorder and terminal names through the shared lookup lists. Values that are NaN,
 * infinite, or at their type's minimum or maximum become "-", and numbers use the channel's
 * decimal places. Ambient channels show "-" for the ambient temperature, rise, regression,
 * peak-to-peak, upper-limit and steady-state properties. Each property builds its string on every
 * read, so it reflects the channel's values at that moment.
 */
using System;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    public class TempUpTestStatisticValue
    {
        /// <summary>
        /// Holds the statistic source and the lookup data; both are set once in the constructor and
        /// never replaced.
        /// </summary>
        private StatisticChannel channel;
        private SystemData sysData;

        public TempUpTestStatisticValue(StatisticChannel channel, SystemData sysData)
        {
            this.channel = channel;
            this.sysData = sysData;
        }

        /// <summary>
        /// グループ名
        /// </summary>
        public string GroupName
        {
            get { return channel.groupName; }
        }

        /// <summary>
        /// チャンネル番号
        /// </summary>
        public int ChIndex
        {
            get { return channel.chIndex; }
        }

        /// <summary>
        /// 環境チャンネル 
        /// true:環境チャンネル false:環境チャンネル以外
        /// </summary>
        public bool IsAmbientCh
        {
            get { return channel.isAmbientCh; }
        }

        /// <summary>
        /// 環境チャンネル "○":環境チャンネル ""環境チャンネル以外
        /// </summary>
        public string IsAmbientCh01
        {
            // Ambient channels get the resource mark and all others an empty string. The report
            // generator does not use this property and writes its own mark, chosen by product
            // mode.
            get { return channel.isAmbientCh ? Resource.IDS_Yes : ""; }
        }

        /// <summary>
        /// （記録器）Bench,Device
        /// </summary>
        public string BenchOrDevice
        {
            get { return GetBenchOrDeviceName(); }
        }

        /// <summary>
        /// （記録器）端子番号、記録計チャンネル番号
        /// </summary>
        public string TerminalOrChannel
        {
            get { return GetTerminalOrChannel(); }
        }

        /// <summary>
        /// チャンネル名
        /// </summary>
        public string Name
        {
            get { return channel.name; }
        }

        /// <summary>
        /// 単位
        /// </summary>
        public string Unit
        {
            get { return channel.unit; }
        }

        /// <summary>
        /// 温度計チャンネル
        /// true:温度計チャンネル　false:温度計チャンネル以外
        /// </summary>
        public bool IsTemperatureChannel
        {
            get { return ChannelHelper.IsTemperatureChannel(channel.unit); }
        }

        /// <summary>
        /// 最高温度
        /// </summary>
        public string MaxTemper
        {
            // Formatted with the channel's decimal places, e.g. 85.46 with deciPos 1 gives "85.5",
            // while a NaN maximum gives "-".
            get { return Convert(channel.maxTemper); }
        }

        /// <summary>
        /// 最低温度
        /// </summary>
        public string MinTemper
        {
            get { return Convert(channel.minTemper); }
        }

        /// <summary>
        /// 最高温度時刻
        /// </summary>
        public string MaxTermperTime
        {
            get { return Convert(channel.maxTemperTime); }
        }

        /// <summary>
        /// 最低温度時刻
        /// </summary>
        public string MinTermperTime
        {
            get { return Convert(channel.minTemperTime); }
        }

        /// <summary>
        /// 開始時環境温度０１
        /// </summary>
        public string StartAmbientTempers01
        {
            // On an ambient channel this shows "-". On other channels it shows entry 0 of the
            // start ambient temperatures, or "-" when the array is too short.
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.startAmbientTempers, 0); }
        }

        /// <summary>
        /// 開始時環境温度０２
        /// </summary>
        public string StartAmbientTempers02
        {
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.startAmbientTempers, 1); }
        }

        /// <summary>
        /// 開始時環境温度０３
        /// </summary>
        public string StartAmbientTempers03
        {
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.startAmbientTempers, 2); }
        }

        /// <summary>
        /// 最高温時環境温度１
        /// </summary>
        public string AmbientTempersOnMaxTemper01
        {
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.AmbientTempersOnMaxTemper, 0); }
        }

        /// <summary>
        /// 最高温時環境温度２
        /// </summary>
        public string AmbientTempersOnMaxTemper02
        {
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.AmbientTempersOnMaxTemper, 1); }
        }

        /// <summary>
        /// 最高温時環境温度３
        /// </summary>
        public string AmbientTempersOnMaxTemper03
        {
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.AmbientTempersOnMaxTemper, 2); }
        }

        /// <summary>
        /// 開始温度
        /// </summary>
        public string StartTemper
        {
            get { return Convert(channel.startTemper); }
        }

        /// <summary>
        /// 終了温度
        /// </summary>
        public string EndTemper
        {
            get { return Convert(channel.endTemper); }
        }

        /// <summary>
        /// 最高上昇温度
        /// </summary>
        public string MaxTemperRise
        {
            // Rise, regression, peak-to-peak and upper-limit values show "-" on ambient channels
            // and otherwise go through Convert.
            get { return channel.isAmbientCh ? "-" : Convert(channel.MaxTemperRise); }
        }

        /// <summary>
        /// 回帰温度
        /// </summary>
        public string RegressionTemper
        {
            get { return channel.isAmbientCh ? "-" : Convert(channel.RegressionTemper); }
        }

        /// <summary>
        /// 回帰温度
        /// </summary>
        public string RegressionTemper01
        {
            get { return channel.isAmbientCh ? "-" : Convert(channel.RegressionTemper01); }
        }

        /// <summary>
        /// Peak To Peak温度
        /// </summary>
        public string PeakToPeakTemper
        {
            get { return channel.isAmbientCh ? "-" : Convert(channel.PeakToPeakTemper); }
        }

        /// <summary>
        /// 温度上限到達時間ｔ
        /// </summary>
        public string UplimitTemper
        {
            get { return channel.isAmbientCh ? "-" : Convert(channel.UplimitTemper); }
        }

        /// <summary>
        /// 試験終了時環境温度１
        /// </summary>
        public string EndAmbientTempers01
        {
            // End-of-test ambient temperatures follow the same rules as the start ones, using
            // indices 0 to 2.
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.endAmbientTempers, 0); }
        }

        /// <summary>
        /// 試験終了時環境温度２
        /// </summary>
        public string EndAmbientTempers02
        {
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.endAmbientTempers, 1); }
        }

        /// <summary>
        /// 試験終了時環境温度３
        /// </summary>
        public string EndAmbientTempers03
        {
            get { return channel.isAmbientCh ? "-" : GetAmbientTemper(channel.endAmbientTempers, 2); }
        }

        /// <summary>
        /// 終了時上昇温度
        /// </summary>
        public string EndTemperRise
        {
            get { return channel.isAmbientCh ? "-" : Convert(channel.endTemperRise); }
        }

        /// <summary>
        /// 終了時回帰温度
        /// </summary>
        public string EndRegressionTemper
        {
            get { return channel.isAmbientCh ? "-" : Convert(channel.endRegressionTemper); }
        }

        /// <summary>
        /// 定常温度
        /// </summary>
        public string SteadyStateTemper01
        {
            // The steady-state text joins the temperature and, after a "|", either the elapsed
            // hours or the clock time, depending on sysData.timeMode.
            get { return channel.isAmbientCh ? "-" : GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 0); }
        }

        /// <summary>
        /// 定常温度
        /// </summary>
        public string SteadyStateTemper02
        {
            get { return channel.isAmbientCh ? "-" : GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 1); }
        }

        /// <summary>
        /// 定常温度
        /// </summary>
        public string SteadyStateTemper03
        {
            get { return channel.isAmbientCh ? "-" : GetSteadyStateTemper(channel.SteadyStateTempers, channel.SteadyStateHours, channel.SteadyStateTimes, 2); }
        }

        /// <summary>
        /// DateTime.MinValue and MaxValue mark a missing time and give "-"; other times use the
        /// current culture's default format.
        /// </summary>
        private string Convert(DateTime time)
        {
            return (time == DateTime.MinValue || time == DateTime.MaxValue) ? "-" : time.ToString();
        }

        /// <summary>
        /// Public so the report generator can format a group's extreme with this channel's
        /// precision. The format is built from deciPos, e.g. deciPos 2 gives "F2" and 3.14159
        /// becomes "3.14".
        /// </summary>
        public string Convert(double value)
        {
            return (double.IsNaN(value) 
                || double.IsNegativeInfinity(value) 
                || double.IsPositiveInfinity(value) 
                || value == double.MinValue 
                || value == double.MaxValue) ?
                "-" : value.ToString(string.Format("F{0}", channel.deciPos));
        }

        /// <summary>
        /// int.MinValue and int.MaxValue mark a missing value and give "-".
        /// </summary>
        private string Convert(int value)
        {
            return (value == int.MinValue || value == int.MaxValue) ?
                "-" : value.ToString();
        }

        /// <summary>
        /// Returns "-" when index is past the end of the array or when the value is NaN, infinite
        /// or a double extreme. Callers can therefore ask for indices 0 to 2 whatever the array
        /// length.
        /// </summary>
        private string GetAmbientTemper(double[] ambientTemper, int index)
        {
            string strTemper = "";
            if (ambientTemper.Length > index)
            {
                if (double.IsNaN(ambientTemper[index]) 
                    || double.IsNegativeInfinity(ambientTemper[index]) 
                    || double.IsPositiveInfinity(ambientTemper[index]) 
                    || ambientTemper[index] == double.MinValue 
                    || ambientTemper[index] == double.MaxValue)
                {
                    strTemper = "-";
                }
                else
                {
                    strTemper = ambientTemper[index].ToString(string.Format("F{0}", channel.deciPos));
                }
            }
            else
            {
                strTemper = "-";
            }
            return strTemper;
        }

        /// <summary>
        /// In relative time mode the hours follow with two decimals, e.g. 45.27 with deciPos 1 and
        /// 2.5 hours gives "45.3|2.50". Otherwise the clock time follows, as in "45.3|14:05:09". If
        /// the matching hours or times array is too short, only the temperature is returned.
        /// </summary>
        private string GetSteadyStateTemper(double[] steadyStateTempers, double[] steadyStateHours, DateTime[] steadyStateTimes, int index)
        {
            string str = "";
            if (steadyStateTempers.Length > index)
            {
                if (double.IsNaN(steadyStateTempers[index]) 
                    || double.IsNegativeInfinity(steadyStateTempers[index]) 
                    || double.IsPositiveInfinity(steadyStateTempers[index]) 
                    || steadyStateTempers[index] == double.MinValue 
                    || steadyStateTempers[index] == double.MaxValue)
                {
                    str = "-";
                }
                else
                {
                    str = steadyStateTempers[index].ToString(string.Format("F{0}", channel.deciPos));
                    if (sysData.timeMode == TrendTimeMode.Relative)
                    {
                        if (index < steadyStateHours.Length)
                        {
                            str += "|";
                            str += steadyStateHours[index].ToString("F2");
                        }
                    }
                    else
                    {
                        if (index < steadyStateTimes.Length)
                        {
                            str += "|";
                            str += steadyStateTimes[index].ToString("HH:mm:ss");
                        }
                    }
                }
            }
            else
            {
                str = "-";
            }
            return str;
        }

        /// <summary>
        /// Device channels are named from the device list by devID and thermistor channels from the
        /// bench list by benchID. Any other kind gives an empty string.
        /// </summary>
        private string GetBenchOrDeviceName()
        {
            string str = "";
            if (channel.kind == ChannelKind.Device)
            {
                str = DataConvertor.GetName(sysData.deviceList, (int)channel.devID);
            }
            if (channel.kind == ChannelKind.Thermistor)
            {
                str = DataConvertor.GetName(sysData.benchList, (int)channel.benchID);
            }
            return str;
        }

        /// <summary>
        /// Device channels get a label built from the device channel number and thermistor channels
        /// get their terminal name. Other kinds give an empty string.
        /// </summary>
        private string GetTerminalOrChannel()
        {
            string str = "";
            if (channel.kind == ChannelKind.Device)
            {
                str = ChannelLabelMaker.MakeDevChannelLabel((uint)channel.devChNo);
            }
            if (channel.kind == ChannelKind.Thermistor)
            {
                str = channel.terminalName;
            }
            return str;
        }
    }
}
