/*
 * Folder of users. After the directory loader runs, it fetches the full user list and drops the
 * entry whose ID is User.AllUserID. When the stored User holds ManagePermission, it also drops the
 * first admin, then appends the remaining users as user leaves.
 */
using System.Collections.ObjectModel;
using System.Linq;

using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class UsersItemDataModel : DirectoryItemDataModel
    {
        private User user;

        public UsersItemDataModel(Node node = null, User user = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
            this.user = user;
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            ObservableCollection<User> userList = null;
            TestServiceExecutor.Execute((client) =>
            {
                client.GetUserList(out userList);
            });

            if (userList != null)
            {
                userList.Remove(userList.Where(u => u.ID == User.AllUserID).First());
                // Only the first user with IsAdmin set is removed; any further admins stay in the
                // list.
                if (user != null && user.IsPermitted(PermissionType.ManagePermission))
                    userList.Remove(userList.Where(u => u.IsAdmin == true).First());
            }

            if (userList != null && userList.Count > 0)
            {
                childNodes.AddRange(userList);
                foreach (Node user in userList)
                {
                    children.Add(new UserItemDataModel(user, this));
                }
            }
        }
    }
}
