using System;
using System.IO;

namespace MelviRix.Test.Condition
{
    /// <summary>
    /// A stop condition: the named entries of the server's condition list (033 DBCondition) and a
    /// temperature-rise test's own stop condition. ID, Type, Name, ReferCriterion and Description
    /// are stored in their own columns; the rest goes through StoreData/RestoreData.
    /// </summary>
    public class ConditionSetting
    {
        public long ID { get; set; }
        public ConditionType Type { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The standard the condition follows.
        /// </summary>
        public string ReferCriterion { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Text describing the parameters, shown with the condition.
        /// </summary>
        public string Parameter { get; set; }

        /// <summary>
        /// Criterion: the values do not rise any more.
        /// </summary>
        public bool WithoutTempUp { get; set; }
        /// <summary>
        /// Criterion: the values show no obvious change.
        /// </summary>
        public bool WithoutObviousChange { get; set; }
        /// <summary>
        /// Criterion: the values differ by less than ValueLimit.
        /// </summary>
        public bool HasValueDiff { get; set; }
        public double ValueLimit { get; set; }
        /// <summary>
        /// When the condition is met, only notify instead of stopping the test.
        /// </summary>
        public bool OnlyNotified { get; set; }

        public TimeSpan RunTime { get; set; }
        public int SampleDataNum { get; set; }
        /// <summary>
        /// Seconds between the samples compared.
        /// </summary>
        public int SampleDataInterval { get; set; }
        /// <summary>
        /// Percent of the elapsed time that the compared samples span (RUN_WITHOUT_TIME_LIMIT).
        /// </summary>
        public int SampleTimePercent { get; set; }

        /// <summary>
        /// The defaults are those of a new condition in the client's condition panel.
        /// </summary>
        public ConditionSetting()
        {
            ID = -1;
            Type = ConditionType.Manual;
            Name = "";
            ReferCriterion = "";
            Description = "";
            Parameter = "";
            WithoutTempUp = true;
            WithoutObviousChange = false;
            HasValueDiff = false;
            ValueLimit = 1;
            OnlyNotified = false;
            RunTime = new TimeSpan(4, 0, 0);
            SampleDataNum = 3;
            SampleDataInterval = 900;
            SampleTimePercent = 20;
        }

        /// <summary>
        /// The parameters as stored in the condition column: a version int, then each field.
        /// </summary>
        public byte[] StoreData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(0);    // version
            bw.Write(Parameter ?? "");
            bw.Write(WithoutTempUp);
            bw.Write(WithoutObviousChange);
            bw.Write(HasValueDiff);
            bw.Write(ValueLimit);
            bw.Write(OnlyNotified);
            bw.Write(RunTime.Ticks);
            bw.Write(SampleDataNum);
            bw.Write(SampleDataInterval);
            bw.Write(SampleTimePercent);
            bw.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Reads what StoreData wrote. Null, empty data or an unknown version leaves the defaults.
        /// </summary>
        public void RestoreData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            BinaryReader br = new BinaryReader(new MemoryStream(data));
            int version = br.ReadInt32();
            if (version == 0)
            {
                Parameter = br.ReadString();
                WithoutTempUp = br.ReadBoolean();
                WithoutObviousChange = br.ReadBoolean();
                HasValueDiff = br.ReadBoolean();
                ValueLimit = br.ReadDouble();
                OnlyNotified = br.ReadBoolean();
                RunTime = new TimeSpan(br.ReadInt64());
                SampleDataNum = br.ReadInt32();
                SampleDataInterval = br.ReadInt32();
                SampleTimePercent = br.ReadInt32();
            }
        }
    }
}
