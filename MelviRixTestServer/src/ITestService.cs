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
    /// The test server's contract (DAQTestServer, net.tcp port 6000). Every operation returns the
    /// ErrorCode that TestServiceClient keeps in LastErrorCode. Login opens a session and gives its
    /// id; every other operation carries that id first and gets ErrorCode.NotConnected when the id
    /// names no open session. TestServiceClient shapes these operations into the forms its callers
    /// use. A Node parameter carries a plain Node: the serializer knows no class derived from it
    /// there (TestServiceClient copies the node fields of the navigator's folders and tests).
    /// </summary>
    [ServiceContract]
    public partial interface ITestService
    {
        #region Session
        /// <summary>
        /// password carries the MD5 digest computed by TestServerDataModel, never the text.
        /// </summary>
        [OperationContract]
        ErrorCode Login(Version clientVersion, DateTime loginTime, string userName, byte[] password, out Version serverVersion, out TimeSpan diffTime, out Guid sessionID);

        /// <summary>
        /// Once the session is gone, further calls with this id get ErrorCode.NotConnected.
        /// </summary>
        [OperationContract]
        ErrorCode Logout(Guid sessionID);

        [OperationContract]
        ErrorCode KeepAlive(Guid sessionID);

        /// <summary>
        /// The panel asks for this once, right after a successful login.
        /// </summary>
        [OperationContract]
        ErrorCode GetServerInfo(Guid sessionID, out ServerInfo info);

        [OperationContract]
        ErrorCode QueryServerStatus(Guid sessionID, out ServerStatus status);
        #endregion

        #region System
        [OperationContract]
        ErrorCode GetSystemSetting(Guid sessionID, out SystemSetting setting);

        [OperationContract]
        ErrorCode SetSystemSetting(Guid sessionID, SystemSetting setting);

        [OperationContract]
        ErrorCode GetBackupSetting(Guid sessionID, out BackupSetting setting);

        [OperationContract]
        ErrorCode SetBackupSetting(Guid sessionID, BackupSetting setting);

        [OperationContract]
        ErrorCode CheckDirExistance(Guid sessionID, string path);

        [OperationContract]
        ErrorCode RefreshDBContext(Guid sessionID);

        /// <summary>
        /// The whole table comes back at once; the panel picks entries by ID and LCID itself.
        /// </summary>
        [OperationContract]
        ErrorCode GetStringRes(Guid sessionID, out List<StringRes> list);
        #endregion

        #region Users, roles and permits
        [OperationContract]
        ErrorCode GetUserList(Guid sessionID, out ObservableCollection<User> users);

        [OperationContract]
        ErrorCode AddUser(Guid sessionID, User user, out long addedID);

        /// <summary>
        /// The panel's password reset also goes through here, with Password set to a fresh digest.
        /// </summary>
        [OperationContract]
        ErrorCode UpdateUser(Guid sessionID, User user);

        /// <summary>
        /// Receives the whole User with Password already set to the new digest. The old-password
        /// check is done by TestServerDataModel.ChangePassword before this call.
        /// </summary>
        [OperationContract]
        ErrorCode ChangePassword(Guid sessionID, User user);

        [OperationContract]
        ErrorCode DeleteUser(Guid sessionID, long id);

        /// <summary>
        /// The panel always passes 2052 here, as it does for navigator and string lookups.
        /// </summary>
        [OperationContract]
        ErrorCode GetRoleList(Guid sessionID, long lcid, out ObservableCollection<Role> roles);

        [OperationContract]
        ErrorCode AddRole(Guid sessionID, Role role, out long addedID);

        [OperationContract]
        ErrorCode UpdateRole(Guid sessionID, Role role);

        [OperationContract]
        ErrorCode DeleteRole(Guid sessionID, long id);

        [OperationContract]
        ErrorCode GetPermissionList(Guid sessionID, out ObservableCollection<Permit> permits);
        #endregion

        #region Folders and nodes
        [OperationContract]
        ErrorCode GetDirectoryList(Guid sessionID, long parentID, long lcid, out List<TestDirectory> list);

        [OperationContract]
        ErrorCode GetDirectory(Guid sessionID, long id, long lcid, out TestDirectory directory);

        [OperationContract]
        ErrorCode GetDirectoryByNodeID(Guid sessionID, long nodeID, out TestDirectory directory);

        [OperationContract]
        ErrorCode AddDirectory(Guid sessionID, TestDirectory directory, out long addedID);

        [OperationContract]
        ErrorCode UpdateDirectory(Guid sessionID, TestDirectory directory);

        [OperationContract]
        ErrorCode DeleteDirectory(Guid sessionID, long id);

        [OperationContract]
        ErrorCode GetSubNodes(Guid sessionID, long parentID, out List<Node> nodes);

        /// <summary>
        /// type is a plain long here, while FindNodeByRefID and CopyNode take NodeType.
        /// </summary>
        [OperationContract]
        ErrorCode GetNodeChildren(Guid sessionID, long id, long type, bool recursive, out List<Node> nodes);

        [OperationContract]
        ErrorCode GetNode(Guid sessionID, long nodeID, long lcid, out Node node);

        [OperationContract]
        ErrorCode FindNodeByRefID(Guid sessionID, long refID, NodeType type, out Node node);

        [OperationContract]
        ErrorCode GetParentNode(Guid sessionID, Node node, out Node parent);

        [OperationContract]
        ErrorCode UpdateNode(Guid sessionID, Node node);

        [OperationContract]
        ErrorCode MoveNode(Guid sessionID, Node src, Node dst, out bool updated);

        /// <summary>
        /// Source and target are given as type and id pairs, not as Node objects.
        /// </summary>
        [OperationContract]
        ErrorCode CopyNode(Guid sessionID, NodeType srcType, long srcID, NodeType dstType, long dstID);
        #endregion

        #region Devices and benches
        /// <summary>
        /// The panel splits this list in two by DeviceType, which must parse as an Int32.
        /// </summary>
        [OperationContract]
        ErrorCode GetDeviceList(Guid sessionID, out ObservableCollection<DeviceSetting> devices);

        [OperationContract]
        ErrorCode GetDevice(Guid sessionID, long id, out DeviceSetting device);

        [OperationContract]
        ErrorCode AddDevice(Guid sessionID, DeviceSetting device, out long addedID);

        [OperationContract]
        ErrorCode UpdateDevice(Guid sessionID, DeviceSetting device);

        [OperationContract]
        ErrorCode UpdateDeviceInfo(Guid sessionID, DeviceSetting device);

        [OperationContract]
        ErrorCode DeleteDevice(Guid sessionID, long id);

        [OperationContract]
        ErrorCode GetBenchList(Guid sessionID, out ObservableCollection<BenchSetting> benches);

        [OperationContract]
        ErrorCode GetBench(Guid sessionID, long id, out BenchSetting bench);

        [OperationContract]
        ErrorCode AddBench(Guid sessionID, BenchSetting bench, out long addedID);

        [OperationContract]
        ErrorCode UpdateBench(Guid sessionID, BenchSetting bench);

        [OperationContract]
        ErrorCode DeleteBench(Guid sessionID, long id);

        /// <summary>
        /// The panel loads this before devices, because DeviceHelper.Setup needs it to sort
        /// oscilloscopes from other devices.
        /// </summary>
        [OperationContract]
        ErrorCode GetSupportedModbusDevList(Guid sessionID, out ObservableCollection<ModbusDeviceInfo> devices);
        #endregion

        #region Conditions
        [OperationContract]
        ErrorCode GetConditionList(Guid sessionID, out ObservableCollection<ConditionSetting> conditions);

        [OperationContract]
        ErrorCode AddCondition(Guid sessionID, ConditionSetting condition, out long addedID);

        [OperationContract]
        ErrorCode UpdateCondition(Guid sessionID, ConditionSetting condition);

        [OperationContract]
        ErrorCode DeleteCondition(Guid sessionID, long id);
        #endregion

        #region Projects and tests
        [OperationContract]
        ErrorCode GetProjectList(Guid sessionID, long parentID, out List<TestNode> projects);

        [OperationContract]
        ErrorCode GetTestList(Guid sessionID, long parentID, out List<TestNode> tests);

        [OperationContract]
        ErrorCode GetTestNode(Guid sessionID, long id, out TestNode node);

        /// <summary>The tests of the project that holds the test with this id, itself included.</summary>
        [OperationContract]
        ErrorCode GetTestNodes(Guid sessionID, long testID, out List<TestNode> tests);

        /// <summary>A project or a test by its id (both are test rows).</summary>
        [OperationContract]
        ErrorCode GetTest(Guid sessionID, long id, out TestSetting setting);

        [OperationContract]
        ErrorCode GetItemByRefID(Guid sessionID, long refID, out TestSetting setting);

        /// <summary>Adds the setting when its ID is not above 0, else updates it.</summary>
        [OperationContract]
        ErrorCode SetProject(Guid sessionID, TestSetting setting, out long id);

        [OperationContract]
        ErrorCode AddTest(Guid sessionID, TestSetting setting, out long addedID);

        [OperationContract]
        ErrorCode UpdateTest(Guid sessionID, TestSetting setting);

        /// <summary>Deletes a project with its tests, or one test.</summary>
        [OperationContract]
        ErrorCode DeleteTest(Guid sessionID, long id);

        [OperationContract]
        ErrorCode SearchTest(Guid sessionID, SearchSetting searchSetting, int startNo, int reqNum, out List<TestNode> tests, out int totalNum);
        #endregion
    }
}
