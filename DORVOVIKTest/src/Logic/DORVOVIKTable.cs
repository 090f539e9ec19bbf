/*
 * Holds a named list of DORVOVIKRow items and produces its report data, binary persistence and
 * change detection. StoreData writes a version byte, the name and the row count, then lets each
 * row write itself; RestoreData reads that layout back and appends new rows. MakeChangeHistory
 * reports only whether rows were added, removed or edited, and records this in Changed on the new
 * table.
 */
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.IO;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// CVC表的数据Model
    /// </summary>
    public class DORVOVIKTable
    {
        /// <summary>
        /// 存储当前新版本号，为了未来兼容
        /// </summary>
        private const byte LatestVersion = 0x00;

        // 有几行
        public ObservableCollection<DORVOVIKRow> RowItemList { get; set; } = null;
        public string Name { get; set; } = "";   // 表名
        /// <summary>
        /// Set by MakeChangeHistory when a difference is found, and cleared when it runs with
        /// confirm.
        /// </summary>
        public bool Changed { get; set; }   // 有变更

        public DORVOVIKTable(string name="")
        {
            this.Name = name;
            RowItemList = new ObservableCollection<DORVOVIKRow>();
            Changed = false;
        }

        #region 生成报表数据 或 保存与恢复 或 变更记录
        /// <summary>
        /// Stores under the normalized table name an array holding one inner array of the ten cell
        /// strings per row, in row order. An empty table yields an empty array. The method always
        /// returns true.
        /// </summary>
        public bool MakeReportData(JToken obj)
        {
            string name = DORVOVIKHelper.MakeReportNormalizeName(this.Name);
            JArray array = new JArray();
            obj[name] = array;
            for (int i = 0; i < RowItemList.Count; ++i)
            {
                DORVOVIKRow row = RowItemList[i];
                JArray value = new JArray();
                value.Add(row.s01);
                value.Add(row.s02);
                value.Add(row.s03);
                value.Add(row.s04);
                value.Add(row.s05);
                value.Add(row.s06);
                value.Add(row.s07);
                value.Add(row.s08);
                value.Add(row.s09);
                value.Add(row.s10);
                array.Add(value);
            }
            return true;
        }

        public void StoreData(BinaryWriter writer)
        {
            writer.Write(LatestVersion);

            writer.Write(this.Name);

            // 保存表格数据
            writer.Write(this.RowItemList.Count);
            for (int i = 0; i < RowItemList.Count; ++i)
            {
                RowItemList[i].StoreData(writer);
            }
        }

        /// <summary>
        /// Appends to RowItemList without clearing it, so restored rows follow any rows already
        /// present. Any version other than 0x00 consumes only the version byte.
        /// </summary>
        public void RestoreData(BinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version == 0x00)
            {
                this.Name = reader.ReadString();
                // 表格数据
                int rows = reader.ReadInt32();
                for (int row = 0; row < rows; ++row)
                {
                    DORVOVIKRow rowItem = new DORVOVIKRow();
                    rowItem.RestoreData(reader);
                    RowItemList.Add(rowItem);
                }
            }
        }

        /// <summary>
        /// Checks row counts first: fewer rows means deleted, more means added. Only when the
        /// counts are equal are rows compared pairwise, stopping at the first changed row. The
        /// message names oldTable.Name and ends with CRLF. With confirm true, Changed ends up false
        /// even after a change is found.
        /// </summary>
        public static string MakeChangeHistory(DORVOVIKTable oldTable, DORVOVIKTable newTable, bool confirm)
        {
            string msg = "";
            if (oldTable != null && newTable != null)
            {
                string epsteric = "将[{0}]{1}";
                if (oldTable.RowItemList.Count > newTable.RowItemList.Count)
                {
                    msg = string.Format(epsteric, oldTable.Name, "删除行");
                    newTable.Changed = true;
                }
                else if (oldTable.RowItemList.Count < newTable.RowItemList.Count)
                {
                    msg = string.Format(epsteric, oldTable.Name, "增加行");
                    newTable.Changed = true;
                }
                else
                {
                    bool changedRow = false;
                    for (int i = 0; i < oldTable.RowItemList.Count && !changedRow; ++i)
                    {
                        changedRow = DORVOVIKRow.MakeChangeHistory(oldTable.RowItemList[i], newTable.RowItemList[i]);
                    }
                    if (changedRow)
                    {
                        msg = string.Format(epsteric, oldTable.Name, "变更行");
                        newTable.Changed = true;
                    }
                }
                if (confirm) newTable.Changed = false;
            }
            if (msg.Length > 0) msg += "\r\n";
            return msg;
        }
        #endregion 生成报表数据 或 保存与恢复 或 变更记录
    }
}
