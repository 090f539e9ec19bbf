/*
 * Holds one test's settings as a tree node: descriptive strings and dates, run status,
 * communication interval, channel groups and a raw extension blob. A private binary format turns
 * the whole object into bytes and back, and file save, file load and cloning all go through that
 * pair, so the writer and the parser must change together. Data and picture file names and their
 * relative folder are built from RefID, ParentID, Ext05 and StartTime, so every file of one test
 * shares one naming scheme. Helpers also find where a group's channels start in the flat channel
 * order and check whether any channel has an alarm set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 测试节点
    /// </summary>
    public class TestSetting : Node
    {
        /// <summary>
        /// 测试类型，如压力测试、蠕变疲劳等
        /// </summary>
        public String Category { get; set; }
        /// <summary>
        /// 产品名称，往往和项目名称相同
        /// </summary>
        public String ProductName { get; set; }
        /// <summary>
        /// 产品类型
        /// </summary>
        public String ProductType { get; set; }
        /// <summary>
        /// 产品种类
        /// </summary>
        public String ProductCategory { get; set; }
        /// <summary>
        /// 样本号
        /// </summary>
        public String SampleNo { get; set; }
        /// <summary>
        /// 产品代码
        /// </summary>
        public String ProductNo { get; set; }
        /// <summary>
        /// 文件号
        /// </summary>
        public String FileNo { get; set; }
        /// <summary>
        /// 项目号
        /// </summary>
        public String ProjectNo { get; set; }
        /// <summary>
        /// 测试人
        /// </summary>
        public String Tester { get; set; }
        /// <summary>
        /// 确认人
        /// </summary>
        public String Confirmor { get; set; }
        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// 注释
        /// </summary>
        public String Comment { get; set; }
        /// <summary>
        /// 扩展字段01
        /// </summary>
        public String Ext01 { get; set; }
        /// <summary>
        /// 扩展字段02
        /// </summary>
        public String Ext02 { get; set; }
        /// <summary>
        /// 扩展字段03
        /// </summary>
        public String Ext03 { get; set; }
        /// <summary>
        /// 扩展字段04
        /// </summary>
        public String Ext04 { get; set; }
        /// <summary>
        /// 扩展字段05, 被用于测试样件测试目录的生成
        /// </summary>
        public String Ext05 { get; set; }
        /// <summary>
        /// 内部名
        /// </summary>
        public String InnerName { get; set; }
        /// <summary>
        /// 类型名
        /// </summary>
        public String ClassName { get; set; }
        public String DeviceIDs { get; set; }
        /// <summary>
        /// 样件标记, 如基准材料, 比较材料, 比较机
        /// </summary>
        public String ProductMark { get; set; }
        /// <summary>
        /// 委托客户公司名
        /// </summary>
        public String ClientCompanyName { get; set; }
        /// <summary>
        /// 制造者名
        /// </summary>
        public String MakerName { get; set; }
        /// <summary>
        /// 测试分类
        /// 材料, 样件, 螺丝, 部品, 其他, 用户自定义
        /// </summary>
        public String TestCategory { get; set; }
        /// <summary>
        /// 样件接收来源, 样本来源
        /// </summary>
        public String SampleSource { get; set; }
        /// <summary>
        /// 样本数
        /// </summary>
        public String SampleNum { get; set; }
        /// <summary>
        /// 样本接收日, 12/8~12/20, 有可能为12/8, 也有可能12/20, 采用12/8
        /// </summary>
        public DateTime SampleDate { get; set; }
        /// <summary>
        /// 制造日
        /// </summary>
        public DateTime ProductDate { get; set; }
        /// <summary>
        /// 样件接收日
        /// </summary>
        public DateTime SampleGotDate { get; set; }
        /// <summary>
        /// 样件单片的状态
        /// </summary>
        public String SampleStatus { get; set; }
        /// <summary>
        /// 试样安排
        /// </summary>
        public String SamplePlan { get; set; }
        /// <summary>
        /// 测试依据
        /// </summary>
        public String TestRule { get; set; }
        /// <summary>
        /// 测试场所
        /// </summary>
        public String TestLocation { get; set; }
        /// <summary>
        /// 报告书编号
        /// </summary>
        public String ReportNo { get; set; }
        /// <summary>
        /// 测试环境温度
        /// </summary>
        public String AmbientTemperture { get; set; }
        /// <summary>
        /// 测试环境湿度
        /// </summary>
        public String AmbientHumidity { get; set; }
        /// <summary>
        /// 测试开始后或结束后被停时，会触发该标志，程序启动后，将该标志重置
        /// </summary>
        public TestRunStatus Status { get; set; }
        /// <summary>
        /// 设备通信周期, 单位为毫秒
        /// </summary>
        public double Interval { get; set; }
        /// <summary>
        /// 这组实际使用的通道(不和通道设定配置相混)
        /// 包括:
        /// 通道序号，表示设备层的ChannelIndex，这个是和设备层一一对应的，不可改变
        /// 终端号，表示该序号下的通道显示和报表导出时被使用的NO
        /// 项目, 特殊使用场合适用的项目名
        /// </summary>
        public ObservableCollection<TestGroupSetting> Groups { get; set; }
        /// <summary>
        /// Raw bytes appended with no length prefix at the end of the binary form. After a round
        /// trip, a null value comes back as an empty array.
        /// </summary>
        public byte[] ExtSetting { get; set; }

        /// <summary>
        /// Strings start as "" rather than null because GetTestSettingBytes writes most of them
        /// with no null check, and BinaryWriter.Write(String) rejects null. Dates start at
        /// DateTime.MinValue and Interval starts at 5.0 ms.
        /// </summary>
        public TestSetting()
        {
            Name = "Test";
            Category = "";
            ProductName = "";
            ProductType = "";
            ProductCategory = "";
            SampleNo = "";
            ProductNo = "";
            FileNo = "";
            ProjectNo = "";
            Tester = "";
            Confirmor = "";
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;
            Comment = "";
            Ext01 = "";
            Ext02 = "";
            Ext03 = "";
            Ext04 = "";
            Ext05 = "";
            InnerName = "";
            ClassName = "";
            DeviceIDs = "";
            ProductMark = "";
            ClientCompanyName = "";
            MakerName = "";
            TestCategory = "";
            SampleSource = "";
            SampleNum = "";
            SampleDate = DateTime.MinValue;
            ProductDate = DateTime.MinValue;
            SampleGotDate = DateTime.MinValue;
            SampleStatus = "";
            SamplePlan = "";
            TestRule = "";
            TestLocation = "";
            ReportNo = "";
            AmbientTemperture = "";
            AmbientHumidity = "";
            Status = TestRunStatus.None;
            Interval = 5.0;
            Groups = new ObservableCollection<TestGroupSetting>();
            ExtSetting = null;
        }

        // 下面接口如果增加了变更, memory以及cloud需要同时应变, 二进制文件需要根据前3位的版本号应变
        // 以下两个应该只被用于eLog本体
        public void SaveToBinaryFile(String path)
        {
            // FileMode.Create replaces any existing file. The byte-array Write adds no length
            // prefix, so the file holds exactly the serialized bytes and LoadFromBinaryFile can
            // read it whole.
            FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8);
            bw.Write(GetTestSettingBytes());
            bw.Close();
            fs.Close();
        }

        public static TestSetting LoadFromBinaryFile(String path)
        {
            // Reads the entire file, its length cast to int, and parses it. A file whose leading
            // version is not 0 yields a default TestSetting instead of an error.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            Byte[] fileData = br.ReadBytes((int)fs.Length);
            br.Close();
            fs.Close();
            return ParseTestSetting(fileData);
        }

        /// <summary>
        /// 该接口被本体和Cloud的server端使用
        /// </summary>
        /// <returns></returns>
        public TestSetting CloneProject()
        {
            return CloneTest();
        }

        public TestSetting CloneTest()
        {
            TestSetting curTest = this;
            // Copies by serializing to bytes and parsing them back, so the clone shares no objects
            // with the source. Only serialized data survives: empty Ext01–Ext05 become null, a
            // null ExtSetting becomes an empty array, and Node times, StartTime and EndTime keep
            // six fractional digits, dropping the last tick digit.
            return ParseTestSetting(curTest.GetTestSettingBytes());
        }

        /// <summary>
        /// Channels are numbered across all groups in order, so a group's first index is the total
        /// channel count of the groups before it. An index outside Groups returns -1.
        /// </summary>
        public int GetGroupStartChannelIndex(int groupIndex)
        {
            int startChIndex = 0;
            if ((groupIndex < 0) || (groupIndex >= Groups.Count))
            {
                startChIndex = -1;
            }
            else
            {
                // For groups of 4, 3 and 5 channels, index 0 gives 0, index 1 gives 4 and index 2
                // gives 7. Each earlier group's Channels must be non-null.
                for (int step1 = 0; step1 < groupIndex; step1 ++)
                {
                    startChIndex += Groups[step1].Channels.Count;
                }
            }
            return startChIndex;
        }

        /// <summary>
        /// Ext05 packs several values joined by '|'. For example, JoinSettingParam("A", "B") gives
        /// "A|B", and SplitSettingParam turns that back into {"A", "B"}. A string with no '|'
        /// splits into a single element, and a null param throws.
        /// </summary>
        public static String[] SplitSettingParam(String param)
        {
            return param.Split(new Char[] {'|'});
        }

        public static String JoinSettingParam(params String[] paramList)
        {
            return String.Join("|", paramList);
        }

        public String MakeRelativeFilePath()
        {
            // The ProductMode app setting chooses the folder layout. A missing key gives null and
            // so the plain layout.
            String productModeStr = System.Configuration.ConfigurationManager.AppSettings["ProductMode"];
            String ext05Str = "";
            if (Type == (Int64)NodeType.Project)
            {
                // A project uses one folder, "\{Ext05}_{RefID}\"; for example, Ext05 "P1" and
                // RefID 12 give "\P1_12\".
                ext05Str = String.Format("\\{0}_{1}\\", Ext05, RefID);
            }
            else
            {
                // For other nodes Ext05 must be non-null and hold at least two '|' parts, since
                // paramSet[1] is read. For example, Ext05 "A|B", ParentID 3 and RefID 12 give
                // "\A_3\B_12\".
                String[] paramSet = TestSetting.SplitSettingParam(this.Ext05);
                if (productModeStr == "UL")
                {
                    // UL mode puts StartTime's year and month folders, zero-padded to four and two
                    // digits, in front of the same two folders.
                    ext05Str = String.Format(@"\{0:D04}\{1:D02}\{2}_{3}\{4}_{5}\", StartTime.Year, StartTime.Month, paramSet[0], ParentID, paramSet[1], RefID);
                }
                else
                {
                    ext05Str = String.Format(@"\{0}_{1}\{2}_{3}\", paramSet[0], ParentID, paramSet[1], RefID);
                }
            }
            // The result begins and ends with a backslash, so the Make...FilePath methods append a
            // file name to it directly.
            return ext05Str;
        }
        public String MakeTrendDataFileName()
        {
            String fileName;
            // Trend, wave and picture names share the pattern prefix_RefID_StartTime as
            // yyyyMMddHHmmss; for example, RefID 12 gives "TrendDataFile_12_" plus 14 digits and
            // ".ptf". Each Path method formats its name again on its own, so it must stay in step
            // with the matching Name method.
            fileName = String.Format("{0}_{1}_{2}.ptf", "TrendDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return fileName;
        }
        public String MakeTrendDataFilePath()
        {
            string filePath; 
            // Same name as MakeTrendDataFileName, with the relative folder in front.
            filePath = String.Format("{0}{1}_{2}_{3}.ptf", MakeRelativeFilePath(),"TrendDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return filePath;
        }

        public String MakeDualTrendDataFileName()
        {
            String fileName;
            // The second trend file differs from the first only by "-2" before the extension.
            fileName = String.Format("{0}_{1}_{2}-2.ptf", "TrendDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return fileName;
        }

        public String MakeDualTrendDataFilePath()
        {
            string filePath;
            filePath = String.Format("{0}{1}_{2}_{3}-2.ptf", MakeRelativeFilePath(), "TrendDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return filePath;
        }

        public String MakeWaveDataFileName(Int32 no)
        {
            String fileName;
            // The number goes last; for example, no 3 gives a name ending "_3.wvf". The overload
            // without a number leaves that part out.
            fileName = String.Format("{0}_{1}_{2}_{3}.wvf", "WaveDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"), no);
            return fileName;
        }

        public String MakeWaveDataFileName()
        {
            String fileName;
            fileName = String.Format("{0}_{1}_{2}.wvf", "WaveDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return fileName;
        }

        public String MakeWaveDataFilePath(Int32 no)
        {
            String filePath;
            // Same name as MakeWaveDataFileName(no), with the relative folder in front.
            filePath = String.Format("{0}{1}_{2}_{3}_{4}.wvf", MakeRelativeFilePath(), "WaveDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"), no);
            return filePath;
        }

        public String MakeWaveDataFilePath()
        {
            String filePath;
            filePath = String.Format("{0}{1}_{2}_{3}.wvf", MakeRelativeFilePath(), "WaveDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return filePath;
        }

        public String MakeTrendPicFileName()
        {
            String fileName;
            // The trend picture reuses the "TrendDataFile" prefix, so its name differs from the
            // trend data file only by the .jpg extension.
            fileName = String.Format("{0}_{1}_{2}.jpg", "TrendDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return fileName;
        }

        public String MakeTrendPicFilePath()
        {
            String filePath;
            filePath = String.Format(@"{0}{1}_{2}_{3}.jpg", MakeRelativeFilePath(), "TrendDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"));
            return filePath;
        }

        public String MakeWavePicFileName(Int32 no)
        {
            String fileName;
            // The wave picture likewise matches the numbered wave data file name except for its
            // .jpg extension.
            fileName = String.Format("{0}_{1}_{2}_{3}.jpg", "WaveDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"), no);
            return fileName;
        }

        public String MakeWavePicFilePath(Int32 no)
        {
            String filePath;
            filePath = String.Format("{0}{1}_{2}_{3}_{4}.jpg", MakeRelativeFilePath(), "WaveDataFile", RefID, StartTime.ToString("yyyyMMddHHmmss"), no);
            return filePath;
        }

        public Boolean IsAlarmSetted()
        {
            // Returns true as soon as any channel of any group has a non-zero value among its
            // first four alarm types. Each loop condition also tests isSet, so all three loops
            // stop at the first hit.
            Boolean isSet = false;
            for (Int32 step1 = 0; (step1 < Groups.Count) && !isSet; step1++)
            {
                // Groups itself must be non-null. Null groups and groups with null Channels are
                // skipped.
                if ((Groups[step1] != null) && (Groups[step1].Channels != null))
                {
                    for (Int32 step2 = 0; (step2 < Groups[step1].Channels.Count) && !isSet; step2++)
                    {
                        DeviceChannelSetting curChannel;
                        // An entry uses its own Channel when it is set, and otherwise its
                        // Terminal's channel, so Terminal must then be non-null.
                        if (Groups[step1].Channels[step2].Channel != null)
                        {
                            curChannel = Groups[step1].Channels[step2].Channel;
                        }
                        else
                        {
                            curChannel = Groups[step1].Channels[step2].Terminal.Channel;
                        }
                        // At most four alarm types are checked, and fewer if the array is shorter.
                        for (Int32 step3 = 0; (step3 < 4) && (step3 < curChannel.Channel.alarmTypes.Length) && !isSet; step3++)
                        {
                            if (curChannel.Channel.alarmTypes[step3] != 0)
                            {
                                isSet = true;
                            }
                        }
                    }
                }
            }
            return isSet;
        }

        /// <summary>
        /// Layout: an Int32 version of 0, the Node fields, the TestSetting fields, a
        /// length-prefixed group blob, a counted list of user IDs, then ExtSetting with no length.
        /// ParseTestSetting reads in exactly this order, so any field added or moved here must be
        /// mirrored there.
        /// </summary>
        private Byte[] GetTestSettingBytes()
        {
            MemoryStream fs = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(fs);

            // Node部分
            bw.Write(0);
            bw.Write(this.ID);
            bw.Write(this.ParentID);
            bw.Write(this.Type);
            bw.Write(this.ParentType);
            // Node times and StartTime/EndTime are written with six fractional digits, and the
            // sample dates with seven. The parser reads all of them back with Convert.ToDateTime.
            bw.Write(this.CreateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(this.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(this.OwnerID);
            bw.Write(this.RefID);
            bw.Write(this.OrderNo);
            bw.Write(this.Name);
            // TestSetting
            bw.Write(Category);
            bw.Write(ProductName);
            bw.Write(ProductType);
            bw.Write(ProductCategory);
            bw.Write(SampleNo);
            bw.Write(ProductNo);
            bw.Write(FileNo);
            bw.Write(ProjectNo);
            bw.Write(Tester);
            bw.Write(Confirmor);
            bw.Write(StartTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(EndTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            bw.Write(Comment);
            // Only Ext01–Ext05 are null-checked. Null is written as "", and the parser turns ""
            // back into null.
            if (Ext01 != null)
            {
                bw.Write(Ext01);
            }
            else
            {
                bw.Write("");
            }
            if (Ext02 != null)
            {
                bw.Write(Ext02);
            }
            else
            {
                bw.Write("");
            }
            if (Ext03 != null)
            {
                bw.Write(Ext03);
            }
            else
            {
                bw.Write("");
            }
            if (Ext04 != null)
            {
                bw.Write(Ext04);
            }
            else
            {
                bw.Write("");
            }
            if (Ext05 != null)
            {
                bw.Write(Ext05);
            }
            else
            {
                bw.Write("");
            }
            // These strings are written with no null check, so they must not be null; the
            // constructor sets each to "".
            bw.Write(InnerName);
            bw.Write(ClassName);
            bw.Write(DeviceIDs);
            bw.Write(ProductMark);
            bw.Write(ClientCompanyName);
            bw.Write(MakerName);
            bw.Write(TestCategory);
            bw.Write(SampleSource);
            bw.Write(SampleNum);
            // Seven fractional digits keep the full tick precision of the sample dates.
            bw.Write(SampleDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            bw.Write(ProductDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            bw.Write(SampleGotDate.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            bw.Write(SampleStatus);
            bw.Write(SamplePlan);
            bw.Write(TestRule);
            bw.Write(TestLocation);
            bw.Write(ReportNo);
            bw.Write(AmbientTemperture);
            bw.Write(AmbientHumidity);
            // Status is stored as its Int32 flag value, and Interval as an 8-byte double.
            bw.Write((int)Status);
            bw.Write(Interval);
            // The group bytes carry their length in front so the parser reads exactly that many
            // bytes before the user IDs.
            Byte[] groupBuf = TestGroupSetting.GetBytes(Groups);
            bw.Write(groupBuf.Length);
            bw.Write(groupBuf);
            // Accessable User IDs
            Int32 userNum = AccessableUserIDs.Count;
            // AccessableUserIDs must be non-null. Its count comes before the Int64 IDs.
            bw.Write(userNum);
            for (Int32 step1 = 0; step1 < userNum; step1++)
            {
                bw.Write(AccessableUserIDs[step1]);
            }
            // Ext
            if (ExtSetting != null)
            {
                bw.Write(ExtSetting);
            }

            // MemoryStream.ToArray still returns the contents after the stream is closed.
            fs.Close();
            return fs.ToArray();
        }

        private static TestSetting ParseTestSetting(Byte[] testSettingBytes)
        {
            TestSetting curTest = new TestSetting();
            BinaryReader br = new BinaryReader(new MemoryStream(testSettingBytes));
            // Only version 0 is read. Any other value returns curTest with its constructor
            // defaults.
            Int32 version = br.ReadInt32();
            if (version == 0)
            {
                curTest.ID = br.ReadInt64();
                curTest.ParentID = br.ReadInt64();
                curTest.Type = br.ReadInt64();
                curTest.ParentType = br.ReadInt64();
                curTest.CreateTime = Convert.ToDateTime(br.ReadString());
                curTest.UpdateTime = Convert.ToDateTime(br.ReadString());
                curTest.OwnerID = br.ReadInt64();
                curTest.RefID = br.ReadInt64();
                curTest.OrderNo = br.ReadInt64();
                curTest.Name = br.ReadString();
                // TestSetting 部分
                curTest.Category = br.ReadString();
                curTest.ProductName = br.ReadString();
                curTest.ProductType = br.ReadString();
                curTest.ProductCategory = br.ReadString();
                curTest.SampleNo = br.ReadString();
                curTest.ProductNo = br.ReadString();
                curTest.FileNo = br.ReadString();
                curTest.ProjectNo = br.ReadString();
                curTest.Tester = br.ReadString();
                curTest.Confirmor = br.ReadString();
                curTest.StartTime = Convert.ToDateTime(br.ReadString());
                curTest.EndTime = Convert.ToDateTime(br.ReadString());
                curTest.Comment = br.ReadString();
                String ext = br.ReadString();
                // "" maps back to null, matching how the writer stores a null Ext field.
                curTest.Ext01 = ext == "" ? null : ext;
                ext = br.ReadString();
                curTest.Ext02 = ext == "" ? null : ext;
                ext = br.ReadString();
                curTest.Ext03 = ext == "" ? null : ext;
                ext = br.ReadString();
                curTest.Ext04 = ext == "" ? null : ext;
                ext = br.ReadString();
                curTest.Ext05 = ext == "" ? null : ext;
                curTest.InnerName = br.ReadString();
                curTest.ClassName = br.ReadString();
                curTest.DeviceIDs = br.ReadString();
                curTest.ProductMark = br.ReadString();
                curTest.ClientCompanyName = br.ReadString();
                curTest.MakerName = br.ReadString();
                curTest.TestCategory = br.ReadString();
                curTest.SampleSource = br.ReadString();
                curTest.SampleNum = br.ReadString();
                curTest.SampleDate = Convert.ToDateTime(br.ReadString());
                curTest.ProductDate = Convert.ToDateTime(br.ReadString());
                curTest.SampleGotDate = Convert.ToDateTime(br.ReadString());
                curTest.SampleStatus = br.ReadString();
                curTest.SamplePlan = br.ReadString();
                curTest.TestRule = br.ReadString();
                curTest.TestLocation = br.ReadString();
                curTest.ReportNo = br.ReadString();
                curTest.AmbientTemperture = br.ReadString();
                curTest.AmbientHumidity = br.ReadString();
                curTest.Status = (TestRunStatus)br.ReadInt32();
                curTest.Interval = br.ReadDouble();
                Int32 groupBufLen = br.ReadInt32();
                // Reads exactly the prefixed number of bytes so the user count that follows lines
                // up.
                curTest.Groups = TestGroupSetting.ToObject(br.ReadBytes(groupBufLen));
                // Accessable User IDs 部分
                Int32 userNum = br.ReadInt32();
                // Replaces whatever list curTest had with the IDs read from the bytes.
                curTest.AccessableUserIDs = new List<Int64>();
                for (Int32 step1 = 0; step1 < userNum; step1++)
                {
                    curTest.AccessableUserIDs.Add(br.ReadInt64());
                }

                // ReadBytes returns only the bytes that remain, so this takes the rest of the
                // stream as ExtSetting, or an empty array when nothing was appended.
                Int64 extBufLen = br.BaseStream.Length - br.BaseStream.Position + 1;
                curTest.ExtSetting = br.ReadBytes((Int32)extBufLen);
            }
            return curTest;
        }
    }

}
