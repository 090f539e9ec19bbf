/*
 * Copies values in both directions between database row objects (the TB-prefixed types) and
 * in-memory setting objects for system settings, tree nodes, benches, terminals, devices,
 * channels, tests, directories, conditions, permits, users and roles. Each Convert overload takes
 * its source first and its destination second, so the argument order picks the direction. Most
 * fields map one to one, with casts between enums and stored integers. A few values are packed
 * into other forms: device credentials go into a fixed 240-byte blob of three UTF-16 slots, and
 * node visibility user IDs go into a flat array of 8-byte longs. A test's used device IDs become a
 * comma-separated string built from its groups' channels. The private helpers keep no state and
 * are called only by these overloads, in pairs that mirror each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Data.Core;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Static mapper whose overloads differ only by parameter order: Convert(TBNode, Node) reads a
    /// row into a Node, and Convert(Node, TBNode) writes the Node back into the row.
    /// </summary>
    class DataConvertor
    {
        /// <summary>
        /// Byte length of each login slot. Encoding.Unicode uses 2-byte code units, so one slot
        /// holds 40 characters, and three slots make the 240-byte login blob.
        /// </summary>
        const int stringSize = 80;

        #region SystemSetting
        /// <summary>
        /// The identifier and timeMode integer columns are cast straight to enums. C# enum casts do
        /// not check range, so an unknown stored number becomes an undefined enum value rather than
        /// an error.
        /// </summary>
        public static void Convert(TBSystemSetting dbData, SystemSetting setting)
        {
            setting.ID = dbData.id;
            setting.ChIdentifier = (ChannelIdentifiers)dbData.identifier;
            setting.DefaultBaseTemperature = dbData.baseTemp;
            setting.DefaultInterval = dbData.interval;
            setting.TimeMode = (TrendTimeMode)dbData.timeMode;
        }

        public static void Convert(SystemSetting setting, TBSystemSetting dbData)
        {
            dbData.id = setting.ID;            
            dbData.identifier = (int)setting.ChIdentifier;
            dbData.baseTemp = setting.DefaultBaseTemperature;
            dbData.interval = setting.DefaultInterval;
            dbData.timeMode = (int)setting.TimeMode;
        }
        #endregion

        #region Node
        /// <summary>
        /// RefID takes the row's own id. The visibility bytes are decoded into AccessableUserIDs,
        /// and a null or empty buffer becomes a list holding only User.AllUserID.
        /// </summary>
        public static void Convert(TBNode dbData, Node setting)
        {
            setting.RefID = dbData.id;
            setting.Type = dbData.type;
            setting.ParentID = dbData.parentId;
            setting.ParentType = dbData.parentType;
            setting.Name = dbData.name;

            setting.CreateTime = dbData.createTime;
            setting.UpdateTime = dbData.updateTime;
            setting.OwnerID = dbData.ownerId;
            setting.OrderNo = dbData.orderNo;
            setting.AccessableUserIDs = ParseLongArrayBuffer(dbData.visibility);
        }

        /// <summary>
        /// If setting.AccessableUserIDs is empty, MakeLongArrayBuffer appends -1 to that same list,
        /// so saving a Node can change the Node itself.
        /// </summary>
        public static void Convert(Node setting, TBNode dbData)
        {
            dbData.id = setting.RefID;
            dbData.type = setting.Type;
            dbData.parentId = setting.ParentID;
            dbData.parentType = setting.ParentType;
            dbData.name = setting.Name;

            dbData.createTime = setting.CreateTime;
            dbData.updateTime = setting.UpdateTime;
            dbData.ownerId = setting.OwnerID;
            dbData.orderNo = setting.OrderNo;
            dbData.visibility = MakeLongArrayBuffer(setting.AccessableUserIDs);
        }
        #endregion

        #region Bench
        /// <summary>
        /// The bench row has no terminal data, so Terminals is replaced with a new empty
        /// collection, and any terminals already on the setting are discarded.
        /// </summary>
        public static void Convert(TBBench dbData, BenchSetting setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
            setting.Comment = dbData.comment;
            setting.Terminals = new System.Collections.ObjectModel.ObservableCollection<BenchTerminalSetting>();
        }

        /// <summary>
        /// Terminals are not written; only the bench's own three columns are copied.
        /// </summary>
        public static void Convert(BenchSetting setting, TBBench dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.comment = setting.Comment;
        }
        #endregion

        #region BenchTerminal
        public static void Convert(TBTerminal dbData, BenchTerminalSetting setting)
        {
            setting.ID = dbData.id;
            setting.BenchID = dbData.benchId;
            setting.ChID = dbData.chId;
            setting.TerminalNo = dbData.terminalNo;
            setting.TerminalName = dbData.terminalName;
            // Channel starts as a blank DeviceChannelSetting because the terminal row holds only
            // chId, not the channel's details.
            setting.Channel = new DeviceChannelSetting();
        }

        public static void Convert(BenchTerminalSetting setting, TBTerminal dbData)
        {
            dbData.id = setting.ID;
            dbData.benchId = setting.BenchID;
            dbData.chId = setting.ChID;
            dbData.terminalNo = setting.TerminalNo;
            dbData.terminalName = setting.TerminalName;
        }
        #endregion

        #region Device
        public static void Convert(TBDevice dbData, DeviceSetting setting)
        {
            setting.ID = dbData.id;            
            setting.RefID = dbData.nodeId;
            // Guid.Parse throws FormatException if the stored guid text is not a valid GUID.
            setting.Guid = Guid.Parse(dbData.guid);
            setting.DeviceType = dbData.devType;
            setting.Address = dbData.address;
            string userName, userId, password;
            // The login column is split into three 80-byte UTF-16 slots, so the blob must be at
            // least 240 bytes long.
            ParseLoginBlob(dbData.login, out userName, out userId, out password);
            setting.UserName = userName;
            setting.UserID = userId;
            setting.Password = password;
            setting.SerialNo = dbData.serialNo;
            setting.CheckTime = dbData.checkTime;
            setting.ValidTime = dbData.validTime;
            setting.Comment = dbData.comment;
            setting.Status = (int)dbData.status;
            setting.ext = dbData.ext;
            // The row holds no channels, so Channels starts as a new empty collection.
            setting.Channels = new System.Collections.ObjectModel.ObservableCollection<DeviceChannelSetting>();
        }

        public static void Convert(DeviceSetting setting, TBDevice dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.guid = setting.Guid.ToString();
            dbData.devType = setting.DeviceType;
            dbData.address = setting.Address;
            dbData.login = MakeLoginBlob(setting.UserName, setting.UserID, setting.Password);
            dbData.serialNo = setting.SerialNo;
            dbData.checkTime = setting.CheckTime;
            dbData.validTime = setting.ValidTime;
            dbData.comment = setting.Comment;
            dbData.status = setting.Status;
            // A null ext is stored as an empty byte array, so this method never writes null into
            // the column.
            if (setting.ext != null)
                dbData.ext = setting.ext;
            else
                dbData.ext = new byte[] {};
        }
        #endregion

        #region DeviceChannel
        public static void Convert(TBChannel dbData, DeviceChannelSetting setting)
        {
            setting.ID = dbData.id;
            setting.DevID = dbData.deviceId;
            // The numeric columns are narrowed as they are read: type, chNo and decimalPoint
            // become int, and alarm types become short. The four numbered alarm columns become
            // four-element arrays, with index 0 taken from the 01 columns.
            setting.Channel = new ChannelInfo
            {
                type = (int)dbData.type,
                no = (int)dbData.chNo,
                unit = dbData.unit,
                tagNo = dbData.tagNo,
                tagComment = dbData.tagComment,
                decimalPoint = (int)dbData.decimalPoint,

                origMin = dbData.origMin,
                origMax = dbData.origMax,
                min = dbData.min,
                max = dbData.max,
                rangeMin = dbData.rangeMin,
                rangeMax = dbData.rangeMax,

                alarmTypes = new short[] 
                        { 
                            (short)dbData.alarmType01,
                            (short)dbData.alarmType02,
                            (short)dbData.alarmType03,
                            (short)dbData.alarmType04
                        },
                alarmValues = new double[] 
                        { 
                            dbData.alarmValue01, 
                            dbData.alarmValue02, 
                            dbData.alarmValue03, 
                            dbData.alarmValue04, 
                        },
             };
        }

        /// <summary>
        /// setting.Channel must be non-null, and both alarm arrays need at least four elements, or
        /// indexing throws. Only elements 0 to 3 are saved; any extra entries are lost.
        /// </summary>
        public static void Convert(DeviceChannelSetting setting, TBChannel dbData)
        {
            dbData.id = setting.ID;
            dbData.deviceId = setting.DevID;
            dbData.type = setting.Channel.type;
            dbData.chNo = setting.Channel.no;
            dbData.unit = setting.Channel.unit;
            dbData.tagNo = setting.Channel.tagNo;
            dbData.tagComment = setting.Channel.tagComment;
            dbData.decimalPoint = setting.Channel.decimalPoint;
            
            dbData.origMin = setting.Channel.origMin;
            dbData.origMax = setting.Channel.origMax;
            dbData.min = setting.Channel.min;
            dbData.max = setting.Channel.max;
            dbData.rangeMin = setting.Channel.rangeMin;
            dbData.rangeMax = setting.Channel.rangeMax;

            dbData.alarmType01 = setting.Channel.alarmTypes[0];
            dbData.alarmType02 = setting.Channel.alarmTypes[1];
            dbData.alarmType03 = setting.Channel.alarmTypes[2];
            dbData.alarmType04 = setting.Channel.alarmTypes[3];

            dbData.alarmValue01 = setting.Channel.alarmValues[0];
            dbData.alarmValue02 = setting.Channel.alarmValues[1];
            dbData.alarmValue03 = setting.Channel.alarmValues[2];
            dbData.alarmValue04 = setting.Channel.alarmValues[3];
        }
        #endregion

        #region Device Login
        /// <summary>
        /// Layout: name in bytes 0–79, id in 80–159, password in 160–239. For example, userName
        /// "ab" fills bytes 0–3 and leaves bytes 4–79 zero.
        /// </summary>
        private static byte[] MakeLoginBlob(string userName, string userId, string password)
        {
            byte[] blob = new byte[stringSize * 3];
            byte[] name = MakeStringBuffer(userName, stringSize);
            byte[] id = MakeStringBuffer(userId, stringSize);
            byte[] pwd = MakeStringBuffer(password, stringSize);
            Array.Copy(name, 0, blob, 0, stringSize);
            Array.Copy(id, 0, blob, stringSize, stringSize);
            Array.Copy(pwd, 0, blob, stringSize + stringSize, stringSize);
            return blob;
        }

        /// <summary>
        /// Reads the three slots at the same offsets MakeLoginBlob writes them to.
        /// </summary>
        private static void ParseLoginBlob(byte[] buffer, out string userName, out string userId, out string password)
        {
            userName = ParseStringBuffer(buffer, 0, stringSize);
            userId = ParseStringBuffer(buffer, stringSize, stringSize);
            password = ParseStringBuffer(buffer, stringSize + stringSize, stringSize);
        }

        /// <summary>
        /// Encodes s as UTF-16 into exactly size bytes. For example, a 50-character string gives
        /// 100 bytes and only the first 80 are kept, which is 40 characters with no terminator. A
        /// 3-character string uses 6 bytes, and the zero bytes after it act as the terminator.
        /// </summary>
        private static byte[] MakeStringBuffer(string s, int size)
        {
            byte[] buffer = new byte[size];
            byte[] data = Encoding.Unicode.GetBytes(s);
            // The size is even (80), so the cut falls on a 2-byte code-unit boundary.
            if (buffer.Length < data.Length)
            {
                Array.Copy(data, buffer, buffer.Length);
            }
            else
            {               
                Array.Copy(data, buffer, data.Length);               
                for (int i = data.Length; i < buffer.Length; i++)
                {
                    buffer[i] = 0;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Decodes size bytes starting at index and cuts at the first NUL character. A value that
        /// fills its whole slot has no NUL, so IndexOf returns -1 and the full 40 characters are
        /// returned.
        /// </summary>
        private static string ParseStringBuffer(byte[] buffer, int index, int size)
        {
            string s = Encoding.Unicode.GetString(buffer, index, size);
            int n = s.IndexOf('\0');
            return n < 0 ? s : s.Substring(0, n);
        }
        #endregion

        #region Test
        /// <summary>
        /// Copies every stored test column. Groups are rebuilt from the serialized groups bytes by
        /// TestGroupSetting.ToObject, and ExtSetting takes the setting column as it stands.
        /// </summary>
        public static void Convert(TBTest dbData, TestSetting setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
            setting.Status = (TestRunStatus)dbData.status;
            setting.Category = dbData.category;
            setting.ProductName = dbData.productName;
            setting.ProductType = dbData.productType;
            setting.ProductCategory = dbData.productCategory;
            setting.SampleNo = dbData.sampleNo;
            setting.ProductNo = dbData.productNo;
            setting.FileNo = dbData.fileNo;
            setting.ProjectNo = dbData.projectNo;
            setting.Tester = dbData.tester;
            setting.Confirmor = dbData.confirmor;
            setting.StartTime = dbData.startTime;
            setting.EndTime = dbData.endTime;
            setting.Comment = dbData.comment;
            setting.Interval = dbData.interval;
            setting.Ext01 = dbData.ext01;
            setting.Ext02 = dbData.ext02;
            setting.Ext03 = dbData.ext03;
            setting.Ext04 = dbData.ext04;
            setting.Ext05 = dbData.ext05;

            setting.InnerName = dbData.InnerName;
            setting.ClassName = dbData.ClassName;
            setting.DeviceIDs = dbData.DeviceIDs;

            setting.ProductMark = dbData.productMark;
            setting.ClientCompanyName = dbData.clientCompanyName;
            setting.MakerName = dbData.makerName;
            setting.TestCategory = dbData.testCategory;
            setting.SampleSource = dbData.sampleSource;
            setting.SampleNum = dbData.sampleNum;
            setting.SampleDate = dbData.sampleDate;
            setting.ProductDate = dbData.productDate;
            setting.SampleGotDate = dbData.sampleGotDate;
            setting.SampleStatus = dbData.sampleStatus;
            setting.SamplePlan = dbData.samplePlan;
            setting.TestRule = dbData.testRule;
            setting.TestLocation = dbData.testLocation;
            setting.ReportNo = dbData.reportNo;
            setting.AmbientTemperture = dbData.ambientTemperture;
            setting.AmbientHumidity = dbData.ambientHumidity;

            
            // Groups comes from a byte column and is written back with TestGroupSetting.GetBytes,
            // so the two calls must agree on the format.
            setting.Groups = TestGroupSetting.ToObject(dbData.groups);           
            setting.ExtSetting = dbData.setting;
        }

        /// <summary>
        /// Fills a TestNode with only a subset of the row: identity, names, sample and product
        /// fields, timing, status, comment and device IDs.
        /// </summary>
        public static void Convert(TBTest dbData, TestNode node)
        {
            node.ID = dbData.id;
            node.RefID = dbData.nodeId;        
           
            node.InnerName = dbData.InnerName;
            node.ClassName = dbData.ClassName;         
            node.TestSampleNo = dbData.sampleNo;                     
            node.TestProductType = dbData.productType;      
            node.TestCategory = dbData.testCategory;    
            node.TestRule = dbData.testRule;
            node.Tester = dbData.tester;
            node.StartTime = dbData.startTime;
            node.EndTime = dbData.endTime;
            node.Interval = dbData.interval;
            node.Status = (TestRunStatus)dbData.status;                
            node.Comment = dbData.comment;
            node.DeivceIDs = dbData.DeviceIDs;
        }

        /// <summary>
        /// Mirror of the read direction, except that DeviceIDs may be derived from the groups when
        /// the setting carries none.
        /// </summary>
        public static void Convert(TestSetting setting, TBTest dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.status = (int)setting.Status;
            dbData.category = setting.Category;
            dbData.productName = setting.ProductName;
            dbData.productType = setting.ProductType;
            dbData.productCategory = setting.ProductCategory;
            dbData.sampleNo = setting.SampleNo;
            dbData.productNo = setting.ProductNo;
            dbData.fileNo = setting.FileNo;
            dbData.projectNo = setting.ProjectNo;
            dbData.tester = setting.Tester;
            dbData.confirmor = setting.Confirmor;
            dbData.startTime = setting.StartTime;
            dbData.endTime = setting.EndTime;
            dbData.comment = setting.Comment;
            dbData.interval = setting.Interval;
            dbData.ext01 = setting.Ext01;
            dbData.ext02 = setting.Ext02;
            dbData.ext03 = setting.Ext03;
            dbData.ext04 = setting.Ext04;
            dbData.ext05 = setting.Ext05;   
            dbData.groups = TestGroupSetting.GetBytes(setting.Groups);
            dbData.setting = setting.ExtSetting;

            dbData.InnerName = setting.InnerName;
            dbData.ClassName = setting.ClassName;
            // Stored device IDs are kept when present. When the string is empty, they are rebuilt
            // from the channels in Groups; for example, channel DevIDs 3, 5 and 3 give " 3, 5,".
            if (setting.DeviceIDs.Length > 0)
                dbData.DeviceIDs = setting.DeviceIDs;
            else
                dbData.DeviceIDs = MakeUsedDeviceIDStr(setting);
            dbData.productMark = setting.ProductMark;
            dbData.clientCompanyName = setting.ClientCompanyName;
            dbData.makerName = setting.MakerName;
            dbData.testCategory = setting.TestCategory;
            dbData.sampleSource = setting.SampleSource;
            dbData.sampleNum = setting.SampleNum;
            dbData.sampleDate = setting.SampleDate;
            dbData.productDate = setting.ProductDate;
            dbData.sampleGotDate = setting.SampleGotDate;
            dbData.sampleStatus = setting.SampleStatus;
            dbData.samplePlan = setting.SamplePlan;
            dbData.testRule = setting.TestRule;
            dbData.testLocation = setting.TestLocation;
            dbData.reportNo = setting.ReportNo;
            dbData.ambientTemperture = setting.AmbientTemperture;
            dbData.ambientHumidity = setting.AmbientHumidity;
        }
        #endregion

        #region Directory
        public static void Convert(TBDirectory dbData, TestDirectory setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
            setting.Comment = dbData.comment;
        }

        public static void Convert(TestDirectory setting, TBDirectory dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.comment = setting.Comment;
        }
        #endregion

        #region Condition
        /// <summary>
        /// RestoreData runs first, and the ID, Type, Name, ReferCriterion and Description
        /// assignments after it overwrite anything it set on those properties, so the columns take
        /// precedence.
        /// </summary>
        public static void Convert(TBCondition dbData, ConditionSetting setting)
        {
            setting.RestoreData(dbData.condition);
            setting.ID = dbData.id;
            setting.Type = (ConditionType)dbData.type;
            setting.Name = dbData.name;
            setting.ReferCriterion = dbData.@ref;
            setting.Description = dbData.description;
        }

        /// <summary>
        /// StoreData runs last and its result fills the condition column, alongside the separately
        /// stored columns.
        /// </summary>
        public static void Convert(ConditionSetting setting, TBCondition dbData)
        {
            dbData.id = setting.ID;
            dbData.type = (int)setting.Type;
            dbData.name = setting.Name;
            dbData.@ref = setting.ReferCriterion;
            dbData.description = setting.Description;
            dbData.condition = setting.StoreData();
        }
        #endregion

        #region  User & Permit
         /// <summary>
         /// The permit's name maps to PermissionTitle, and innerName maps to
         /// PermissionConstantName.
         /// </summary>
         public static void Convert(Permit setting, TBPermit dbData)
         {
             dbData.id = setting.id;
             dbData.PermissionTitle = setting.name;
             dbData.PermissionConstantName = setting.innerName;
         }

         public static void Convert(TBPermit dbData, Permit setting)
         {
             setting.id = dbData.id;
             setting.name = dbData.PermissionTitle;
             setting.innerName = dbData.PermissionConstantName;
         }

         #region User
         /// <summary>
         /// Password is copied unchanged in both directions, and IsAdmin maps to the IsSuperAdmin
         /// column.
         /// </summary>
         public static void Convert(User setting, TBUser dbData)
         {
             dbData.id = setting.ID;
             dbData.nodeId = setting.RefID;
             dbData.FullName = setting.FullName;
             dbData.Password = setting.Password;
             dbData.Email =  setting.Email;
             dbData.IsSuperAdmin = setting.IsAdmin;
         }

         public static void Convert(TBUser dbData, User setting)
         {
             setting.ID = dbData.id;
             setting.RefID = dbData.nodeId;
             setting.FullName = dbData.FullName;
             setting.Password = dbData.Password;
             setting.Email = dbData.Email;
             setting.IsAdmin = dbData.IsSuperAdmin;
         }
         #endregion

         #region Role
         /// <summary>
         /// Only the identity pair is mapped for roles.
         /// </summary>
         public static void Convert(Role setting, TBRole dbData)
         {
             dbData.id = setting.ID;
             dbData.nodeId = setting.RefID;
         }

         public static void Convert(TBRole dbData, Role setting)
         {
             setting.ID = dbData.id;
             setting.RefID = dbData.nodeId;
         }
         #endregion
        #endregion

        #region LongArrayBuffer
        /// <summary>
        /// Packs each long into 8 bytes with BitConverter, which uses the machine's byte order.
        /// Three IDs produce a 24-byte buffer.
        /// </summary>
        private static byte[] MakeLongArrayBuffer(List<long> data)
        {
             // An empty list becomes [-1], so the stored buffer is never empty. This changes the
             // caller's list, and ParseLongArrayBuffer drops the -1 again when reading.
             if (data.Count <= 0)
                 data.Add(-1);
            int step = sizeof(long);
            byte[] buffer = new byte[step * data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                Array.Copy(BitConverter.GetBytes(data[i]), 0, buffer, i * step, step);
            }
            return buffer;
        }       

        /// <summary>
        /// An empty list saved and read back becomes [-1], then 8 bytes, then an empty list; that
        /// means no user. A null or empty buffer instead reads back as [User.AllUserID]; that means
        /// all users.
        /// </summary>
        private static List<long> ParseLongArrayBuffer(byte[] buffer)
        {
            List<long> ids = new List<long>();
            int step = sizeof(long);
            if(buffer == null || buffer.Length <= 0) // all users
                ids.Add(User.AllUserID);
            else
            {
                // Steps through 8-byte chunks. If the buffer length is not a multiple of 8,
                // BitConverter.ToInt64 throws ArgumentException on the trailing partial chunk.
                for (int i = 0; i < buffer.Length; i += step)
                {
                    long id = BitConverter.ToInt64(buffer, i);
                    // -1 is the marker MakeLongArrayBuffer writes for an empty list, so it is
                    // skipped rather than returned as a user ID.
                    if (id != -1)
                        ids.Add(id);
                }
            }
            return ids;
        }
        #endregion

        #region Device Test
        /// <summary>
        /// Collects the distinct DevID values of all channels in all groups, in the order they are
        /// first seen. Groups with null or empty channel lists add nothing, and no channels gives
        /// "".
        /// </summary>
        private static string MakeUsedDeviceIDStr(TestSetting setting)
        {
            string ids = "";
            List<long> existIds = new List<long>();
            foreach (TestGroupSetting group in setting.Groups)
            {
                if (group.Channels != null && group.Channels.Count > 0)
                {
                    foreach (TestChannelSetting ch in group.Channels)
                    {
                        // List.Contains is a linear search, which keeps the first-seen order
                        // without a set.
                        if (!existIds.Contains(ch.DevID))
                            existIds.Add(ch.DevID);
                    }
                }
            }
            foreach (long id in existIds)
            {
                // Each ID is written as a space, the number and a comma, so IDs 7 and 12 give " 7,
                // 12," with a trailing comma.
                ids += " " + id + ",";                
            }
            return ids;
        }
        #endregion
    }
}
