/*
 * Parameter classes for the request and reply functions carried by FuncBlock, each holding the
 * fields of one function and travelling as JSON inside the packet. FuncBlock finds the class by
 * appending the FuncType member name to "MelviRix.Packet.FuncParam". A class name must therefore
 * match its enum member exactly, and renaming either side stops that parameter from being decoded.
 * Fields are public, which Newtonsoft serializes by default. Lists initialized inline start empty
 * on a new instance; the others stay null until set.
 */
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;

namespace MelviRix.Packet
{
    /// <summary>
    /// Empty base type, so FuncBlock.param can hold any of the classes below.
    /// </summary>
    public class FuncParam
    {
    }

    public class FuncParamConnect : FuncParam
    {
        public string clientID;
        public bool reconnected;
    }

    public class FuncParamLogin : FuncParam
    {
        public string userName;
        public string password;
        public SystemSetting sysSetting;
        public ServerInfo svrInfo;
        public NetworkSetting network;
        public CANSetting can;
    }

    public class FuncParamOpenTest : FuncParam
    {
        public long testID;
        public long testType;
        public TestSetting setting;
    }

    public class FuncParamTestAction : FuncParam
    {
        public long testID;
        public TestActionType actionType;
    }

    /// <summary>
    /// The three lists are created empty, so a new instance can be filled with Add without null
    /// checks.
    /// </summary>
    public class FuncParamGetTestData : FuncParam
    {
        public long testID;
        public long startNo;
        public long endNo;
        public TestRunStatus status;
        public string relativeFilePath;
        public int dataNum;
        public long originNo;
        public DateTime originTime;
        public double interval;
        public List<TagInfo> tags = new List<TagInfo>();
        public List<short> alarmTypes = new List<short>();
        public List<double> alarmValues = new List<double>();
    }

    /// <summary>
    /// Newtonsoft writes the data byte array as a base64 string inside the JSON.
    /// </summary>
    public class FuncParamGetTestRawData : FuncParam
    {
        public long testID;
        public long startNo;
        public long endNo;
        public TestRunStatus status;
        public string relativeFilePath;
        public byte[] data;
    }

    public class FuncParamGetTestDisplaySetting : FuncParam
    {
        public long testID;
        public byte[] data;
    }

    public class FuncParamUpdateTestDisplaySetting : FuncParam
    {
        public long testID;
        public byte[] data;
    }

    public class FuncParamGetDirectoryList : FuncParam
    {
        public long nodeID;
        public Node node;
        public List<TestDirectory> dirList = new List<TestDirectory>();
    }

    public class FuncParamGetSubNodes : FuncParam
    {
        public long nodeID;
        public Node node;
        public List<Node> nodeList = new List<Node>();
    }

    public class FuncParamGetTestNode : FuncParam
    {
        public long nodeID;
        public TestNode node = new TestNode();
    }

    public class FuncParamGetTestList : FuncParam
    {
        public long nodeID;
        public Node node;
        public List<TestNode> nodeList = new List<TestNode>();
    }

    /// <summary>
    /// Same fields as FuncParamGetTestList, kept as a separate type because the class is chosen by
    /// function name.
    /// </summary>
    public class FuncParamGetProjectList : FuncParam
    {
        public long nodeID;
        public Node node;
        public List<TestNode> nodeList = new List<TestNode>();
    }

    public class FuncParamGetDeviceList : FuncParam
    {
        public bool notCheckNode;
        public long nodeID;
        public Node node;
        /// <summary>
        /// Has no initializer, so it is null unless the sender fills it.
        /// </summary>
        public List<DeviceSetting> devices;
    }

    public class FuncParamGetRoleList : FuncParam
    {
        public long nodeID;
        public Node node;
        public List<Role> roles;
    }

    public class FuncParamGetUserList : FuncParam
    {
        public long nodeID;
        public Node node;
        public List<User> users;
    }

    public class FuncParamGetTestStatus : FuncParam
    {
        public long testID;
        public TestRunStatus status;
    }

    public class FuncParamMakeReport : FuncParam
    {
        public long testID;
        public string dataFolder;
        public string devInfo;
        public byte[] dispSetting;
        public bool skipMake;
        public string rptFilePath;
        public int rptFileSize;
    }

    public class FuncParamGetDirectory : FuncParam
    {
        public long nodeID;
        public TestDirectory dir = new TestDirectory();
    }

    public class FuncParamGetProject : FuncParam
    {
        public long nodeID;
        public TestSetting setting = new TestSetting();
    }

    public class FuncParamGetServerStatus : FuncParam
    {
        public ServerStatus status;
    }

    public class FuncParamGetRunningTestList : FuncParam
    {
        public List<TestNode> nodeList;
    }

    public class FuncParamAddDirectory : FuncParam
    {
        public TestDirectory dir;
    }

    public class FuncParamAddProject : FuncParam
    {
        public TestSetting pjt;
    }

    public class FuncParamGetItemByRefID : FuncParam
    {
        public long refId;
        public TestSetting param;
    }

    public class FuncParamAddTest : FuncParam
    {
        public TestSetting test;
    }

    public class FuncParamAddTempUpTest : FuncParam
    {
        public TempUpTestSetting test;

        /// <summary>
        /// Removes the first four entries of three lists in step, so their indexes stay aligned;
        /// e.g. six groups leave two. Each list needs at least four items, or RemoveAt(0) throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void RemoveDefaultGroups()
        {
            for (int i = 0; i < 4; i++)
            {
                test.GroupAmbients.RemoveAt(0);
                test.GroupJudgeChs.RemoveAt(0);
                test.Setting.Groups.RemoveAt(0);
            }
        }
    }
}
