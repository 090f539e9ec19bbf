using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Panel;
using Xunit;

namespace TestPanel.Tests
{
    /// <summary>
    /// WorkPanelDualIntervalTestRunnerDataModel's block requests, without a test server.
    /// </summary>
    public class DualRunnerTests
    {
        private class Server : IServerDataModel
        {
            public string SelectedNodeName { get; set; }
            public string SelectedParentNodeName { get; set; }
            public string HostName { get; set; }
            public bool IsLocalAccess { get { return true; } }
            public bool IsDemoMode { get; set; }
            public string WorkFolder { get; set; }
            public int DataBlockSize { get; set; }
            public SystemSetting SystemSetting { get; set; }
            public AppSetting AppSetting { get; set; }
            public ObservableCollection<ConditionSetting> ConditionList { get; set; }
            public ObservableCollection<ModbusDeviceInfo> ModbusDevList { get; set; }
            public ObservableCollection<BenchSetting> BencheList { get; set; }
            public ObservableCollection<DeviceSetting> DeviceList { get; set; }
            public ObservableCollection<DeviceSetting> OsciloscopeDeviceList { get; set; }
            public ObservableCollection<User> UserList { get; set; }
            public ObservableCollection<Role> RoleList { get; set; }
            public User CurrentUser { get; set; }
            public List<StringRes> StringList { get; set; }
            public string OfflineTestDataPath { get; set; }
            public TestSetting OfflineTestSetting { get; set; }
            public ServerInfo SvrInfo { get; set; }
            public string ProductMode { get; set; }
            public string GetStringRes(int id, int lcid = 2052) { return ""; }
            public string GetUserName(long id) { return ""; }
            public ErrorCode ChangePassword(string oldPassword, string newPassword, string confirmNewPassword) { return ErrorCode.OK; }
            public ErrorCode ResetPassword(User u) { return ErrorCode.OK; }
            public string GetWorkDataFolder() { return ""; }
        }

        private class Runner : WorkPanelDualIntervalTestRunnerDataModel
        {
            public Runner() : base(new Server() { WorkFolder = "" }, new Node() { ID = 1 }, WorkPanelMode.Work)
            {
            }

            public bool RequestDualBlock(long start, long end, out byte[] data)
            {
                return OnReqDualBlockData(this, ref start, ref end, out data);
            }
        }

        [Fact]
        public void ADualBlockWithNoFileToReadIsNotReportedAsRead()
        {
            // A test that is neither running nor finished has no dual data file to read from.
            var model = new Runner();
            byte[] data;
            Assert.False(model.RequestDualBlock(0, 99, out data));
            Assert.Null(data);
        }
    }
}
