/*
 * Folder of roles. After the directory loader has added its children, it fetches every role from
 * the service in this item's language code and appends each one as a role leaf.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class RolesItemDataModel : DirectoryItemDataModel
    {
        public RolesItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            ObservableCollection<Role> roleList = null;
            TestServiceExecutor.Execute((client) =>
            {
                client.GetRoleList(out roleList, lcid);
            });

            // The role request takes no parent node, so the result does not depend on this node's
            // RefID.
            if (roleList != null && roleList.Count > 0)
            {
                childNodes.AddRange(roleList);
                foreach (Node role in roleList)
                {
                    children.Add(new RoleItemDataModel(role, this));
                }
            }
        }
    }
}
