/*
 * Persists a drift-analysis test setting as a binary blob in Setting.ExtSetting, and restores it
 * from that blob. The blob holds a version number, the two interval values, the formula flag, and
 * the metric and parameter lists as JSON strings. StoreExtData and RestoreExtData must write and
 * read these fields in the same order and with the same types. ResetStatusInfo returns the setting
 * and its metric items to a freshly created state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Test.Base;
using System;
using System.IO;
using System.Linq;

namespace MelviRix.Test.Logic
{
    public class DriftAnalysisTestSetting : TrendStatisticTestSetting
    {
        public double StatisticInterval { get; set; } = 1;
        public double RawFileSplitInterval { get; set; } = 600;
        public DriftAnalysisTestSetting() : base()
        {
        }

        public DriftAnalysisTestSetting(TestSetting setting) : base(setting)
        {
        }
        public DriftAnalysisTestSetting(JToken initData, byte[] ext) : base(initData, ext)
        {
        }

        override public void StoreExtData()
        {
            MemoryStream mStream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(mStream);
            
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
            // Format version marker. RestoreExtData reads the remaining fields only when it finds
            // 0, so any layout change needs a new number and a matching read branch.
            bw.Write(0);
            bw.Write(StatisticInterval);
            bw.Write(RawFileSplitInterval);

            bw.Write(HasFormula);

            // TypeNameHandling.All embeds type names in the JSON of both lists.
            bw.Write(JsonConvert.SerializeObject(dataSource, settings));

            bw.Write(JsonConvert.SerializeObject(paramSource, settings));

            // MemoryStream.ToArray still returns the written bytes after Close.
            mStream.Close();
            Setting.ExtSetting = mStream.ToArray();
        }

        override public void RestoreExtData()
        {
            // A null blob leaves every property at its current value.
            if (Setting.ExtSetting != null)
            {
                MemoryStream mStream = new MemoryStream(Setting.ExtSetting);
                BinaryReader br = new BinaryReader(mStream);

                int version = br.ReadInt32();
                // For any other version the reader skips all fields, so the defaults of 1 and 600
                // stay in place.
                if (version == 0)
                {
                    StatisticInterval = br.ReadDouble();
                    RawFileSplitInterval = br.ReadDouble();

                    HasFormula = br.ReadBoolean();

                    dataSource = SerializerHelper.DeserializeParamList<TestMetricItem>(br.ReadString());
                    paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(br.ReadString());
                }
                br.Close();
                mStream.Close();
            }
        }

        override public void ResetStatusInfo()
        {
            Setting.Status = TestRunStatus.Created;
            Setting.Confirmor = "";
            Setting.CreateTime = DateTime.Now;
            Setting.UpdateTime = DateTime.Now;
            Setting.StartTime = DateTime.MinValue;
            Setting.EndTime = DateTime.MinValue;
            Setting.Ext02 = "";
            Setting.Ext03 = "";
            // Clears each metric's measured value and result and re-enables it, so a rerun starts
            // with no results.
            foreach (TestMetricItem item in dataSource)
            {
                item.MeasureValue = string.Empty;
                item.IsEnabled = true;
                item.TestResult = "";
            }
        }
    }
}
