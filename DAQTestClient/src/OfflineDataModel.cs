/*
 * A singleton that implements IServerDataModel for offline use, with no server. The host is fixed
 * to localhost and the work folder and block size are fixed. Password and string lookups return
 * success or empty values without doing any work. Bench and device lists start empty, while
 * ConditionList, ModbusDevList, UserList, RoleList, StringList and CurrentUser stay null until
 * they are assigned.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Navigation;
using MelviRix.Test.Panel;
using System;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Collections.Generic;
namespace IxvoTro
{
    class OfflineDataModel : IServerDataModel
    {
        /// <summary>
        /// Created on the first read of DataModel and reused after that.
        /// </summary>
        static OfflineDataModel model = null;
        public static OfflineDataModel DataModel
        {
            get
            {
                if (model == null)
                    model = new OfflineDataModel();
                return model;
            }
        }
        // 관리자가 표시/수정/이용할수 있는 메뉴들의 목록(그룹, 장치, 통신줄, 시험대, 출력현시뷰들)
        public RootItemDataModel NavigatorRoot { get; set; }
        public string SelectedNodeName { get; set; }        //$ 편집해야 하는 시험대의 이름 (시험대 입력/수정메뉴선택시 설정된다.)
        public string SelectedParentNodeName { get; set; }  //$

        /// <summary>
        /// The setter ignores its value, so HostName is always localhost and IsLocalAccess is
        /// always true.
        /// </summary>
        public string HostName { get { return "localhost"; } set { } }
        public bool IsLocalAccess
        {
            get {
                return (String.Compare(HostName, "localhost", true) == 0 || String.Compare(HostName, "127.0.0.1", true) == 0); ;
            }
        }

        // 이는 정형 입력돤 비시험위한 Demo 시험대, 장치를 추가하였기때문에 보관하는 임시적인 속성이다. 
        // 이에 기초하여 Run 에서는 비시험 임의값발생을 진행하고 시험검사기능을 끄게 된다.
        public bool IsDemoMode { get; set; }
        public string WorkFolder { get; set; }
        public int DataBlockSize { get; set; }
        public SystemSetting SystemSetting { get; set; }
        public AppSetting AppSetting { get; set; }  // 프로그램 사용중에 수정이 허용되지 않는 설정값, (from app.exe.config)
        public ObservableCollection<ConditionSetting> ConditionList { get; set; }       // 조건검사방법
        public ObservableCollection<ModbusDeviceInfo> ModbusDevList { get; set; }
        public ObservableCollection<DeviceSetting> OsciloscopeDeviceList { get; set; }  // 示波器设备
        public ObservableCollection<User> UserList { get; set; }        // 使用者(관리자)
        public ObservableCollection<Role> RoleList { get; set; }           // Role
        public User CurrentUser { get; set; }                   //* 현재 프로그램을 이용하고있는 사용자
        public List<StringRes> StringList { get; set; }         //$ 多言語化用のStringResource
        public string GetStringRes(int id, int lcid = 0x0804)     //$ 多言語化用の翻訳化処理
        {
            // Returns an empty string for every id and lcid.
            return "";
        }
        public string GetUserName(long id)
        {
            return "";
        }


        public ObservableCollection<BenchSetting> BencheList { get; set; } = new ObservableCollection<BenchSetting>();
        public ObservableCollection<DeviceSetting> DeviceList { get; set; } = new ObservableCollection<DeviceSetting>();

        public String OfflineTestDataPath { get; set; }
        public TestSetting OfflineTestSetting { get; set; }

        public ServerInfo SvrInfo { get; set; }     //$ 서버정보(고객버전, 사용자증가수, 검사수준 등)
        public String ProductMode { get; set; }

        public OfflineDataModel()
        {
            WorkFolder = @"c:\DAQTestClient_Data";
            DataBlockSize = 50000;

            // The navigator label is read from the IDS_OfflineData entry in the IxvoTro.Resource
            // resources.
            string navName = new ResourceManager("IxvoTro.Resource", typeof(Resource).Assembly).GetString("IDS_OfflineData");
            NavigatorRoot = new RootItemDataModel(this.HostName, true, navName, true, null, 2052);
            // Offline test data defaults to the work folder itself.
            OfflineTestDataPath = WorkFolder;
            OfflineTestSetting = null;

            AppSetting = new AppSetting();
            IsDemoMode = false;
            SystemSetting = new SystemSetting();
            OsciloscopeDeviceList = new ObservableCollection<DeviceSetting>();
            SvrInfo = new ServerInfo();
        }
        public ErrorCode ChangePassword(string oldPassword, string newPassword, string confirmNewPassword)
        {
            // Nothing is checked or stored. Every call reports NoError.
            return ErrorCode.NoError;
        }
        public ErrorCode ResetPassword(User u)
        {
            return ErrorCode.NoError;
        }
        public string GetWorkDataFolder()
        {
            // With the default folder this gives c:\DAQTestClient_Data\Data\, with a trailing
            // backslash.
            return WorkFolder + @"\Data" + @"\";
        }
    }
}
