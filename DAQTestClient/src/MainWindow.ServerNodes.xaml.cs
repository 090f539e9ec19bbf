/*
 * Part of the main window that talks to the test server: each method hands a lambda to
 * TestServiceExecutor.Execute, which supplies a TestServiceClient for the calls. The node methods
 * reorder siblings by passing OrderNo values along between them, or move a node under a new parent
 * and place it after that parent's existing children. LoadNode fetches the node whose id is kept
 * in the app settings and hands it to OnSelectNode. CreateProject runs a dialog, then saves a new
 * project setting and a copy of the chosen project's setting placed beneath it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;

using CustomDialog = CustomWindow.CustomDialog;
using CustomWindow;
using MelviRix.Test.Base;
using MelviRix.Test.Panel;
using MelviRix.Test.Navigation;
using MelviRix.Message;
using MelviRix.TestServer;
using MelviRix.Test.Editor;
using MelviRix.Test.Condition;

namespace IxvoTro
{
	/// <summary>

	/// Interaction logic for MainWindow.xaml

	/// </summary>

    public partial class MainWindow : EssentialWindow, IBusyIndicator
    {
        #region Init
        static double minNavigtorWidth = 200;
        static double navigatorWidth = 200;

        /// <summary>
        /// Any event wired here leads to OnTestServerFatalError; sender and arguments are ignored.
        /// </summary>
        private void en(object a, EventArgs b) { OnTestServerFatalError(); }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto )]
        public class MONITORINFO
        {
            /// <summary>
            /// Preset to the marshalled size of this class, as Win32 monitor-info calls expect in
            /// cbSize.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor = new RECT();
            public RECT rcWork = new RECT();
            public int dwFlags = 0;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 0)] 
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
            public static readonly RECT Empty = new RECT();
            /// <summary>
            /// Width is always non-negative (left 10, right 4 gives 6), while Height keeps its sign
            /// (top 10, bottom 4 gives -6).
            /// </summary>
            public int Width { get {return Math.Abs(right - left);} }
            public int Height {get {return bottom - top;}}
        }
        #endregion

        /// <summary>
        /// Predicate matching a TestNode with the same ID as activeNode, so activeNode must be set
        /// when it runs.
        /// </summary>
        private bool ev(TestNode t) { return t.ID == activeNode.ID; }
        #region Menu

        private void GetRunningTestLists()
		{
			List<TestNode> testList = null;
			TestServiceExecutor.Execute((TestServiceClient client) => {
				client.GetRunningTestList(ref testList);
			});
		}
        #endregion //Menu

        #region Update Data
		private void GetServerStatus()
		{
			ServerStatus status = new ServerStatus();
			TestServiceExecutor.Execute((TestServiceClient client) => {
				client.GetServerStatus(ref status);
			});
		}

        private ErrorCode MoveNode(MelviRix.Test.Base.Node srcNode, Node dstNode)
        {
            ErrorCode errorCode = ErrorCode.NoError;
			List<Node> nodes = null;
			bool updated = false;

			TestServiceExecutor.Execute((TestServiceClient client) => {
				// If this call fails, nodes may stay null; the search loop checks for that and
				// both indexes stay -1.
				errorCode = client.GetSubNodes(srcNode.ParentID, out nodes);
				int index1 = -1;
				int index2 = -1;
				// Stops once both the source and the destination have been found among the
				// siblings.
				for (int i = 0; nodes != null && i < nodes.Count && (index1 < 0 || index2 < 0); ++i)
				{
					if (nodes[i].RefID == srcNode.RefID)
					{
						index1 = i;
					}
					if (nodes[i].RefID == dstNode.RefID)
					{
						index2 = i;
					}
				}
				if (index1 >= 0 && index2 >= 0)
				{
					// Source sits after the destination: each node from the destination up to the
					// source takes the next node's OrderNo, and the source takes the destination's
					// old value, so it lands just before it. With orders 10, 20, 30, source at 2
					// and destination at 0, the result is source 10, old first 20, old second 30.
					if (index1 > index2)
					{
						long newOrderNo = nodes[index2].OrderNo;
						// The first failed update ends the loop; the source's final update is then
						// skipped, though its OrderNo is still changed in memory.
						for (int i = index2; i < index1 && errorCode == ErrorCode.NoError; ++i)
						{
							nodes[i].OrderNo = nodes[i + 1].OrderNo;
							errorCode = client.UpdateNode(nodes[i]);
						}

						nodes[index1].OrderNo = newOrderNo;
						if (errorCode == ErrorCode.NoError)
						{
							errorCode = client.UpdateNode(nodes[index1]);
						}
						updated = true;
					}
					else if (index2 - index1 > 1)
					{
						// Targets the slot just before the destination: with 10, 20, 30, 40,
						// source at 0 and destination at 3, nodes 1 and 2 get 10 and 20 and the
						// source gets 30.
						index2--;
						long newOrderNo = nodes[index2].OrderNo;
						for (int i = index2; i > index1 && errorCode == ErrorCode.NoError; --i)
						{
							nodes[i].OrderNo = nodes[i - 1].OrderNo;
							errorCode = client.UpdateNode(nodes[i]);
						}

						nodes[index1].OrderNo = newOrderNo;
						if (errorCode == ErrorCode.NoError)
						{
							errorCode = client.UpdateNode(nodes[index1]);
						}
						updated = true;
					}
				}
				// Result of this reload is not stored, so errorCode keeps the outcome of the
				// updates.
				client.GetSubNodes(srcNode.ParentID, out nodes);
			});

            return errorCode;
        }

		private ErrorCode MoveNodeToChild(MelviRix.Test.Base.Node srcNode, MelviRix.Test.Base.Node dstNode)
        {
            ErrorCode errorCode = ErrorCode.NoError;

			TestServiceExecutor.Execute((TestServiceClient client) => {
				List<Node> nodes;
				errorCode = client.GetSubNodes(dstNode.RefID, out nodes);
				if (errorCode == ErrorCode.NoError && nodes != null && nodes.Count > 0)
				{
					for (int i = 0; i < nodes.Count && errorCode == ErrorCode.NoError; ++i)
					{
						// Swaps the source's OrderNo with each larger child value, which carries
						// the source past them: source 5 and children 3, 7, 9 become children 3,
						// 5, 7 and source 9. This changes the caller's srcNode object.
						if (nodes[i].OrderNo > srcNode.OrderNo)
						{
							long newOrderNo = srcNode.OrderNo;
							srcNode.OrderNo = nodes[i].OrderNo;
							nodes[i].OrderNo = newOrderNo;
							errorCode = client.UpdateNode(nodes[i]);
						}
					}
				}

				if (errorCode == ErrorCode.NoError)
				{
					Node node = null;
					// Reloads the source from the server so the update sends its stored fields
					// with only OrderNo and ParentID changed.
					errorCode = client.GetNode(srcNode.RefID, out node, 2052L);
					if (errorCode == ErrorCode.NoError && node != null)
					{
						node.OrderNo = srcNode.OrderNo;
						node.ParentID = dstNode.RefID;
						errorCode = client.UpdateNode(node);
					}
				}
			});

            return errorCode;
        }

        #endregion //Update Data

        private void GetRunResultPath(MelviRix.Test.Base.Node node)
		{
			Node foundNode = null;
			TestServiceExecutor.Execute((TestServiceClient client) => {
				// Fetches the parent of the given node; GetExecPath below makes the same call.
				client.GetNode(node.ParentID, out foundNode, 2052L);
			});
		}

		private void GetExecPath(MelviRix.Test.Base.Node node)		
		{
			Node foundNode = null;
			TestServiceExecutor.Execute((TestServiceClient client) => {
				client.GetNode(node.ParentID, out foundNode, 2052L);
			});
		}

		private void GetServerInfo()
		{
			ServerInfo info = new ServerInfo();
			TestServiceExecutor.Execute((TestServiceClient client) => {
				client.GetServerInfo(out info);
			});
		}

		void LoadNode()
		{
			Node node = null;
			TestServiceExecutor.Execute((TestServiceClient client) => {
				client.GetNode(IxvoTro.TestServerDataModel.DataModel.AppSetting.SelectedNodeId, out node, (long)SystemSetting.Setting.GetSystemLCID());
			});
			// Called even when no node was returned, in which case OnSelectNode receives null.
			OnSelectNode(node, null, null);
		}

        private void CreateProject(Node node)
        {
            CreateProjectFromPanel panel = new CreateProjectFromPanel(node);
            CustomDialog dialog = new CustomDialog(ToolButton.Ok | ToolButton.Cancel);
            dialog.SetContent(panel);
			// panel.Initialize(loginUser, null, false, IntPtr.Zero): the constructor takes the folder, and the panel roots its tree at the current user when loaded.
            dialog.Title = "Create New Project ...";
            dialog.Topmost = true;
			// OK can only be enabled while the panel reports a project ID above zero.
			panel.SelectedNodeChanged += new EventHandler((s, arg) => { dialog.SetEnable(panel.GetSelectedProjectID() > 0); });
            
			// Don't <Ctrl+Enter> to finish Dlg.
			dialog.CanFinishWhenEnterPressed = false;
			dialog.CanFinishFromChildWhenEnterPressed = false;
            if (dialog.ShowDialog().GetValueOrDefault() == true)
            {
                if (panel.GetSelectedProjectID() > 0)
                {
                    TestSetting setting;
                    ErrorCode err = LoadTestSetting(node.RefID, out setting) ? ErrorCode.NoError : ErrorCode.LOAD_TEST_SETTING_FAILED;
                    // A new project is expected to have no setting stored under this node yet.
                    Debug.Assert(setting == null);

                    if (err == ErrorCode.NoError && setting == null)
                    {
                        setting = new TestSetting() { ParentID = activeNode.ID, ParentType = activeNode.Type };
                        setting.Type = (long)NodeType.Project;
                        setting.ClassName = nameof(TestSetting);

						List<TestNode> settingList = null;
						TestServiceExecutor.Execute((TestServiceClient client) => {
							client.GetTestList(setting.RefID, out settingList);
						});

						// New OrderNo is one past the largest in the list: orders 3 and 7 give 8,
						// a null or empty list gives 1.
						long settingOrderNo=0;
						if (settingList != null)
						{
							foreach (var item in settingList)
							{
								if (item.OrderNo>settingOrderNo)
								{
									settingOrderNo = item.OrderNo;
								}
							}
						}

                        TestSetting projectInfo;
                        LoadTestSetting(panel.GetSelectedProjectID(), out projectInfo);
                        projectInfo.ParentID = setting.ID;
						setting.OrderNo = settingOrderNo + 1;

                        // Parent setting is saved first; the chosen project's setting is saved
                        // only if that succeeds.
                        ErrorCode rc = SaveTestSetting(setting, out long addedID) ? ErrorCode.NoError : ErrorCode.SERVER_ADD_NODE_FAILED;
                        if (rc == ErrorCode.NoError)
                        {
                            rc = SaveTestSetting(projectInfo, out addedID) ? ErrorCode.NoError : ErrorCode.SERVER_ADD_NODE_FAILED;
                        }
					}
				}
            }
        }
	}
}
