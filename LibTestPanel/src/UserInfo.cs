/*
 * Wraps a node for display in the user list, adding the full name, the localized type text and an
 * icon chosen by online state.
 */
using MelviRix.Test.Base;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 使用者列表的顯示資訊。
    /// </summary>
    public class UserInfo
    {
        private IServerDataModel serverDataModel;

        public Node Node { get; set; }

        public string UserType
        {
            get
            {
                // Resolved on every read from the server's string resources, using the node type
                // as the key and the system LCID.
                return serverDataModel.GetStringRes((int)Node.Type, SystemSetting.Setting.GetSystemLCID());
            }
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public string ExtData { get; set; }

        public ImageSource NodeImage
        {
            get
            {
                // Online means ExtData contains the case-sensitive substring "Online"; a null
                // ExtData counts as offline.
                bool isOnline = ExtData != null && ExtData.Contains("Online");
                string key = isOnline ? "user_online_16" : "user_16";

                // Expects the first merged application resource dictionary to hold ImageBrush
                // entries under both keys.
                return ((ImageBrush)Application.Current.Resources.MergedDictionaries[0][key]).ImageSource;
            }
        }

        public UserInfo(IServerDataModel serverDataModel, Node node)
        {
            this.serverDataModel = serverDataModel;
            Name = node.Name;
            // Takes the full name of the first server user whose Name matches this node's name, or
            // null when none matches.
            FullName = serverDataModel.UserList.Where(u => u.Name == node.Name).Select(u => u.FullName).FirstOrDefault();
            Node = node;

            if (node is User)
            {
                // ExtData is filled only for User nodes; other nodes leave it null, so they show
                // the offline icon.
                ExtData = (node as User).ExtData;
            }
        }
    }
}
