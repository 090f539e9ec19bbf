/*
 * Holds name and integer pairs, such as the entries of a drop-down list, and looks up either side
 * from the other. Items keep insertion order, and AddItem does not reject repeats.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 用于在UI上下拉菜单显示的表格,如通道类型，tagNo与value（int）的对照表
    /// </summary>
    public class NameValueItem
    {
        public NameValueItem(string name, int value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; set; }
        public int Value { get; set; }
    }
    public class NameValueTable
    {
        public string TableName { get; private set; }

        public List<NameValueItem> ItemList { get; private set; }

        public NameValueTable(string tableName = "table")
        {
            ItemList = new List<NameValueItem>();
            TableName = tableName;
        }

        public void AddItem(string name, int value)
        {
            NameValueItem newItem = new NameValueItem(name, value);
            ItemList.Add(newItem);
        }

        public string GetName(int value)
        {
            string findName = "";
            // SingleOrDefault throws InvalidOperationException if two items share the value; no
            // match gives an empty string.
            var match = ItemList.Where(d => d.Value == value).SingleOrDefault();
            if (match != null)
            {
                findName = match.Name;
            }
            return findName;
        }

        public int GetValue(string name)
        {
            // A missing name returns 0, the same result as an item whose value really is 0; a name
            // held twice throws as in GetName.
            int findValue = 0;
            var match = ItemList.Where(d => d.Name == name).SingleOrDefault();
            if (match != null)
            {
                findValue = match.Value;
            }
            return findValue;
        }
    }
}
