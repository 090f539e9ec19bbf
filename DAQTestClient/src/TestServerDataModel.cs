/*
 * Keeps the client's copy of server-side data and wraps the calls to the test server. Login builds
 * net.tcp addresses for the test and file services, opens both, sends an MD5 hash of the password
 * and, if that succeeds, loads settings, conditions, Modbus devices, benches, devices, users,
 * roles and strings into properties. It then picks the current user, builds the navigator root and
 * forwards fatal executor errors to TestServerFatalErrorEvent. Most Load methods replace their
 * property only when Execute returns NO_ERROR and the result is non-null, so a failed reload keeps
 * the earlier data; LoadModbusDevList falls back to an empty list instead. Logout detaches that
 * forwarding, logs out and closes both connections.
 */
using MelviRix.Message;

using MelviRix.Test.Base;

using MelviRix.Test.Condition;
using MelviRix.Test.Navigation;
using MelviRix.Test.Panel;

using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Collections.Generic;

using MelviRix.TestServer;
using MelviRix.FileService;

namespace IxvoTro
{
    public class TestServerDataModel : IServerDataModel
    {
        // The servers' ports, from the settings TestServerPortNo and FileServerPortNo (6000 and 6001 without them).
        private static readonly ushort testServerPoint = ushort.Parse(System.Configuration.ConfigurationManager.AppSettings["TestServerPortNo"] ?? "6000");
        /// <summary>
        /// A value that is not a whole number from 0 to 65535 makes Parse throw when the type is
        /// first used.
        /// </summary>
        private static readonly ushort fileServerPoint = ushort.Parse(System.Configuration.ConfigurationManager.AppSettings["FileServerPortNo"] ?? "6001");

        /// <summary>
        /// Created on the first read of DataModel and reused after that; the public constructor
        /// still allows separate instances.
        /// </summary>
        private static TestServerDataModel model;
        public static TestServerDataModel DataModel
        {
            get
            {
                if (model == null)
                {
                    model = new TestServerDataModel();
                }
                return model;
            }
        }

        //
        //  DAQTestServer 통신 실패시 발생하는 이벤트와 핸들러
        //

        public EventHandler TestServerFatalErrorEvent;

        public EventHandler TestServerCommErrorEvent;

        public string SelectedNodeName
        {
            get; set;
        }

        public string SelectedParentNodeName
        {
            get; set;
        }

        public string HostName 
        {
            get; set;
        }

        public bool IsLocalAccess
        {
            get
            {
                // The comparison ignores case and accepts only these two exact strings, so any
                // other local name or address counts as remote. A null HostName gives false.
                return (String.Compare(HostName, "localhost", true) == 0 || String.Compare(HostName, "127.0.0.1", true) == 0);
            }
        }

        public bool IsDemoMode
        {
            get; set;
        }

        public string WorkFolder
        {
            get; set;
        }

        public int DataBlockSize
        {
            get; set;
        }

        public RootItemDataModel NavigatorRoot { get; set; }

        public SystemSetting SystemSetting { get; set; }
        public AppSetting AppSetting { get; set; }

        public BackupSetting BackupSetting { get; set; }

        public ObservableCollection<ConditionSetting> ConditionList { get; set; }

        public ObservableCollection<ModbusDeviceInfo> ModbusDevList { get; set; } // server에서 transfer 될 정보

        public ObservableCollection<BenchSetting> BencheList { get; set; }

        public ObservableCollection<DeviceSetting> DeviceList { get; set; }
        public ObservableCollection<DeviceSetting> OsciloscopeDeviceList { get; set; }

        public ObservableCollection<User> UserList
        {
            get; set;
        }

        public ObservableCollection<Role> RoleList { get; set; }
        public User CurrentUser { get; set; }
        public List<StringRes> StringList { get; set; }

        // 오프라인 실행시 (반응시험 종료 후에만 사용 가능함)
        // 파일 일때 파일(시험데이터, 보고서)을 읽는데 참조하는 폴더
        public string OfflineTestDataPath { get; set; }

        // 오프라인에서 사용하는 시험정보 ==> 일단은 file 읽은 상황에서 필요한 정보
        // Navigator Panel에서 시험종료 후 시험정보 읽을때 참조
        public TestSetting OfflineTestSetting { get; set; }

        //
        // ServerInfo 추가
        //
        public ServerInfo SvrInfo { get; set; } // temp -> server의 channel, model에 대한 정보
        
        public string ProductMode {get; set;} // temp -> client용

        public TestServerDataModel()
        {
            WorkFolder = "c:\\DAQTestClient_Data";

            // Default block size; nothing in this class reads it.
            DataBlockSize = 50000;

            SelectedNodeName = "";
            SelectedParentNodeName = "";

            SystemSetting = new SystemSetting();
            AppSetting = new AppSetting();

            // These stay null until LoadServerData fills them. FindUser and GetUserName read
            // UserList directly, so they need a successful login first.
            BackupSetting = null;

            BencheList = null;
            DeviceList = null;

            UserList = null;
            RoleList = null;

            // Takes the value WorkFolder has now; a later change to WorkFolder does not move this
            // path.
            OfflineTestDataPath = WorkFolder;
            OfflineTestSetting = null;

            CurrentUser = null;

            IsDemoMode = false;

            SvrInfo = new ServerInfo();
            ProductMode = "";
        }

        public ErrorCode Login(string hostName, string userName, string password, DateTime loginTime, out ServerInfo info, out Version serverVersion, out Version clientVersion, out TimeSpan diffTime)
        {
            HostName = hostName;

            var serverUri = "net.tcp://" + hostName + ":" + TestServerDataModel.testServerPoint.ToString();
            var fileserverUti = "net.tcp://" + hostName + ":" + TestServerDataModel.fileServerPoint.ToString();

            ErrorCode rt = ErrorCode.NO_ERROR;

            // Only the test service decides success; the result of opening the file service is not
            // checked.
            if (TestServiceExecutor.Open(serverUri) == true)
            {
                FileServiceExecutor.Open(fileserverUti);

                // Encoding.Default is the system's ANSI code page on .NET Framework. The 16-byte
                // hash is sent to the server in place of the text.
                var passwordMd5 = MD5.Create().ComputeHash(Encoding.Default.GetBytes(password));

                Version sVer = null;
                Version cVer = GetVersion();
                var diff = TimeSpan.Zero;

                // The lambda writes sVer and diff through captured locals; Execute's ErrorCode
                // says whether the call succeeded.
                rt = TestServiceExecutor.Execute((client) =>
                {
                    client.Login(cVer, loginTime, userName, passwordMd5, out sVer, out diff);
                }
                );

                var serverInfo = new ServerInfo();

                if (rt == ErrorCode.NO_ERROR)
                {
                    serverVersion = sVer;
                    clientVersion = cVer;
                    diffTime = diff;

                    // The data must load before the user lookup, which reads UserList. A name
                    // missing from the list leaves CurrentUser null.
                    LoadServerData();

                    CurrentUser = UserList.Where(u => u.Name == userName).FirstOrDefault();
                    // Builds the same root as LoadNavigationRootData, using the system setting
                    // that was just loaded.
                    NavigatorRoot = new RootItemDataModel("home", false, "Offline", SystemSetting.ChIdentifier == ChannelIdentifiers.Terminal, CurrentUser, SystemSetting.Setting.GetSystemLCID());
                    // Fatal errors reach TestServerFatalErrorEvent only after a successful login;
                    // Logout detaches this again.
                    TestServiceExecutor.FatalErrorEvent = (a, b) =>
                    {
                        OnTestServerFatalError();
                    };

                    // The result code is ignored; if the call does not run, info stays the empty
                    // ServerInfo created above.
                    TestServiceExecutor.Execute((client) =>
                    {
                        client.GetServerInfo(out serverInfo);
                    }
                    );
                }
                else
                {
                    // A refused login still reports whatever server version the call set, or null,
                    // and resets the time difference.
                    serverVersion = sVer;
                    clientVersion = cVer;
                    diffTime = TimeSpan.Zero;
                }

                info = serverInfo;
            }
            else
            {
                // The test service could not be opened: no server version, the client's own
                // version, an empty ServerInfo and CLIENT_DAQ_CONNECT_FAIL.
                serverVersion = null;
                clientVersion = GetVersion();
                diffTime = TimeSpan.Zero;
                info = new ServerInfo();
                rt = ErrorCode.CLIENT_DAQ_CONNECT_FAIL;
            }

            return rt;
        }

        public virtual void Logout()
        {
            // Detached before the logout call and the closing, so later executor errors are no
            // longer forwarded.
            TestServiceExecutor.FatalErrorEvent = null;

            TestServiceExecutor.Execute((client) =>
           {
               client.Logout();
           }
            );

            // The test service is closed before the file service, and the current user is cleared
            // last.
            TestServiceExecutor.Close();

            FileServiceExecutor.Close();

            CurrentUser = null;
        }

        // PC Server살아있는지 1초단위로 체크 
        public void KeepAlive()
        {
            TestServiceExecutor.Execute((client) =>
            {
                client.KeepAlive(); // DAQTestServer활성 check(1초단위 체크)
            }
          );
        }

        /// <summary>
        /// Requests messages from number startNo, with -1 as the second argument. messageList is
        /// set even on failure, possibly to null, and the result is true only for NO_ERROR.
        /// </summary>
        public bool GetInstantMessage(long startNo, out List<InstantMessage> messageList)
        {
            List<InstantMessage> messages = null;

            ErrorCode rt = TestServiceExecutor.Execute((client) =>
            {
                client.GetInstantMessage(startNo, -1, out messages);
            }
           );

            messageList = messages;
            return rt == ErrorCode.NO_ERROR;
        }

        /// <summary>
        /// Works like the message-number overload, but selects the messages by their time.
        /// </summary>
        public bool GetInstantMessage(DateTime startTime, out List<InstantMessage> messageList)
        {
            List<InstantMessage> messages = null;
            ErrorCode rt = TestServiceExecutor.Execute((client) =>
            {
                client.GetInstantMessageByTime(startTime, out messages);
            }
           );

            messageList = messages;
            return rt == ErrorCode.NO_ERROR;
        }

        public void LoadServerData()
        {
            // The system setting is loaded first, because LoadRoles asks for its LCID.
            LoadSystemSetting();
            LoadBackupSetting();
            LoadConditionSetting();
            LoadModbusDevList();

            // Must run after LoadModbusDevList, which never leaves the list null, and before
            // LoadDevices, which sorts devices with DeviceHelper.
            DeviceHelper.Setup(ModbusDevList.ToList());

            LoadBenches();
            LoadDevices();
            LoadUsers();
            LoadRoles();
            LoadStringRes();
        }

        /// <summary>
        /// Returns the first user with that ID, or null if there is none.
        /// </summary>
        public User FindUser(long userID)
        {
            return UserList.Where(u => u.ID == userID).FirstOrDefault();
        }

        public void LoadSystemSetting()
        {
            SystemSetting s = null;

            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetSystemSetting(out s);
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (s != null)
                {
                    // Replaces this model's instance, then copies six fields into the shared
                    // SystemSetting.Setting, so code reading that object also sees the server
                    // values.
                    SystemSetting = s;

                    SystemSetting.Setting.ID = s.ID;

                    SystemSetting.Setting.ChIdentifier = s.ChIdentifier;

                    SystemSetting.Setting.DefaultBaseTemperature = s.DefaultBaseTemperature;

                    SystemSetting.Setting.DefaultInterval = s.DefaultInterval;

                    SystemSetting.Setting.TimeMode = s.TimeMode;

                    SystemSetting.Setting.DataFolder = s.DataFolder;

                }
            }
        }

        public void LoadBackupSetting()
        {
            BackupSetting s = null;

            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetBackupSetting(out s);
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (s != null)
                {
                    BackupSetting = s;
                }
            }
        }

        public void LoadConditionSetting()
        {
            ObservableCollection<ConditionSetting> conditionList = null;

            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetConditionList(out conditionList);
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (conditionList != null)
                {
                    ConditionList = conditionList;
                }
            }
        }
        
        // client 시작 시 server에 데이터 load요청
        public void LoadModbusDevList()
        {
            ObservableCollection<ModbusDeviceInfo> modbusDevList = null;

            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetSupportedModbusDevList(out modbusDevList);
            }
            ) == ErrorCode.NO_ERROR && modbusDevList != null)
            {
                // A failed call or a null result still leaves a usable empty collection, so ToList
                // in LoadServerData cannot hit null.
                ModbusDevList = modbusDevList;
            }
            else
            {
                ModbusDevList = new ObservableCollection<ModbusDeviceInfo>();
            }
        }

        public void LoadBenches()
        {
            ObservableCollection<BenchSetting> benchList = null;

            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetBenchList(out benchList);
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (benchList != null)
                {
                    BencheList = benchList;
                }
            }
        }

        public void LoadDevices()
        {
            ObservableCollection<DeviceSetting> deviceList = null;

            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetDeviceList(out deviceList);
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (deviceList != null)
                {
                    // Both lists are built fresh. A device whose DeviceType is "3" is tested with
                    // IsOscilloscopeDevice(3), and a non-numeric DeviceType makes int.Parse throw
                    // partway through the loop.
                    DeviceList = new ObservableCollection<DeviceSetting>();
                    OsciloscopeDeviceList = new ObservableCollection<DeviceSetting>();

                    foreach (var device in deviceList)
                    {
                        if (!DeviceHelper.IsOscilloscopeDevice(int.Parse(device.DeviceType)))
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
        }

        public void LoadUsers()
        {
            ObservableCollection<User> userList = null;
            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetUserList(out userList);
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (userList != null)
                {
                    UserList = userList;
                }
            }
        }

        public void LoadRoles()
        {
            ObservableCollection<Role> roleList = null;
            if (TestServiceExecutor.Execute((client) =>
            {
                // Role names are requested in the system's LCID.
                client.GetRoleList(out roleList, SystemSetting.Setting.GetSystemLCID());
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (roleList != null)
                {
                    RoleList = roleList;
                }
            }
        }

        public void LoadStringRes()
        {
            List<StringRes> list = null;
            if (TestServiceExecutor.Execute((client) =>
            {
                client.GetStringRes(out list);
            }
            ) == ErrorCode.NO_ERROR)
            {
                if (list != null)
                {
                    StringList = list;
                }
            }
        }

        /// <summary>
        /// Returns the text of the first entry matching both the ID and the LCID, which defaults to
        /// 2052. If the list is not loaded or nothing matches, the result is "".
        /// </summary>
        public string GetStringRes(int id, int lcid = 2052)
        {
            string s = "";

            if (StringList != null)
            {
                var res = StringList.Where(r => r.ID == id && r.LCID == lcid).FirstOrDefault();

                if (res != null)
                {
                    s = res.Text;
                }
            }

            return s;
        }

        /// <summary>
        /// Returns "" when no user has the ID.
        /// </summary>
        public string GetUserName(long id)
        {
            string name = "";

            var user = UserList.Where(u => u.ID == id).FirstOrDefault();

            if (user != null)
            {
                name = user.Name;
            }

            return name;
        }

        /// <summary>
        /// A mismatched confirmation is checked first. The old password is accepted when the stored
        /// hash is null or empty and oldPassword is "", or when the stored hash equals
        /// MD5(oldPassword) byte for byte. For example, a stored empty array with oldPassword ""
        /// passes.
        /// </summary>
        public ErrorCode ChangePassword(string oldPassword, string newPassword, string confirmNewPassword)
        {
            var md5 = MD5.Create();
            var oldPasswordMd5 = md5.ComputeHash(Encoding.Default.GetBytes(oldPassword));
            var newPasswordMd5 = md5.ComputeHash(Encoding.Default.GetBytes(newPassword));

            ErrorCode rt = ErrorCode.NO_ERROR;

            if (newPassword != confirmNewPassword)
            {
                rt = ErrorCode.NOT_EQUAL_WITH_NEW_PASSWORD;
            }
            else if (((CurrentUser.Password == null) && oldPassword == "") ||
                    ((CurrentUser.Password != null && CurrentUser.Password.Length == 0) && oldPassword == "") ||
                    (CurrentUser.Password != null && Enumerable.SequenceEqual(CurrentUser.Password, oldPasswordMd5)))
            {
                CurrentUser.Password = newPasswordMd5;

                rt = TestServiceExecutor.Execute((client) =>
                {
                    client.ChangePassword(CurrentUser);
                }
                );
            }
            else
            {
                rt = ErrorCode.NOT_EQUAL_WITH_CURRENT_PASSWORD;
            }

            return rt;
        }

        /// <summary>
        /// Stores MD5 of the empty string rather than an empty array, so after a reset
        /// ChangePassword accepts an old password of "" through the hash comparison.
        /// </summary>
        public ErrorCode ResetPassword(User u)
        {
            var md5 = MD5.Create();
            var newPasswordMd5 = md5.ComputeHash(Encoding.Default.GetBytes(""));

            ErrorCode rt = ErrorCode.NO_ERROR;

            u.Password = newPasswordMd5;
            rt = TestServiceExecutor.Execute((client) =>
            {
                client.UpdateUser(u);
            }
            );

            return rt;
        }

        public string GetWorkDataFolder()
        {
            // With the default WorkFolder this gives "c:\DAQTestClient_Data\Data\".
            return WorkFolder + "\\Data\\";
        }

        public void LoadNavigationRootData()
        {
            NavigatorRoot = new RootItemDataModel("home", false, "Offline", SystemSetting.ChIdentifier == ChannelIdentifiers.Terminal, CurrentUser, SystemSetting.Setting.GetSystemLCID());
        }

        private void OnTestServerFatalError()
        {
            // Raised with this model as sender and null event arguments.
            if(TestServerFatalErrorEvent != null)
            {
                TestServerFatalErrorEvent.Invoke(this, null);
            }
        }

        private void OnTestServerCommError()
        {
            if (TestServerCommErrorEvent != null)
            {
                TestServerCommErrorEvent.Invoke(this, null);
            }
        }

        private Version GetVersion()
        {
            // Reads the version of the assembly that contains this class; Login sends it to the
            // server as the client version.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            return version;
        }
    }
}
