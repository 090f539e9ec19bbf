/*
 * Keeps one process-wide client state for a test server: host, settings, lookup lists and the
 * logged-in user. Login opens the test and file service channels, sends the hashed password, then
 * pulls every list through LoadServerData and builds the navigation root. Each Load method calls
 * the server through TestServiceExecutor and replaces its property only when the call returns
 * NoError with a non-null result, so a failed reload keeps the earlier data. Lookups, password
 * changes and UserInfo read these lists, so they depend on a successful Login first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

using MelviRix.TestServer;
using MelviRix.Message;
using MelviRix.FileService;

using MelviRix.Test.Base;
using MelviRix.Test.Navigation;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Panel
{
    public class TestServerDataModel
    {
        #region singleton
        static TestServerDataModel model;

        /// <summary>
        /// Created on first read; later reads return the same instance.
        /// </summary>
        public static TestServerDataModel DataModel
        {
            get
            {
                if (model == null)
                    model = new TestServerDataModel();

                return model;
            }
        }
        #endregion

        /// <summary>
        /// Login appends these ports to the host name to form the test-service and file-service
        /// endpoints.
        /// </summary>
        const ushort testServerPoint = 6000;
        const ushort fileServerPoint = 6001;
        public string SelectedNodeName { get; set; }
        public string SelectedParentNodeName { get; set; }
        public string HostName { get; set; }
        /// <summary>
        /// Case-insensitive match against the two loopback names; a null HostName compares unequal
        /// and gives false.
        /// </summary>
        public bool IsLocalAccess { get { return string.Compare(HostName, "localhost", true) == 0 || string.Compare(HostName, "127.0.0.1", true) == 0; } }
        public bool IsDemoMode { get; set; }
        public string WorkFolder { get; set; }
        public int DataBlockSize { get; set; }

        public RootItemDataModel NavigatorRoot { get; set; }
        public SystemSetting SystemSetting { get; set; }
        public AppSetting AppSetting { get; set; }
        
        public BackupSetting BackupSetting { get; set; }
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
        public EventHandler TestServerFatalErrorEvent;
        public EventHandler TestServerCommErrorEvent;
        

        public TestServerDataModel()
        {
            WorkFolder = "c:\\DAQTestClient_Data";
            DataBlockSize = 5000 * 10;
            SelectedNodeName = "";
            SelectedParentNodeName = "";

            SystemSetting = new SystemSetting();
            AppSetting = new AppSetting();
            
            
            BackupSetting = null;
            BencheList = null;
            DeviceList = null;
            UserList = null;
            RoleList = null;
            // The string is copied at construction, so a later change to WorkFolder does not move
            // OfflineTestDataPath.
            OfflineTestDataPath = WorkFolder;
            OfflineTestSetting = null;

            CurrentUser = null;
            IsDemoMode = false;     // Demo mode disabled in default

            SvrInfo = new ServerInfo();
        }

        public ErrorCode Login(string hostName, string userName, string password, DateTime loginTime, out ServerInfo info, out System.Version serverVersion, out System.Version clientVersion, out TimeSpan diffTime)
        {
            HostName = hostName;
            TestServiceExecutor.Open("net.tcp://" + hostName + ":" + testServerPoint.ToString());
            FileServiceExecutor.Open("net.tcp://" + hostName + ":" + fileServerPoint.ToString());

            MD5 md5 = System.Security.Cryptography.MD5.Create();

            // The server receives the MD5 digest of the password bytes in the system default
            // encoding; ChangePassword and ResetPassword hash the same way, so stored digests stay
            // comparable.
            byte[] passwordMd5 = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(password));
            
            System.Version sVer = null;
            System.Version cVer = GetVersion();
            TimeSpan diff = new TimeSpan(0, 0, 0); ;
            // Execute runs the lambda against the open test-service client and returns the
            // resulting ErrorCode; the lambda's out arguments fill sVer and diff.
            ErrorCode errCode = TestServiceExecutor.Execute(client =>
                {
                    client.Login(cVer, loginTime, userName, passwordMd5, out sVer, out diff);
                });

            ServerInfo serverInfo = new ServerInfo();
            if (errCode == ErrorCode.NoError)
            {
                serverVersion = sVer;
                clientVersion = cVer;
                diffTime = diff;
                // Data is loaded before the user lookup because CurrentUser comes from the fresh
                // UserList by exact name; a name not in the list leaves CurrentUser null.
                LoadServerData();
                CurrentUser = UserList.Where(u => u.Name == userName).FirstOrDefault();

                NavigatorRoot = new RootItemDataModel("home", false, "Offline", SystemSetting.ChIdentifier == ChannelIdentifiers.Terminal, CurrentUser,2052);

                // Set only after a successful login so executor fatal errors reach
                // TestServerFatalErrorEvent; Logout removes it again.
                TestServiceExecutor.FatalErrorEvent = (s, e) => { OnTestServerFatalError(); };
                // This call's ErrorCode is ignored; serverInfo starts as a new empty ServerInfo,
                // which is also what info returns after a failed login.
                TestServiceExecutor.Execute(client => client.GetServerInfo(out serverInfo));

            }
            else
            {
                // On failure the client version is still reported, the server version is whatever
                // the login call set (null if nothing), and the clock difference is zero.
                serverVersion = sVer;
                clientVersion = cVer;
                diffTime = new TimeSpan(0, 0, 0);
            }

            info = serverInfo;
            return errCode;
        }

        public virtual void Logout()
        {
            // Detached first so errors during logout and channel closing are not forwarded to
            // TestServerFatalErrorEvent.
            TestServiceExecutor.FatalErrorEvent = null;
            TestServiceExecutor.Execute(client => client.Logout());
            TestServiceExecutor.Close();

            FileServiceExecutor.Close();

            CurrentUser = null;
        }

        public void KeepAlive()
        {
            TestServiceExecutor.Execute(client => client.KeepAlive());
        }

        public bool GetInstantMessage(long startNo, out List<InstantMessage> messageList)
        {
            List<InstantMessage> messages = null;
            ErrorCode errCode = TestServiceExecutor.Execute(client => client.GetInstantMessage(startNo, -1, out messages));

            messageList = messages;
            // True only for NoError; on failure messageList may be null.
            return errCode == ErrorCode.NoError;
        }

        public bool GetInstantMessage(DateTime startTime, out List<InstantMessage> messageList)
        {
            List<InstantMessage> messages = null;
            ErrorCode errCode = TestServiceExecutor.Execute(client => client.GetInstantMessageByTime(startTime, out  messages));

            messageList = messages;
            return errCode == ErrorCode.NoError;
        }

        public void LoadServerData()
        {
            // Order matters: the Modbus list must exist before DeviceHelper.Setup receives it, and
            // Setup runs before LoadDevices, which sorts devices with
            // DeviceHelper.IsOscilloscopeDevice.
            LoadSystemSetting();

            LoadBackupSetting();
            LoadConditionSetting();
            LoadModbusDevList();
            DeviceHelper.Setup(ModbusDevList.ToList());
            LoadBenches();
            LoadDevices();
            LoadUsers();
            LoadRoles();
            LoadStringRes();
            
        }

        public User FindUser(long userID)
        {
            // Returns null when no user has that ID; UserList must already be loaded.
            return UserList.Where(u => u.ID == userID).FirstOrDefault();
        }
        
        public void LoadSystemSetting()
        {
            SystemSetting s = null;
            if (TestServiceExecutor.Execute(client => client.GetSystemSetting(out s)) == ErrorCode.NoError && s != null)
            {
                // Replaces the whole object, then copies six of its values into its nested Setting
                // so both hold the same data.
                SystemSetting = s;
                //Setting 값 재설정
                SystemSetting.Setting.ID = s.ID;
                SystemSetting.Setting.ChIdentifier = s.ChIdentifier;
                SystemSetting.Setting.DefaultBaseTemperature = s.DefaultBaseTemperature;
                SystemSetting.Setting.DefaultInterval = s.DefaultInterval;
                SystemSetting.Setting.TimeMode = s.TimeMode;
                SystemSetting.Setting.DataFolder = s.DataFolder;

            }
        }

        public void LoadBackupSetting()
        {
            BackupSetting s = null;
            if (TestServiceExecutor.Execute(client => client.GetBackupSetting(out s)) == ErrorCode.NoError && s != null)
            {
                BackupSetting = s;
            }
        }


        public void LoadConditionSetting()
        {
            ObservableCollection<ConditionSetting> conditionList = null;
            if (TestServiceExecutor.Execute(client => client.GetConditionList(out conditionList)) == ErrorCode.NoError && conditionList != null)
            {
                ConditionList = conditionList;
            }
        }

        public void LoadModbusDevList()
        {
            ObservableCollection<ModbusDeviceInfo> modbusDevList = null;
            if (TestServiceExecutor.Execute(client => client.GetSupportedModbusDevList(out modbusDevList)) == ErrorCode.NoError && modbusDevList != null)
            {
                ModbusDevList = modbusDevList;
            }
            else
            {
                // Unlike the other loaders, falls back to an empty list instead of keeping the old
                // one, so LoadServerData can always call ToList on it.
                ModbusDevList = new ObservableCollection<ModbusDeviceInfo>();
            }
        }

        public void LoadBenches()
        {
            ObservableCollection<BenchSetting> benchList = null;
            if (TestServiceExecutor.Execute(client => client.GetBenchList(out benchList)) == ErrorCode.NoError && benchList != null)
            {
                BencheList = benchList;
            }
        }

        public void LoadDevices()
        {
            ObservableCollection<DeviceSetting> deviceList = null;

            if (TestServiceExecutor.Execute(client => client.GetDeviceList(out deviceList)) == ErrorCode.NoError && deviceList != null)
            {
                // Both lists are rebuilt only on success, and each device goes into exactly one of
                // them.
                DeviceList = new ObservableCollection<DeviceSetting>();
                OsciloscopeDeviceList = new ObservableCollection<DeviceSetting>();
                foreach (DeviceSetting device in deviceList)
                {                    
                    // DeviceType must be an integer string here, since Int32.Parse throws on
                    // anything else.
                    if (DeviceHelper.IsOscilloscopeDevice(Int32.Parse(device.DeviceType)) == false)
                    {
                        DeviceList.Add(device);
                    }
                    else
                    {
                        OsciloscopeDeviceList.Add(device);
                    }
                }
            }
        }

        public void LoadUsers()
        {
            ObservableCollection<User> userList = null;
            if (TestServiceExecutor.Execute(client => client.GetUserList(out userList)) == ErrorCode.NoError && userList != null)
            {
                UserList = userList;
            }
        }

        public void LoadRoles()
        {
            ObservableCollection<Role> roleList = null;
            if (TestServiceExecutor.Execute(client => client.GetRoleList(out roleList,2052)) == ErrorCode.NoError && roleList != null)
            {
                RoleList = roleList;
            }
        }

        public void LoadStringRes()
        {
            List<StringRes> list = null;
            if (TestServiceExecutor.Execute(client => client.GetStringRes(out list)) == ErrorCode.NoError && list != null)
            {
                StringList = list;
            }
        }

        public string GetStringRes(int id, int lcid = 2052)
        {
            string str = "";

            if (StringList != null)
            {
                // Matches both id and language code; with duplicates the first entry wins, and no
                // match or an unloaded list gives an empty string.
                var query = StringList.Where(s => s.ID == id && s.LCID == lcid).FirstOrDefault();
                if (query != null)
                    str = query.Text;
            }

            return str;
        }

        public string GetUserName(long id)
        {
            string name = "";

            // An unknown id gives an empty string, but UserList must be loaded.
            var query = UserList.Where(u => u.ID == id).FirstOrDefault();
            if (query != null)
                name = query.Name;

            return name;
        }

        public ErrorCode ChangePassword(string oldPassword, string newPassword, string confirmNewPassword)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();

            byte[] oldPasswordMd5 = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(oldPassword));
            byte[] newPasswordMd5 = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(newPassword));

            ErrorCode status = ErrorCode.NoError;
            // The confirmation is checked first, so a mismatch returns NotEqualToNewPassword even
            // if the old password is also wrong.
            if (newPassword != confirmNewPassword)
            {
                status = ErrorCode.NotEqualToNewPassword;
            }
            else
            {
                // The old password passes when the stored digest is null or empty and the entry is
                // empty, or when the stored digest equals the MD5 of the entry; after
                // ResetPassword an empty entry passes through the third test.
                if ((CurrentUser.Password==null && oldPassword=="") ||
                    (CurrentUser.Password!=null&& CurrentUser.Password.Length==0 && oldPassword=="") ||
                    (CurrentUser.Password != null && CurrentUser.Password.SequenceEqual(oldPasswordMd5)) )
                {
                    // CurrentUser must be set; its new digest is assigned before the server call,
                    // the whole user is sent, and the server's ErrorCode becomes the result.
                    CurrentUser.Password = newPasswordMd5;
                    status = TestServiceExecutor.Execute(client => client.ChangePassword(CurrentUser));
                }
                else
                {
                    status = ErrorCode.InvalidOldPassword;
                }
            }

            return status;
        }

        public ErrorCode ResetPassword(User u)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();

            // The reset password is the empty string, hashed like any other; the whole user is
            // sent through UpdateUser and its ErrorCode returned.
            byte[] passwordMd5 = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(""));
            u.Password = passwordMd5;

            return TestServiceExecutor.Execute(client => client.UpdateUser(u));
        }

        public string GetWorkDataFolder()
        {
            // With the default WorkFolder this yields c:\DAQTestClient_Data\Data\ with a trailing
            // separator.
            return WorkFolder + "\\Data\\";
        }

        public void LoadNavigationRootData()
        {
            // Builds the root exactly as Login does from the current SystemSetting and
            // CurrentUser; the fourth argument is true when ChIdentifier is Terminal.
            NavigatorRoot = new RootItemDataModel("home", false, "Offline", SystemSetting.ChIdentifier == ChannelIdentifiers.Terminal, CurrentUser,2052);
        }

       
        private void OnTestServerFatalError()
        {
            if (TestServerFatalErrorEvent != null)
            {
                TestServerFatalErrorEvent(this, null);
            }
        }

        private void OnTestServerCommError()
        {
            if (TestServerCommErrorEvent != null)
            {
                TestServerCommErrorEvent(this, null);
            }
        }

        private System.Version GetVersion()
        {
            // This assembly version is what Login sends to the server and reports back as
            // clientVersion.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
