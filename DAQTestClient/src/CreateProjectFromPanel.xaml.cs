/*
 * Lets the user pick a project in a navigator tree rooted at the current user's home, opened down
 * to a given directory node. On load, the navigator's data model is updated for each ancestor of
 * that node from the top down, then for the node itself with true passed. Navigator selection
 * changes are forwarded through SelectedNodeChanged. The Get methods return the selected node's ID
 * or name only when it is a project, and -1 or an empty string otherwise.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Navigation;
using MelviRix.TestServer;
using MelviRix.Message;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace IxvoTro
{
    /// <summary>
    /// CreateProjectFromPanel.xaml 的交互逻辑
    /// </summary>
    public partial class CreateProjectFromPanel : UserControl
    {
        private Node dirNode = null;

        public CreateProjectFromPanel(Node dirNode)
        {
            this.dirNode = dirNode;

            InitializeComponent();

            this.DataContext = this;
        }

        /// <summary>
        /// Raised with the newly selected node as sender and null event args.
        /// </summary>
        public EventHandler SelectedNodeChanged = null;

        public long GetSelectedProjectID()
        {
            long id = -1;
            if (this.navigator.SelectedItem != null
                && (this.navigator.SelectedItem.Node.Type == (long)NodeType.Project
                ))
            {
                id = this.navigator.SelectedItem.Node.ID;
            }
            return id;
        }

        public string GetSelectedProjectName()
        {
            string name = "";
            if (this.navigator.SelectedItem != null
                && (this.navigator.SelectedItem.Node.Type == (long)NodeType.Project
                ))
            {
                name = this.navigator.SelectedItem.Node.Name;
            }
            return name;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RootItemDataModel rootNode = new TestRootItemDataModel("home", TestServerDataModel.DataModel.CurrentUser);
            this.navigator.Root = rootNode;

            this.UnfoldTraversalNode(this.dirNode);

            this.navigator.UpdateDataModel(this.dirNode.Type, this.dirNode.ID, true, TestServerDataModel.DataModel.HostName);

            this.navigator.SelectedNodeChanged += delegate(Node node, List<Node> subNodes, Node preSelectedNode)
            {
                if (this.SelectedNodeChanged != null)
                {
                    this.SelectedNodeChanged(node, null);
                }
            };
        }

        /// <summary>
        /// Walks up from node by fetching each parent directory by ParentID and pushing it. The
        /// walk stops at a Root node or at the first failed or empty lookup. Popping the stack then
        /// updates the navigator from the top-most ancestor down to the direct parent; node itself
        /// is never pushed.
        /// </summary>
        private void UnfoldTraversalNode(Node node)
        {
            Stack<Node> stack = new Stack<Node>();
            while (node.Type != (long)MelviRix.Test.Base.NodeType.Root)
            {
                TestDirectory dir = null;
                if (TestServiceExecutor.Execute(delegate(TestServiceClient client)
                {
                    client.GetDirectoryByNodeID(node.ParentID, ref dir);
                }) != ErrorCode.SUCCESS || dir == null)
                    break;

                node = dir;
                stack.Push(node);
            }

            while (stack.Count != 0)
            {
                Node n = stack.Pop();
                this.navigator.UpdateDataModel(n.Type, n.ID, false, "Home");
            }
        }
    }
}
