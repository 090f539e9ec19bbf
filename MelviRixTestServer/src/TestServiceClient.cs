using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.TestServer
{
    /// <summary>
    /// WCF proxy for ITestService in the forms the client parts call (008, 035, 036, the panel
    /// plug-ins and 017). Each call records the server's answer in LastErrorCode, which
    /// TestServiceExecutor and 017's DAQTestServiceExecutor return after the action, and carries
    /// SessionID, which Login sets and Logout clears.
    /// </summary>
    public partial class TestServiceClient : ClientBase<ITestService>
    {
        /// <summary>The address the client uses when none is given: the server on this machine.</summary>
        public const string DefaultUri = "net.tcp://localhost:6000";

        public ErrorCode LastErrorCode { get; private set; }

        /// <summary>The session that Login opened, or the one a reconnecting caller passes in.</summary>
        public Guid SessionID { get; private set; }

        public TestServiceClient()
            : this(DefaultUri)
        {
        }

        public TestServiceClient(string uri)
            : this(uri, Guid.Empty)
        {
        }

        /// <summary>
        /// Continues an open session on a new connection (017 reconnects this way after a lost
        /// connection).
        /// </summary>
        public TestServiceClient(string uri, Guid sessionID)
            : base(TestServiceBinding.Create(), new EndpointAddress(uri))
        {
            LastErrorCode = ErrorCode.Success;
            SessionID = sessionID;
        }

        /// <summary>
        /// The node fields of node as a plain Node, which is what the contract carries where a
        /// Node is asked for (the navigator hands folders, projects and tests).
        /// </summary>
        private static Node Plain(Node node)
        {
            if (node == null || node.GetType() == typeof(Node))
            {
                return node;
            }
            return new Node
            {
                ID = node.ID,
                Type = node.Type,
                ParentID = node.ParentID,
                ParentType = node.ParentType,
                DisplayName = node.DisplayName,
                Name = node.Name,
                CreateTime = node.CreateTime,
                UpdateTime = node.UpdateTime,
                OwnerID = node.OwnerID,
                OrderNo = node.OrderNo,
                AccessableUserIDs = node.AccessableUserIDs,
                RefID = node.RefID
            };
        }

        private ErrorCode Done(ErrorCode code)
        {
            LastErrorCode = code;
            return code;
        }

        #region Session
        /// <summary>
        /// password is the MD5 of the typed text; on success the new session becomes SessionID.
        /// </summary>
        public ErrorCode Login(Version clientVersion, DateTime loginTime, string userName, byte[] password, out Version serverVersion, out TimeSpan diffTime)
        {
            Guid sessionID;
            ErrorCode code = Channel.Login(clientVersion, loginTime, userName, password, out serverVersion, out diffTime, out sessionID);
            if (code == ErrorCode.Success)
            {
                SessionID = sessionID;
            }
            return Done(code);
        }

        public ErrorCode Logout()
        {
            ErrorCode code = Channel.Logout(SessionID);
            SessionID = Guid.Empty;
            return Done(code);
        }

        public ErrorCode KeepAlive()
        {
            return Done(Channel.KeepAlive(SessionID));
        }

        public ErrorCode GetServerInfo(out ServerInfo info)
        {
            return Done(Channel.GetServerInfo(SessionID, out info));
        }

        public ServerInfo GetServerInfo()
        {
            ServerInfo info;
            GetServerInfo(out info);
            return info;
        }

        /// <summary>Returns the ErrorCode as a number (008 keeps it in an int).</summary>
        public int QueryServerStatus(out ServerStatus status)
        {
            return (int)Done(Channel.QueryServerStatus(SessionID, out status));
        }

        public ErrorCode GetServerStatus(ref ServerStatus status)
        {
            return Done(Channel.QueryServerStatus(SessionID, out status));
        }
        #endregion

        #region System
        public ErrorCode GetSystemSetting(out SystemSetting setting)
        {
            return Done(Channel.GetSystemSetting(SessionID, out setting));
        }

        public ErrorCode SetSystemSetting(SystemSetting setting)
        {
            return Done(Channel.SetSystemSetting(SessionID, setting));
        }

        public ErrorCode GetBackupSetting(out BackupSetting setting)
        {
            return Done(Channel.GetBackupSetting(SessionID, out setting));
        }

        public ErrorCode SetBackupSetting(BackupSetting setting)
        {
            return Done(Channel.SetBackupSetting(SessionID, setting));
        }

        /// <summary>Checks a folder on the server's file system.</summary>
        public ErrorCode CheckDirExistance(string path)
        {
            return Done(Channel.CheckDirExistance(SessionID, path));
        }

        public ErrorCode RefreshDBContext()
        {
            return Done(Channel.RefreshDBContext(SessionID));
        }

        public ErrorCode GetStringRes(out List<StringRes> list)
        {
            return Done(Channel.GetStringRes(SessionID, out list));
        }
        #endregion

        #region Users, roles and permits
        public ErrorCode GetUserList(out ObservableCollection<User> users)
        {
            return Done(Channel.GetUserList(SessionID, out users));
        }

        public ErrorCode AddUser(User user, out long addedID)
        {
            return Done(Channel.AddUser(SessionID, user, out addedID));
        }

        public ErrorCode UpdateUser(User user)
        {
            return Done(Channel.UpdateUser(SessionID, user));
        }

        /// <summary>Stores user.Password for the user with user.ID.</summary>
        public ErrorCode ChangePassword(User user)
        {
            return Done(Channel.ChangePassword(SessionID, user));
        }

        public ErrorCode DeleteUser(long id)
        {
            return Done(Channel.DeleteUser(SessionID, id));
        }

        public ErrorCode GetRoleList(out ObservableCollection<Role> roles, long lcid = 2052)
        {
            return Done(Channel.GetRoleList(SessionID, lcid, out roles));
        }

        public ErrorCode AddRole(Role role, out long addedID)
        {
            return Done(Channel.AddRole(SessionID, role, out addedID));
        }

        public ErrorCode UpdateRole(Role role)
        {
            return Done(Channel.UpdateRole(SessionID, role));
        }

        public ErrorCode DeleteRole(long id)
        {
            return Done(Channel.DeleteRole(SessionID, id));
        }

        public ErrorCode GetPermissionList(ref ObservableCollection<Permit> permits)
        {
            return Done(Channel.GetPermissionList(SessionID, out permits));
        }
        #endregion

        #region Folders and nodes
        /// <summary>The folders directly under the node parentID (0: the root folders).</summary>
        public ErrorCode GetDirectoryList(long parentID, out List<TestDirectory> list, long lcid = 2052)
        {
            return Done(Channel.GetDirectoryList(SessionID, parentID, lcid, out list));
        }

        public ErrorCode GetDirectory(long id, out TestDirectory directory, long lcid = 2052)
        {
            return Done(Channel.GetDirectory(SessionID, id, lcid, out directory));
        }

        public ErrorCode GetDirectoryByNodeID(long nodeID, ref TestDirectory directory)
        {
            return Done(Channel.GetDirectoryByNodeID(SessionID, nodeID, out directory));
        }

        public ErrorCode AddDirectory(TestDirectory directory, out long addedID)
        {
            return Done(Channel.AddDirectory(SessionID, directory, out addedID));
        }

        public ErrorCode UpdateDirectory(TestDirectory directory)
        {
            return Done(Channel.UpdateDirectory(SessionID, directory));
        }

        public ErrorCode DeleteDirectory(long id)
        {
            return Done(Channel.DeleteDirectory(SessionID, id));
        }

        /// <summary>Every node directly under the node parentID, in order.</summary>
        public ErrorCode GetSubNodes(long parentID, out List<Node> nodes)
        {
            return Done(Channel.GetSubNodes(SessionID, parentID, out nodes));
        }

        /// <summary>
        /// The child nodes of type type (0: any) of the item or node id; all descendants when
        /// recursive. Null when the call fails.
        /// </summary>
        public List<Node> GetNodeChildren(long id, long type, bool recursive)
        {
            List<Node> nodes;
            Done(Channel.GetNodeChildren(SessionID, id, type, recursive, out nodes));
            return nodes;
        }

        public ErrorCode GetNode(long nodeID, out Node node, long lcid = 2052)
        {
            return Done(Channel.GetNode(SessionID, nodeID, lcid, out node));
        }

        /// <summary>Null when no node has this id (or it is of another type).</summary>
        public Node FindNodeByRefID(long refID, NodeType type)
        {
            Node node;
            Done(Channel.FindNodeByRefID(SessionID, refID, type, out node));
            return node;
        }

        public int GetParentNode(Node node, out Node parent)
        {
            return (int)Done(Channel.GetParentNode(SessionID, Plain(node), out parent));
        }

        /// <summary>Stores the node fields of node (found by its RefID): name, order, parent, ...</summary>
        public ErrorCode UpdateNode(Node node)
        {
            return Done(Channel.UpdateNode(SessionID, Plain(node)));
        }

        /// <summary>
        /// Puts src in dst's place among their siblings, or under dst when their parents differ.
        /// </summary>
        public int MoveNode(Node src, Node dst, out bool updated)
        {
            return (int)Done(Channel.MoveNode(SessionID, Plain(src), Plain(dst), out updated));
        }

        /// <summary>Copies the item srcID (with what it holds) under the item dstID.</summary>
        public int CopyNode(NodeType srcType, long srcID, NodeType dstType, long dstID)
        {
            return (int)Done(Channel.CopyNode(SessionID, srcType, srcID, dstType, dstID));
        }
        #endregion

        #region Devices and benches
        public ErrorCode GetDeviceList(out ObservableCollection<DeviceSetting> devices)
        {
            return Done(Channel.GetDeviceList(SessionID, out devices));
        }

        public ErrorCode GetDevice(long id, out DeviceSetting device)
        {
            return Done(Channel.GetDevice(SessionID, id, out device));
        }

        public ErrorCode AddDevice(DeviceSetting device, out long addedID)
        {
            return Done(Channel.AddDevice(SessionID, device, out addedID));
        }

        public ErrorCode UpdateDevice(DeviceSetting device)
        {
            return Done(Channel.UpdateDevice(SessionID, device));
        }

        /// <summary>Stores the device's own fields, leaving its channels as they are.</summary>
        public ErrorCode UpdateDeviceInfo(DeviceSetting device)
        {
            return Done(Channel.UpdateDeviceInfo(SessionID, device));
        }

        public ErrorCode DeleteDevice(long id)
        {
            return Done(Channel.DeleteDevice(SessionID, id));
        }

        public ErrorCode GetBenchList(out ObservableCollection<BenchSetting> benches)
        {
            return Done(Channel.GetBenchList(SessionID, out benches));
        }

        public ErrorCode GetBench(long id, out BenchSetting bench)
        {
            return Done(Channel.GetBench(SessionID, id, out bench));
        }

        public ErrorCode AddBench(BenchSetting bench, ref long addedID)
        {
            return Done(Channel.AddBench(SessionID, bench, out addedID));
        }

        public ErrorCode UpdateBench(BenchSetting bench)
        {
            return Done(Channel.UpdateBench(SessionID, bench));
        }

        public ErrorCode DeleteBench(long id)
        {
            return Done(Channel.DeleteBench(SessionID, id));
        }

        public ErrorCode GetSupportedModbusDevList(out ObservableCollection<ModbusDeviceInfo> devices)
        {
            return Done(Channel.GetSupportedModbusDevList(SessionID, out devices));
        }
        #endregion

        #region Conditions
        public ErrorCode GetConditionList(out ObservableCollection<ConditionSetting> conditions)
        {
            return Done(Channel.GetConditionList(SessionID, out conditions));
        }

        public ErrorCode AddCondition(ConditionSetting condition, out long addedID)
        {
            return Done(Channel.AddCondition(SessionID, condition, out addedID));
        }

        public ErrorCode UpdateCondition(ConditionSetting condition)
        {
            return Done(Channel.UpdateCondition(SessionID, condition));
        }

        public ErrorCode DeleteCondition(long id)
        {
            return Done(Channel.DeleteCondition(SessionID, id));
        }
        #endregion

        #region Projects and tests
        /// <summary>The projects directly under the folder node parentID.</summary>
        public ErrorCode GetProjectList(long parentID, out List<TestNode> projects)
        {
            return Done(Channel.GetProjectList(SessionID, parentID, out projects));
        }

        /// <summary>The tests of the project node parentID.</summary>
        public ErrorCode GetTestList(long parentID, out List<TestNode> tests)
        {
            return Done(Channel.GetTestList(SessionID, parentID, out tests));
        }

        public ErrorCode GetTestNode(long id, out TestNode node)
        {
            return Done(Channel.GetTestNode(SessionID, id, out node));
        }

        /// <summary>The tests beside the test testID in its project, itself included.</summary>
        public ErrorCode GetTestNodes(long testID, out List<TestNode> tests)
        {
            return Done(Channel.GetTestNodes(SessionID, testID, out tests));
        }

        public ErrorCode GetProject(long id, out TestSetting setting)
        {
            return Done(Channel.GetTest(SessionID, id, out setting));
        }

        public ErrorCode GetTest(long id, out TestSetting setting)
        {
            return Done(Channel.GetTest(SessionID, id, out setting));
        }

        /// <summary>Null when the call fails.</summary>
        public TestSetting GetTestSetting(long id)
        {
            TestSetting setting;
            Done(Channel.GetTest(SessionID, id, out setting));
            return setting;
        }

        public ErrorCode GetItemByRefID(long refID, out TestSetting setting)
        {
            return Done(Channel.GetItemByRefID(SessionID, refID, out setting));
        }

        /// <summary>Adds the setting when its ID is -1 (a new item), else stores it; id is its ID.</summary>
        public ErrorCode SetProject(TestSetting setting, out long id)
        {
            return Done(Channel.SetProject(SessionID, setting, out id));
        }

        public ErrorCode AddTest(TestSetting setting, out long addedID)
        {
            return Done(Channel.AddTest(SessionID, setting, out addedID));
        }

        public ErrorCode UpdateTest(TestSetting setting)
        {
            return Done(Channel.UpdateTest(SessionID, setting));
        }

        public ErrorCode UpdateProject(TestSetting setting)
        {
            return Done(Channel.UpdateTest(SessionID, setting));
        }

        /// <summary>Stores a test's setting that the program saves by itself while the test runs.</summary>
        public ErrorCode UpdateTestSilently(TestSetting setting)
        {
            return Done(Channel.UpdateTest(SessionID, setting));
        }

        /// <summary>Stores the complete setting of a test kept in its extended form.</summary>
        public ErrorCode UpdateTestSetting(ITestExtendable setting)
        {
            return Done(Channel.UpdateTest(SessionID, setting.GetCompleteSetting()));
        }

        public ErrorCode DeleteProject(long id)
        {
            return Done(Channel.DeleteTest(SessionID, id));
        }

        public ErrorCode DeleteTest(long id)
        {
            return Done(Channel.DeleteTest(SessionID, id));
        }

        /// <summary>
        /// One page of the tests that match: reqNum tests from startNo (0-based) and the number of
        /// all matches.
        /// </summary>
        public ErrorCode SearchTest(SearchSetting searchSetting, int startNo, int reqNum, ref List<TestNode> tests, ref int totalNum)
        {
            return Done(Channel.SearchTest(SessionID, searchSetting, startNo, reqNum, out tests, out totalNum));
        }
        #endregion
    }
}
