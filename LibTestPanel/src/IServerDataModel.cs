/*
 * Contract for the shared application model that panels read and update. It exposes the connected
 * host, the selected node names, settings, the lists of conditions, benches, devices, users and
 * roles, and the current user. It also has helpers for string resources, user names, password
 * changes and the work-data folder.
 */
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Message;
using MelviRix.Test.Condition;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Panel
{
    public interface IServerDataModel
    {
        string SelectedNodeName { get; set; }
        string SelectedParentNodeName { get; set; }
        string HostName { get; set; }
        /// <summary>
        /// Getter only; implementers derive it rather than callers setting it.
        /// </summary>
        bool IsLocalAccess { get; }
        bool IsDemoMode { get; set; }
        string WorkFolder { get; set; }
        int DataBlockSize { get; set; }
        SystemSetting SystemSetting { get; set; }
        AppSetting AppSetting { get; set; }
        ObservableCollection<ConditionSetting> ConditionList { get; set; }
        ObservableCollection<ModbusDeviceInfo> ModbusDevList { get; set; }
        ObservableCollection<BenchSetting> BencheList { get; set; }
        ObservableCollection<DeviceSetting> DeviceList { get; set; }
        ObservableCollection<DeviceSetting> OsciloscopeDeviceList { get; set; }
        ObservableCollection<User> UserList { get; set; }
        ObservableCollection<Role> RoleList { get; set; }
        User CurrentUser { get; set; }
        List<StringRes> StringList { get; set; }
        string OfflineTestDataPath { get; set; }
        TestSetting OfflineTestSetting { get; set; }
        ServerInfo SvrInfo { get; set; }
        string ProductMode { get; set; }
        /// <summary>
        /// Uses locale 2052 whenever the caller omits lcid.
        /// </summary>
        string GetStringRes(int id, int lcid = 2052);
        string GetUserName(long id);
        /// <summary>
        /// Returns an ErrorCode instead of throwing, so callers must check it; the confirmation
        /// value travels with the new password.
        /// </summary>
        ErrorCode ChangePassword(string oldPassword, string newPassword, string confirmNewPassword);
        ErrorCode ResetPassword(User u);
        string GetWorkDataFolder();
    }
}
