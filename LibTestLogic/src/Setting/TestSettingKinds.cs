using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using MelviRix.Osci;
using MelviRix.Test.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Trend test with an oscilloscope (high-speed) part; its statistics are those of the trend
    /// test. ExtSetting holds version 0, the trend test's HasFormula and lists, then the
    /// oscilloscope setting (Device) as JSON, empty while there is none.
    /// </summary>
    public class TrendWaveStatisticTestSetting : TrendStatisticTestSetting
    {
        /// <summary>The oscilloscope's acquisition setting and channels; null until one is set up.</summary>
        public OsciDevice Device { get; set; }

        public TrendWaveStatisticTestSetting() : base() { }
        public TrendWaveStatisticTestSetting(TestSetting setting) : base(setting) { }
        public TrendWaveStatisticTestSetting(JToken initData, byte[] ext) : base(initData, ext) { }

        public override void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(0);
            WriteLists(bw);
            bw.Write(Device == null ? "" : JsonConvert.SerializeObject(Device));
            ms.Close();
            Setting.ExtSetting = ms.ToArray();
        }

        public override void RestoreExtData()
        {
            if (Setting.ExtSetting != null)
            {
                BinaryReader br = new BinaryReader(new MemoryStream(Setting.ExtSetting));
                if (br.ReadInt32() == 0)
                {
                    ReadLists(br);
                    Device = null;
                    // A setting stored as a plain trend test ends after its lists.
                    if (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        string json = br.ReadString();
                        if (json.Length > 0)
                        {
                            OsciDevice device = new OsciDevice();
                            if (device.Parse(Encoding.UTF8.GetBytes(json)))
                            {
                                Device = device;
                            }
                        }
                    }
                }
                br.Close();
            }
        }
    }

    /// <summary>Test that records at low and at high speed in turn.</summary>
    public class MultiIntervalTestSetting : TrendWaveStatisticTestSetting
    {
        public MultiIntervalTestSetting() : base() { }
        public MultiIntervalTestSetting(TestSetting setting) : base(setting) { }
        public MultiIntervalTestSetting(JToken initData, byte[] ext) : base(initData, ext) { }
    }

    /// <summary>Data acquisition from a high-speed data file (offline), judged by metrics like the trend test.</summary>
    public class HighSpeedOfflineManualTestSetting : TrendStatisticTestSetting
    {
        public HighSpeedOfflineManualTestSetting() : base() { }
        public HighSpeedOfflineManualTestSetting(TestSetting setting) : base(setting) { }
        public HighSpeedOfflineManualTestSetting(JToken initData, byte[] ext) : base(initData, ext) { }
    }

    /// <summary>
    /// Trend test with a second (dual) sampling interval in seconds; ExtSetting holds version 0,
    /// DualInterval, then the trend test's HasFormula and lists.
    /// </summary>
    public class DualIntervalTestSetting : TrendStatisticTestSetting
    {
        public double DualInterval { get; set; } = 1;

        public DualIntervalTestSetting() : base() { }
        public DualIntervalTestSetting(TestSetting setting) : base(setting) { }
        /// <summary>From the catalogue's initial data, with the dual trend's group beside the main one, as 036's editor creates it.</summary>
        public DualIntervalTestSetting(JToken initData, byte[] ext) : base(initData, ext)
        {
            Setting.Groups.Add(new TestGroupSetting());
        }

        public override void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(0);
            bw.Write(DualInterval);
            WriteLists(bw);
            ms.Close();
            Setting.ExtSetting = ms.ToArray();
        }

        public override void RestoreExtData()
        {
            if (Setting.ExtSetting != null)
            {
                BinaryReader br = new BinaryReader(new MemoryStream(Setting.ExtSetting));
                if (br.ReadInt32() == 0)
                {
                    DualInterval = br.ReadDouble();
                    ReadLists(br);
                }
                br.Close();
            }
        }
    }

    /// <summary>Project of temperature-rise tests; it keeps no data of its own.</summary>
    public class TempUpProjectSetting : TestSettingBase
    {
        public TempUpProjectSetting() : base() { }
        public TempUpProjectSetting(TestSetting setting) : base(setting) { }
        public TempUpProjectSetting(JToken initData, byte[] ext) : base(initData, ext) { }

        public override void StoreExtData()
        {
            Setting.ExtSetting = null;
        }

        public override void RestoreExtData()
        {
        }
    }

    /// <summary>One field of a project's form: its label, default value, row order and whether it shows.</summary>
    public class ProjectParamItem
    {
        public string ParamName { get; set; } = "";
        public string ParamValue { get; set; } = "";
        public int ParamOrder { get; set; }
        public bool ParamVisible { get; set; } = true;
    }

    /// <summary>One checked item of a manual test: the standard it is checked against and the measured value.</summary>
    public class ManualTestDataItem
    {
        public string TestStandardValue { get; set; } = "";
        public string TestMeasuredValue { get; set; } = "";
        public string TestResult { get; set; } = "";
    }

    /// <summary>The ten free parameters of a manual test record.</summary>
    public class ParamData
    {
        public string Param01 { get; set; } = "";
        public string Param02 { get; set; } = "";
        public string Param03 { get; set; } = "";
        public string Param04 { get; set; } = "";
        public string Param05 { get; set; } = "";
        public string Param06 { get; set; } = "";
        public string Param07 { get; set; } = "";
        public string Param08 { get; set; } = "";
        public string Param09 { get; set; } = "";
        public string Param10 { get; set; } = "";
    }

    /// <summary>Manual test: checked items entered by hand; ExtSetting holds version 0 and the items as JSON.</summary>
    public class ManualTestSetting : TestSettingBase
    {
        public ObservableCollection<ManualTestDataItem> dataSource { get; set; } = new ObservableCollection<ManualTestDataItem>();

        public ManualTestSetting() : base() { }
        public ManualTestSetting(TestSetting setting) : base(setting) { }
        public ManualTestSetting(JToken initData, byte[] ext) : base(initData, ext) { }

        protected ObservableCollection<ManualTestDataItem> DeserializeParam(string json)
        {
            return SerializerHelper.DeserializeParamList<ManualTestDataItem>(json);
        }

        public override void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(0);
            bw.Write(JsonConvert.SerializeObject(dataSource));
            ms.Close();
            Setting.ExtSetting = ms.ToArray();
        }

        public override void RestoreExtData()
        {
            if (Setting.ExtSetting != null)
            {
                BinaryReader br = new BinaryReader(new MemoryStream(Setting.ExtSetting));
                if (br.ReadInt32() == 0)
                {
                    dataSource = DeserializeParam(br.ReadString());
                }
                br.Close();
            }
        }
    }

    /// <summary>
    /// Project of statistic tests: a sample level and its parameter table, which every test of the
    /// project receives. ExtSetting holds version 0, SampleLevel and the table as JSON.
    /// </summary>
    public class StatisticProjectSetting : TestSettingBase
    {
        public int SampleLevel { get; set; }
        public ObservableCollection<TestParamItem> paramSource { get; set; } = new ObservableCollection<TestParamItem>();

        public StatisticProjectSetting() : base() { }
        public StatisticProjectSetting(TestSetting setting) : base(setting) { }
        public StatisticProjectSetting(JToken initData, byte[] ext) : base(initData, ext) { }

        public override void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(0);
            bw.Write(SampleLevel);
            bw.Write(JsonConvert.SerializeObject(paramSource));
            ms.Close();
            Setting.ExtSetting = ms.ToArray();
        }

        public override void RestoreExtData()
        {
            if (Setting.ExtSetting != null)
            {
                BinaryReader br = new BinaryReader(new MemoryStream(Setting.ExtSetting));
                if (br.ReadInt32() == 0)
                {
                    SampleLevel = br.ReadInt32();
                    paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(br.ReadString());
                }
                br.Close();
            }
        }
    }
}
