/*
 * Loads display settings from a JSON file under the application's Default folder into one shared
 * instance. The settings are a list of named groups, and each group holds DisplaySettingModel
 * items with three flags and an optional wiring type. The file is read once, when the static
 * instance is created on first use of the class.
 */
using Newtonsoft.Json;
using MelviRix.Osci;
using System;
using System.Collections.Generic;
using System.IO;
namespace MelviRix.Power.Base
{
    public class DisplaySettingGroup
    {
        public string Name;      
        public List<DisplaySettingModel> ItemsList;
        /// <summary>
        /// Starts with an empty item list, so a group built in code rather than from JSON can be
        /// added to right away.
        /// </summary>
        public DisplaySettingGroup()
        {
            ItemsList = new List<DisplaySettingModel>();
        }
    }
    public class DisplaySettingModel
    {
        public string Name;
        public bool IsIEC;
        public bool IsNormal;
        public bool IsUse;
        public WiringType? Type;
        /// <summary>
        /// The wiring type defaults to null when a caller leaves it out.
        /// </summary>
        public DisplaySettingModel(string name, bool isiec, bool isnormal, bool isuse, WiringType? type = null)
        {
            Name = name;
            IsIEC = isiec;
            IsNormal = isnormal;
            IsUse = isuse;
            Type = type;
        }
    }
    public class DefaultDisplaySetting
    {
        private static DefaultDisplaySetting _instance = new DefaultDisplaySetting();
        public static DefaultDisplaySetting Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Reads the energy file instead of the general one when CommonParams.IsENERGY is set. If
        /// the chosen file does not exist, GroupList becomes an empty list rather than null.
        /// </summary>
        private DefaultDisplaySetting()
        {
            string tmpPath = System.AppDomain.CurrentDomain.BaseDirectory + @"\Default\DisplaySetting.json";
            if (CommonParams.IsENERGY)
                tmpPath = System.AppDomain.CurrentDomain.BaseDirectory + @"\Default\EnergyDisplaySetting.json";

            if (File.Exists(tmpPath))
            {
                StreamReader sr = File.OpenText(tmpPath);
                string s = sr.ReadToEnd();
                GroupList = JsonConvert.DeserializeObject<List<DisplaySettingGroup>>(s);
            }
            else
            {
                GroupList = new List<DisplaySettingGroup>();
            }
        }
        public void Init()
        {
            
        }
        public List<DisplaySettingGroup> GroupList { get; set; }
    }
}
