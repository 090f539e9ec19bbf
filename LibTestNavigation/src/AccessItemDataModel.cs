/*
 * Builds the children of an access-control folder. It clears both child lists, asks the test
 * service for the directories under this node's RefID in the item's language code, and wraps each
 * one by its Type: 11 becomes a users folder that carries the same User, and 13 a roles folder.
 * Directories of any other type stay in childNodes but get no child view model.
 */
using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class AccessItemDataModel : DirectoryItemDataModel
    {
        /// <summary>
        /// Handed on to every users-folder child; it defaults to null.
        /// </summary>
        private User user;

        public AccessItemDataModel(Node node = null, User user = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
            this.user = user;
        }

        protected override void LoadChildren()
        {
            // Clearing first keeps a repeated load from appending duplicates, since this override
            // does not run the base loader.
            childNodes.Clear();
            children.Clear();
            List<TestDirectory> dirList = null;
            ErrorCode errorcode = TestServiceExecutor.Execute((client) =>
            {
                client.GetDirectoryList(node.RefID, out dirList, lcid);
            });
            if (errorcode == ErrorCode.Success && dirList != null && dirList.Count > 0)
            {
                childNodes.AddRange(dirList);
                foreach (TestDirectory dir in dirList)
                {
                    if (dir.Type == 11)
                    {
                        children.Add(new UsersItemDataModel(dir, user, this, true, lcid));
                    }
                    else if (dir.Type == 13)
                    {
                        children.Add(new RolesItemDataModel(dir, this, true, lcid));
                    }
                }
            }
        }
    }
}
