using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>Channels of one group (indexes into the group's channels) that play a role: ambient or judged.</summary>
    public class GroupAmbientSetting
    {
        /// <summary>
        /// Indexes are local to the group and are stored as Int16.
        /// </summary>
        public List<short> TagIndexList { get; set; } = new List<short>();
    }

    /// <summary>
    /// Temperature-rise test: a stop condition, an optional base temperature and, per channel group,
    /// its ambient channels and its judged channels. A new setting has four groups. ExtSetting
    /// holds version 0, the stop condition (ID, type, name, criterion, description, its stored
    /// parameters), UseBaseTemperature, BaseTemperature, then per group the ambient and judged
    /// channel indexes.
    /// </summary>
    public class TempUpTestSetting : TestSettingBase
    {
        public const int DefaultGroupNum = 4;

        public ConditionSetting StopCondition { get; set; } = new ConditionSetting();
        public bool UseBaseTemperature { get; set; }
        public double BaseTemperature { get; set; }
        public ObservableCollection<GroupAmbientSetting> GroupAmbients { get; set; } = new ObservableCollection<GroupAmbientSetting>();
        public ObservableCollection<GroupAmbientSetting> GroupJudgeChs { get; set; } = new ObservableCollection<GroupAmbientSetting>();

        public TempUpTestSetting() : base()
        {
            // The three lists grow together, so index g in each refers to the same group.
            for (int i = 0; i < DefaultGroupNum; i++)
            {
                Setting.Groups.Add(new TestGroupSetting());
                GroupAmbients.Add(new GroupAmbientSetting());
                GroupJudgeChs.Add(new GroupAmbientSetting());
            }
        }

        /// <summary>
        /// No groups are added here. The two group lists stay empty until RestoreExtData fills
        /// them.
        /// </summary>
        public TempUpTestSetting(TestSetting setting) : base(setting)
        {
        }

        /// <summary>
        /// From the catalogue's initial data: "停止条件" with "类型" (a ConditionType name) and
        /// "运行时间" (minutes), and "基准温度" (a base temperature, which then is used).
        /// </summary>
        public TempUpTestSetting(JToken initData, byte[] ext) : this()
        {
            // With no initData, the constructor defaults remain.
            JToken stop = initData == null ? null : initData["停止条件"];
            if (stop != null)
            {
                // Enum.Parse throws when "类型" is missing or is not a ConditionType name.
                StopCondition.Type = (ConditionType)Enum.Parse(typeof(ConditionType), (string)stop["类型"]);
                if (stop["运行时间"] != null)
                {
                    // Example: 90 gives 1 h 30 min.
                    StopCondition.RunTime = TimeSpan.FromMinutes((double)stop["运行时间"]);
                }
            }
            JToken baseTemperature = initData == null ? null : initData["基准温度"];
            if (baseTemperature != null)
            {
                // The key being present is enough to switch the base temperature on.
                UseBaseTemperature = true;
                BaseTemperature = (double)baseTemperature;
            }
        }

        public override void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            // Version 0 goes first; RestoreExtData reads nothing else when the version differs.
            bw.Write(0);
            bw.Write(StopCondition.ID);
            bw.Write((int)StopCondition.Type);
            // Null strings are stored as "" and come back as "".
            bw.Write(StopCondition.Name ?? "");
            bw.Write(StopCondition.ReferCriterion ?? "");
            bw.Write(StopCondition.Description ?? "");
            byte[] condition = StopCondition.StoreData();
            // The length prefix lets RestoreExtData read exactly the condition's bytes.
            bw.Write(condition.Length);
            bw.Write(condition);
            bw.Write(UseBaseTemperature);
            bw.Write(BaseTemperature);
            // The group count follows GroupAmbients. A shorter judged list is padded with empty
            // lists, and judged groups beyond that count are not stored.
            bw.Write(GroupAmbients.Count);
            for (int i = 0; i < GroupAmbients.Count; i++)
            {
                WriteIndexes(bw, GroupAmbients[i].TagIndexList);
                WriteIndexes(bw, i < GroupJudgeChs.Count ? GroupJudgeChs[i].TagIndexList : new List<short>());
            }
            ms.Close();
            // MemoryStream.ToArray still returns the contents after Close.
            Setting.ExtSetting = ms.ToArray();
        }

        /// <summary>Reads the version-0 layout; another version leaves the current values.</summary>
        public override void RestoreExtData()
        {
            if (Setting.ExtSetting == null)
            {
                return;
            }
            BinaryReader br = new BinaryReader(new MemoryStream(Setting.ExtSetting));
            // Any other version leaves every value, including the groups, as it was.
            if (br.ReadInt32() == 0)
            {
                StopCondition = new ConditionSetting();
                StopCondition.ID = br.ReadInt64();
                StopCondition.Type = (ConditionType)br.ReadInt32();
                StopCondition.Name = br.ReadString();
                StopCondition.ReferCriterion = br.ReadString();
                StopCondition.Description = br.ReadString();
                // Truncated data makes BinaryReader throw, and the fields read before that stay
                // changed.
                StopCondition.RestoreData(br.ReadBytes(br.ReadInt32()));
                UseBaseTemperature = br.ReadBoolean();
                BaseTemperature = br.ReadDouble();
                int groupNum = br.ReadInt32();
                // The collections are replaced, not cleared, so anything holding the old ones
                // keeps the old contents.
                GroupAmbients = new ObservableCollection<GroupAmbientSetting>();
                GroupJudgeChs = new ObservableCollection<GroupAmbientSetting>();
                for (int i = 0; i < groupNum; i++)
                {
                    GroupAmbients.Add(new GroupAmbientSetting() { TagIndexList = ReadIndexes(br) });
                    GroupJudgeChs.Add(new GroupAmbientSetting() { TagIndexList = ReadIndexes(br) });
                }
            }
            br.Close();
        }

        private static void WriteIndexes(BinaryWriter bw, List<short> indexes)
        {
            bw.Write(indexes.Count);
            foreach (short index in indexes)
            {
                bw.Write(index);
            }
        }

        private static List<short> ReadIndexes(BinaryReader br)
        {
            // The count comes first, matching WriteIndexes.
            int count = br.ReadInt32();
            List<short> indexes = new List<short>(count);
            for (int i = 0; i < count; i++)
            {
                indexes.Add(br.ReadInt16());
            }
            return indexes;
        }
    }
}
