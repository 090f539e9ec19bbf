using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelviRix.Data.Core;

namespace MelviRix.Monitor
{
    /// <summary>What the calculator page works out between the cursors.</summary>
    public enum CursorCalcType
    {
        Average,
        Max,
        Min,
        PeakToPeak,
        RMS,
    }

    public delegate void CursorCalcEventHandler(CursorCalcType type);

    /// <summary>One channel's result on the calculator page.</summary>
    public class CursorCalcResultItem
    {
        public string Channel { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
    }

    /// <summary>
    /// Data of the calculator page: the group and cursor range it works on, and the statistics of
    /// each used wave of that group over the range.
    /// </summary>
    public class CursorCalcDataModel
    {
        private IDataProvider dataProvider;
        private DisplaySetting displaySetting;
        private int groupNo;

        public long StartNo { get; private set; } = -1;
        public long EndNo { get; private set; } = -1;

        public void Setup(IDataProvider provider, DisplaySetting setting, int groupNo)
        {
            this.dataProvider = provider;
            this.displaySetting = setting;
            this.groupNo = groupNo;
        }

        public void UpdateStartEndNo(long cursorA, long cursorB)
        {
            this.StartNo = cursorA;
            this.EndNo = cursorB;
        }

        /// <summary>
        /// The chosen value of every used wave of the group between the cursors; empty when there
        /// is no data, no valid group or no range.
        /// </summary>
        public List<CursorCalcResultItem> ExecCursorCalc(CursorCalcType type)
        {
            var items = new List<CursorCalcResultItem>();
            if (dataProvider == null || dataProvider.Tags == null || displaySetting == null
                || groupNo < 0 || groupNo >= displaySetting.groups.Length || StartNo < 0 || EndNo < 0)
                return items;

            var statistics = new DataStatistics();
            statistics.Setup(0, dataProvider, groupNo, displaySetting);
            long processed = 0;
            StatisticResult result = statistics.GenerateStatisticResult(StartNo, EndNo, ref processed, 0, null, false);
            foreach (WaveStatistic wave in result.waves)
            {
                double value;
                switch (type)
                {
                    case CursorCalcType.Max: value = wave.max; break;
                    case CursorCalcType.Min: value = wave.min; break;
                    case CursorCalcType.PeakToPeak: value = wave.peakToPeak; break;
                    case CursorCalcType.RMS: value = wave.rms; break;
                    default: value = wave.average; break;
                }
                items.Add(new CursorCalcResultItem()
                {
                    Channel = string.IsNullOrEmpty(wave.tagComment) ? wave.tagNo : wave.tagComment,
                    Value = double.IsNaN(value) ? "" : value.ToString("F" + Math.Max(0, wave.decimalPoint)),
                    Unit = wave.unit,
                });
            }
            return items;
        }

        /// <summary>Runs ExecCursorCalc in the background and hands the type and result to done.</summary>
        public Task ExecCursorCalcAsync(CursorCalcType type, Action<CursorCalcType, List<CursorCalcResultItem>> done)
        {
            return Task.Run(() =>
            {
                var items = ExecCursorCalc(type);
                if (done != null)
                    done(type, items);
            });
        }
    }
}
