/*
 * Holds one row of ten string cells, s01 to s10, and saves or loads it as a version byte followed
 * by the ten strings in the order MakeSList gives. The owning table calls StoreData and
 * RestoreData once per row, so both sides must agree on that count and order. The property setters
 * do not raise PropertyChanged; it fires only when a caller invokes OnPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// DORVOVIKTable 的一行，共 ColumnNum 个格子
    /// </summary>
    public class DORVOVIKRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Matches the ten s properties and the ten items in MakeSList; changing this value alone
        /// adds no cells.
        /// </summary>
        public const int ColumnNum = 10; // 每行的格子数量

        /// <summary>
        /// 存储当前新版本号，为了未来兼容
        /// </summary>
        private const byte LatestVersion = 0x00;

        public string s01 {get;set;} = "";
        public string s02 {get;set;} = "";
        public string s03 {get;set;} = "";
        public string s04 {get;set;} = "";
        public string s05 {get;set;} = "";
        public string s06 {get;set;} = "";
        public string s07 {get;set;} = "";
        public string s08 {get;set;} = "";
        public string s09 {get;set;} = "";
        public string s10 {get;set;} = "";

        public DORVOVIKRow() { }

        #region 保存与恢复到 BinaryWriter/Reader

        public void StoreData(BinaryWriter writer)
        {
            // The version byte comes first so RestoreData can choose a layout. With only 0x00
            // known, any other byte makes RestoreData read nothing more, which leaves the reader
            // just past that byte.
            writer.Write(LatestVersion);

            List<string> sList = MakeSList();
            for (int i = 0; i < sList.Count; ++i)
            {
                writer.Write(sList[i]);
            }
        }

        public void RestoreData(BinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version == 0x00)
            {
                List<string> sList = MakeSList();
                for (int i = 0; i < sList.Count; ++i)
                {
                    string sValue = reader.ReadString();
                    // The list from MakeSList supplies only the count of ten. Each index becomes a
                    // name through the D02 format, so i = 0 gives "s01" and i = 9 gives "s10".
                    DORVOVIKHelper.SetModelValue($"s{i+1:D02}", sValue, this);
                }
            }
        }

        #endregion 保存与恢复到 BinaryWriter/Reader

        /// <summary>
        /// Returns true as soon as one cell differs, and the loop stops there. A null row on either
        /// side yields false rather than counting as a change.
        /// </summary>
        public static bool MakeChangeHistory(DORVOVIKRow oldRow, DORVOVIKRow newRow)
        {
            bool bIsChanged = false;
            if (oldRow != null && newRow != null)
            {
                // 创建字符串数组，逐一比较判断
                List<string> oldSList = oldRow.MakeSList();
                List<string> newSList = newRow.MakeSList();
                for (int i = 0; i < oldSList.Count && i < newSList.Count && !bIsChanged; ++i)
                {
                    bIsChanged = oldSList[i] != newSList[i];
                }
            }
            return bIsChanged;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion INotifyPropertyChanged

        #region 工具类函数
        /// <summary>
        /// 把属性做成 字符串集合
        /// </summary>
        /// <returns></returns>
        private List<string> MakeSList()
        {
            return new List<string>()
            {
                s01, s02, s03, s04, s05, s06, s07, s08, s09, s10,
            };
        }
        #endregion 工具类函数
    }
}
