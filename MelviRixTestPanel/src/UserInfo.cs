/*
 * Wraps a Node for display: Name comes from the node, FullName from the first loaded user with the
 * same name (null if none), UserType from the string resource whose id is the node's Type, and
 * ExtData only for User nodes.
 */
using System;
using System.Linq;
using MelviRix.Test.Base;


namespace MelviRix.Test.Panel
{
    public class UserInfo
    {
        

        public Node Node { get; set; }

        public string UserType { get { return TestServerDataModel.DataModel.GetStringRes((int)Node.Type); } }

        public string Name { get; set; }

        public string FullName { get; set; }

        public string ExtData { get; set; }


        public UserInfo(Node node)
        {
            Name = node.Name;
            FullName = TestServerDataModel.DataModel.UserList.Where(u => u.Name == node.Name).Select(u => u.FullName).FirstOrDefault();

            Node = node;

            if (node is User)
            {
                ExtData = ((User)node).ExtData;
            }
        }
    }
}
