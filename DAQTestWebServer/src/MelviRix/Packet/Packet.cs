/*
 * Holders of arguments and results for service calls: each FuncParam subclass groups the public
 * fields one operation needs, with fields under an out comment holding results. NetworkSetting and
 * CANSetting are not FuncParams and travel inside FuncParamSetSystemSetting beside SystemSetting.
 */
namespace MelviRix.Packet
{
    using System.Collections.Generic;
    using MelviRix.Message;
    using MelviRix.Test.Base;
    using MelviRix.Test.Condition;
    using MelviRix.Test.Logic;

    public class FuncParamEditDirectory : FuncParam
    {
        public TestDirectory dir; // add or edit
    }

    public class FuncParamEditProject : FuncParam
    {
        public TestSetting pjt; // add or edit
    }

    public class FuncParamEditTest : FuncParam
    {
        public TestSetting test; // add or edit
    }

    public class FuncParamEditTempUpTest : FuncParam
    {
        public TempUpTestSetting test; // add or edit

        /// <summary>
        /// Removes the first entry of GroupAmbients, GroupJudgeChs and Setting.Groups on each of
        /// four passes; each list needs at least four entries or RemoveAt(0) throws
        /// ArgumentOutOfRangeException, possibly after the lists were partly trimmed. Example: six
        /// entries in each leave the former fifth and sixth.
        /// </summary>
        public void RemoveDefaultGroups()
        {
            for (var n = 0; n < 4; ++n)
            {
                this.test.GroupAmbients.RemoveAt(0);
                this.test.GroupJudgeChs.RemoveAt(0);
                this.test.Setting.Groups.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// The delete parameters carry only the ID of the item to remove.
    /// </summary>
    public class FuncParamDeleteDirectory : FuncParam
    {
        public long dirID; // delete
    }

    public class FuncParamDeleteProject : FuncParam
    {
        public long pjtID; // delete
    }

    public class FuncParamDeleteTest : FuncParam
    {
        public long testID; // delete
    }

    public class FuncParamGetChannelRefNumList : FuncParam
    {
        public long devID;
        public Dictionary<long, int> chStatusDict;
    }

    public class FuncParamAddDevice : FuncParam
    {
        public DeviceSetting device; // add
    }

    public class FuncParamEditDevice : FuncParam
    {
        public DeviceSetting device;  // edit
    }

    public class FuncParamDeleteDevice : FuncParam
    {
        public long devID; // delete
    }

    public class FuncParamGetDevice : FuncParam
    {
        /// <summary>
        /// Pre-created so the field is not null before it is filled, unlike the device fields of
        /// the add and edit classes.
        /// </summary>
        public DeviceSetting device = new DeviceSetting();  // get
        public long nodeID;
    }

    public class FuncParamStartTestDevice : FuncParam
    {
        public TestSetting setting;
    }

    public class FuncParamStopTestDevice : FuncParam
    {
        public long testID;
    }

    public class FuncParamGetModbusDevList : FuncParam
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<ModbusDeviceInfo> devList = new List<ModbusDeviceInfo>();
    }

    public class FuncParamAddUser : FuncParam
    {
        public User user; // add
    }

    public class FuncParamEditUser : FuncParam
    {
        public User user; // edit
    }

    public class FuncParamDeleteUser : FuncParam
    {
        public long userID; // delete
    }

    public class FuncParamChangeUserPassword : FuncParam
    {
        /// <summary>
        /// Only the three password strings are held; nothing here checks that the new and confirm
        /// values match.
        /// </summary>
        public User user;
        public string oldPassword;
        public string newPassword;
        public string confirmNewPassword;
    }

    /// <summary>
    /// Names a file by path with an int start position and maximum size, a finished flag and a byte
    /// array; the int fields cap both numbers at int.MaxValue.
    /// </summary>
    public class FuncParamGetDataFile : FuncParam
    {
        public string filePath;
        public int fileStartPos;
        public int maxSize;
        public bool finished;
        public byte[] data;
    }

    public class FuncParamMakeCSV : FuncParam
    {
        public long testID;
        public string dataFolder;
        public string devInfo;
        public byte[] dispSetting;

        // out
        public string csvFilePath;
        /// <summary>
        /// An int, so it can express at most int.MaxValue bytes.
        /// </summary>
        public int csvFileSize;
    }

    public class FuncParamExportBinary : FuncParam
    {
        public long testID;
        public string dataFolder;

        // out
        public string binFilePath;
        public int binFileSize;
    }

    /// <summary>
    /// Plain value holder with no validation of addresses or credentials.
    /// </summary>
    public class NetworkSetting
    {
        public string staticIP;
        public bool apMode;
        public string apName;
        public string apPassword;
        public string apIP;
        public string wifiName;
        public string wifiPassword;
    }

    public class CANSetting
    {
        public bool enable;
        public int baudRate;
        public int frameFormat;
        public int startAddress;
        public int byteOrder;
    }

    public class FuncParamMakeDBC : FuncParam
    {
        public long testID;

        // out
        public byte[] dbc;
    }

    public class FuncParamSetSystemSetting : FuncParam
    {
        public SystemSetting sysSetting;
        public NetworkSetting network;
        public CANSetting can;
    }

    public class FuncParamGetConditionList : FuncParam
    {
        /// <summary>
        /// Left null until assigned, as are the status and message lists below, unlike the list in
        /// FuncParamGetModbusDevList.
        /// </summary>
        public List<ConditionSetting> Conditions;
    }

    public class FuncParamResetUserPassword : FuncParam
    {
        public User user;
    }

    public class FuncParamGetTestAlarm : FuncParam
    {
        public long id;
        public bool isHold;
    }

    public class FuncParamGetTestDeviceStatus : FuncParam
    {
        public long id;
        public List<DeviceCommStatus> statuses;
    }

    public class FuncParamGetInstantMessage : FuncParam
    {
        public long startno;
        public long endno;
        public List<InstantMessage> msgList;
    }

    public class FuncParamGetInstantMessageByTime : FuncParam
    {
        public System.DateTime startTime;
        public List<InstantMessage> msgList;
    }
}
