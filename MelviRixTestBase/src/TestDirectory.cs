/*
 * A Node for a directory with a comment, plus a way to copy it with its ID reset to -1.
 */
using System;

namespace MelviRix.Test.Base
{
    public class TestDirectory : Node
    {
        public string Comment { get; set; }

        public TestDirectory()
        {
            Comment = "";
        }

        /// <summary>
        /// 克隆目录
        /// </summary>
        /// <returns></returns>
        public TestDirectory CloneDirectory()
        {
            // Only names, type, parent link, owner and comment are copied; CreateTime, UpdateTime,
            // OrderNo and RefID keep the new object's defaults.
            TestDirectory dir = new TestDirectory()
            {
                ID = -1,
                Name = this.Name,
                DisplayName = this.DisplayName,
                Type = this.Type,
                ParentID = this.ParentID,
                ParentType = this.ParentType,
                OwnerID = this.OwnerID,
                Comment = this.Comment
            };
            // User IDs go into the clone's own list, so later access changes on either directory
            // do not affect the other.
            this.AccessableUserIDs.ForEach((id) =>
            {
                dir.AccessableUserIDs.Add(id);
            });
            return dir;
        }
    }
}
