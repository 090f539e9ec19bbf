/*
 * Common base for records linked to a parent by ID and type, with names, times, owner, ordering,
 * the users with access and a link to outside data.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
    public class Node
    {
        public long ID { get; set; }
        public long Type { get; set; }
        public long ParentID { get; set; }
        public long ParentType { get; set; }
        /// <summary>
        /// 显示名称，initName是节点ID值的字符串形式，displayName是用户GUI显示的名称
        /// </summary>
        public string DisplayName { get; set; }
        public string Name { get; set; }
       
        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public long OwnerID { get; set; }
        public long OrderNo { get; set; }

        public List<long> AccessableUserIDs { get; set; }
        /// <summary>
        /// 对应外部数据，比如对应项目树中的瞬态文件
        /// </summary>
        public long RefID { get; set; }

        public Node()
        {
            // IDs and the parent link start at -1 and times at DateTime.MinValue; OwnerID is not
            // set and stays 0.
            ID = -1;
            Type = 0;
            ParentID = -1;
            ParentType = 0;
            DisplayName = "";
            Name = "";
            CreateTime = DateTime.MinValue;
            UpdateTime = DateTime.MinValue;
            OrderNo = 0;
            // The access list starts empty rather than null, so callers such as CloneDirectory can
            // add to it at once.
            AccessableUserIDs = new List<long>();
            RefID = -1;
        }
    }
}
