using System;
using System.ComponentModel;
using System.Security.Cryptography;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 设备中可以被定义的通道类型, 包涵通道和终端两种, 其中终端在测试进行中可以被自由替换
    /// </summary>
    public enum ChannelIdentifiers
    {
        Channel = 0,
        Terminal
    }

    public enum TrendTimeMode
    {
        /// <summary>
        /// 绝对时间方式
        /// </summary>
        Absolute = 0,
        /// <summary>
        /// 测试开始持续的经过时间方式
        /// </summary>
        Relative
    }

    public enum SystemLanguage
    {
        Chinese = 0,
        English,
        Japanese,
        // Used by 008 App (splash image); GetSystemLanguage never returns it.
        Korean = 3
    }

    /// <summary>
    /// 节点类型
    /// 记录保存类型相关, 请不要打乱排列
    /// </summary>
    public enum NodeType : Int64
    {
        None = 0,
        Root = 1,
        ProjectFolder = 2,
        ProjectSubFolder = 3,
        Project = 4,
        TempupProject = 18,
        BenchFolder = 6,
        Bench = 7,
        DeviceFolder = 8,
        Device = 9,
        PermitFolder = 10,
        UserFolder = 11,
        User = 12,
        RoleFolder = 13,
        Role = 14,
        SearchFolder = 15,
        OfflineData = 16,
        Test = 17,
        // Kinds used by 008's tree code (MainWindow) that the list above does not hold.
        MONITOR_SETTING = 19,
        TREND_VIEW_SETTING = 20,
        WAVE_VIEW_SETTING = 21,
        DIGITAL_VIEW_SETTING = 22,
        THREAD = 23,
        UNIT = 24,
        OFFLINE_DIR = 25,
        /// <summary>
        /// Not a kind: the fixed ID of the offline-data tree node (036 offlineDataNodeID), which 008
        /// compares with a node's ID.
        /// </summary>
        SubOffline = 8,

        Custom = 1000
    }

    /// <summary>The owner of the nodes the system makes (ownerId 0 in the database).</summary>
    public enum OwnerType
    {
        system = 0
    }

    /// <summary>
    /// The offline-data tree node's ID is offlineID plus the data type (035); for unknown data it
    /// is NodeType.SubOffline, which 008 and 036 compare with.
    /// </summary>
    public enum OfflineTypeID : long
    {
        offlineID = NodeType.SubOffline
    }

    public enum OfflineDataType : long
    {
        unknown = 0
    }

    [Flags]
    public enum TestRunStatus
    {
        None = 0,
        Created = 0x0001, Running = 0x0002, Finished = 0x0004, Abnormal = 0x0008,
        StopConditionMatched = 0x0010, StartConditionMatched = 0x0020,
        TestPausing = 0x0040,
        // The test stopped because a device failed (018 CheckStopCondition).
        StopByDevice = 0x0080,
        RunMask = 0x000F,
        ConditionMask = 0x00F0
    };

    public enum NodeActionType
    {
        Copy = 0,   //复制
        Edit,       //编辑
        Delete,     //删除
        View,       //查看
        CreateSubNode,  //在下层生成一个节点
        PasteSiblingNode,   // 同级粘贴
        PasteSubNode,   //下层粘贴
        Export,       //数据输出
        Import        //数据导入
    }

    public enum AccessType
    {
        None = 0,
        Monitor,
        Operator,
        Editor,
        Owner,
    }

    public enum PermissionType
    {
        ManageDevice = 0,
        ManageBench,
        ManageFolder,
        ManageProject,
        ManageTest,
        StartStop,
        ExportData,
        MakeStatistic,
        CreateReport,
        AddMark,
        AckAlarm,
        SearchData,
        ManageCondition,
        ManageSystemSetting,
        Backup,
        ManagePermission,
        // The schedule items of 008's tree menu.
        TIME_SCHEDULE_MANAGE
    }
}
