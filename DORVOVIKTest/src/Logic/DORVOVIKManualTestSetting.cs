/*
 * Holds a manual test's sections, tables, history and ten free parameter strings, and moves them
 * between these fields, the Setting.ExtSetting byte blob and a report JSON object. StoreExtData
 * writes a version 1 blob and RestoreExtData reads versions 0 and 1 back into the same fields,
 * replacing the section and table lists. MakeReportData copies Setting values and these fields
 * into report keys, and then lets each named section and each table add its own keys. The static
 * MakeChangeHistory pairs sections and tables of two settings by name and joins the text that the
 * section and table comparers return.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;


using MelviRix.Test.Base;
using System.ComponentModel;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Manual test setting. Its sections, tables, history and ten free parameters are stored in the
    /// ExtSetting blob.
    /// </summary>
    public class DORVOVIKManualTestSetting : ManualTestSetting, INotifyPropertyChanged
    {
        #region 需要保存到数据库里的数据
        /// <summary>
        /// RestoreExtData assigns new lists to Sections and Tables instead of clearing them, so a
        /// list reference taken before a restore no longer reflects the setting.
        /// </summary>
        public List<DORVOVIKSection> Sections = new List<DORVOVIKSection>();
        public List<DORVOVIKTable> Tables = new List<DORVOVIKTable>();
        /// <summary>
        /// MakeReportData and MakeChangeHistory read History.Length, so History must not be null.
        /// </summary>
        public string History = "";
        /// <summary>
        /// BinaryWriter.Write(string) throws on null, so StoreExtData needs Param01..Param10 to
        /// stay non-null; they start as "".
        /// </summary>
        public string Param01 { get; set; } = "";
        public string Param02 { get; set; } = "";
        public string Param03 { get; set; } = "";
        public string Param04 { get; set; } = "";
        public string Param05 { get; set; } = "";
        public string Param06 { get; set; } = "";
        public string Param07 { get; set; } = "";
        public string Param08 { get; set; } = "";
        public string Param09 { get; set; } = "";
        public string Param10 { get; set; } = "";
        #endregion

        /// <summary>
        /// The constructors only forward to the base and add no setup, so the fields keep their
        /// initializers until RestoreExtData runs.
        /// </summary>
        public DORVOVIKManualTestSetting() : base()
        {
            
        }

        public DORVOVIKManualTestSetting(TestSetting setting) : base(setting)
        {
        }

        public DORVOVIKManualTestSetting(JToken initData, byte[] ext) : base(initData, ext)
        {
            
        }
        /// <summary>
        /// Layout version 1: sections, tables, history, dataSource JSON, then Param01..Param10. The
        /// order must match RestoreExtData.
        /// </summary>
        public override void StoreExtData()
        {
            System.IO.MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            // RestoreExtData reads this Int32 first to choose a layout.
            writer.Write(1);
            writer.Write(this.Sections.Count);
            // The count goes before the items so the reader knows how many RestoreData calls to
            // make; two sections give the Int32 2 followed by each section's own bytes.
            this.Sections.ForEach(s => s.StoreData(writer));
            writer.Write(this.Tables.Count);
            this.Tables.ForEach(t => t.StoreData(writer));
            // BinaryWriter length-prefixes each string, so ReadString recovers them in sequence
            // without separators.
            writer.Write(this.History);
            // dataSource is kept as JSON text and turned back into an object by DeserializeParam
            // on restore.
            writer.Write(JsonConvert.SerializeObject(this.dataSource));
            writer.Write(this.Param01);
            writer.Write(this.Param02);
            writer.Write(this.Param03);
            writer.Write(this.Param04);
            writer.Write(this.Param05);
            writer.Write(this.Param06);
            writer.Write(this.Param07);
            writer.Write(this.Param08);
            writer.Write(this.Param09);
            writer.Write(this.Param10);
            ms.Close();

            // Replaces the whole previous blob with the bytes just written.
            Setting.ExtSetting = ms.ToArray();
        }

        public override void RestoreExtData()
        {
            // A null blob leaves every field as it was.
            if (Setting.ExtSetting != null)
            {
                System.IO.MemoryStream ms = new MemoryStream(Setting.ExtSetting);
                // The reader and stream are closed after the try block, whether reading succeeded
                // or an exception was caught.
                BinaryReader reader = new BinaryReader(ms);
                try
                {
                    // Any version other than 0 or 1 matches neither branch, so nothing is read and
                    // all fields keep their values.
                    int ver = reader.ReadInt32();
                    // Versions 0 and 1 share the leading part. Version 0 ends after history, so
                    // the later fields keep their old values.
                    if(ver == 0 || ver ==1)
                    {
                        int nSection = reader.ReadInt32();
                        // The list is replaced before reading, so a failure partway leaves only
                        // the sections read so far.
                        this.Sections = new List<DORVOVIKSection>();
                        for (int i = 0; i < nSection; i++)
                        {
                            DORVOVIKSection s = new DORVOVIKSection("");
                            // Each section reads only its own bytes, so the reader ends up where
                            // the next section or the table count begins.
                            s.RestoreData(reader);
                            this.Sections.Add(s);
                        }
                        int nTable = reader.ReadInt32();
                        this.Tables = new List<DORVOVIKTable>();
                        for (int i = 0; i < nTable; i++)
                        {
                            DORVOVIKTable t = new DORVOVIKTable("");
                            t.RestoreData(reader);
                            this.Tables.Add(t);
                        }

                        this.History = reader.ReadString();
                    }
                    // Only version 1 carries dataSource and the ten parameters.
                    if (ver == 1)
                    {
                        
                        this.dataSource = DeserializeParam(reader.ReadString());
                        Param01 = reader.ReadString();
                        Param02 = reader.ReadString();
                        Param03 = reader.ReadString();
                        Param04 = reader.ReadString();
                        Param05 = reader.ReadString();
                        Param06 = reader.ReadString();
                        Param07 = reader.ReadString();
                        Param08 = reader.ReadString();
                        Param09 = reader.ReadString();
                        Param10 = reader.ReadString();
                    }
                }
                catch (Exception ex)
                {
                    // A short or corrupt blob, for example one that ends early, is only logged;
                    // fields read before the error keep their new values and the rest keep their
                    // old ones.
                    Console.WriteLine(ex.Message);
                }
                reader.Close();
                ms.Close();
            }
        }
        public override bool MakeReportData(string dataFolder, JToken obj, SystemData sysData)
        {
            obj["测试ID"] = Setting.ID.ToString();
            obj["项目名称"] = sysData.parentName;
            obj["测试名称"] = Setting.Name;

            obj["测试分类"] = DataConvertor.FormatStringForReport(Setting.Category);
            obj["产品名称"] = DataConvertor.FormatStringForReport(Setting.ProductName);
            obj["产品型号"] = DataConvertor.FormatStringForReport(Setting.ProductType);
            obj["产品分类"] = DataConvertor.FormatStringForReport(Setting.ProductCategory);
            obj["样品编号"] = DataConvertor.FormatStringForReport(Setting.SampleNo);
            obj["项目编号"] = DataConvertor.FormatStringForReport(Setting.ProjectNo);
            obj["档案编号"] = DataConvertor.FormatStringForReport(Setting.FileNo);

            // A blank tester or confirmor prints as six spaces.
            obj["测试者"] = Setting.Tester.Length > 0 ? DataConvertor.FormatStringForReport(Setting.Tester) : "      ";
            obj["确认者"] = Setting.Confirmor.Length > 0 ? DataConvertor.FormatStringForReport(Setting.Confirmor) : "      ";
            // OwnerID is cast to int to look up the owner's display name in userList.
            obj["拥有者"] = DataConvertor.GetName(sysData.userList, (int)Setting.OwnerID);
            // An unset date, DateTime.MinValue, prints as blanks as wide as a formatted date.
            obj["试验日期"] = Setting.SampleDate != DateTime.MinValue ? Setting.SampleDate.ToString("yyyy/MM/dd") : "          ";
            obj["校验日期"] = Setting.SampleGotDate != DateTime.MinValue ? Setting.SampleGotDate.ToString("yyyy/MM/dd") : "          ";
            obj["创建时间"] = Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            obj["备注"] = DataConvertor.FormatStringForReport(Setting.Comment);

            // Seconds are turned into milliseconds for the lookup, e.g. 2 s becomes 2000.
            obj["采集周期"] = DataConvertor.GetName(sysData.intervalList, (int)(Setting.Interval * 1000));

            // History is only written when there is some; it is prefixed with the test name on its
            // own line.
            if (History.Length > 0)
            {
                // With History "A" and test name "T", the field becomes "\r\nT\r\nA".
                obj["履历"] = "\r\n" + Setting.Name + "\r\n" + this.History;
            }

            // Ambient temperature and humidity go in unformatted.
            obj["环境温度"] = Setting.AmbientTemperture;
            obj["环境湿度"] = Setting.AmbientHumidity;

            obj["参数1"] = Param01;
            obj["参数2"] = Param02;
            obj["参数3"] = Param03;
            obj["参数4"] = Param04;
            obj["参数5"] = Param05;
            obj["参数6"] = Param06;
            obj["参数7"] = Param07;
            obj["参数8"] = Param08;
            obj["参数9"] = Param09;
            obj["参数10"] = Param10;
            // Only sections with a non-empty name write report data; tables are all written, after
            // the sections.
            Sections.Where(s => !string.IsNullOrEmpty(s.name)).ToList().ForEach(s => s.MakeReportData(dataFolder, obj));
            Tables.ForEach(t => t.MakeReportData(obj));
            // Always returns true.
            return true;
        }
        /// <summary>
        /// Builds change text between two settings. Only named sections and tables are compared,
        /// matched by name, and a null argument gives "".
        /// </summary>
        public static string MakeChangeHistory(DORVOVIKManualTestSetting oldTS, DORVOVIKManualTestSetting newTS, string userName,bool confirm)
        {
            string history = "";
            // With either argument null, no comparison is made and "" is returned.
            if (oldTS != null && newTS != null)
            {
                // Sorting by name fixes the order of the history text; old sections listed as "B",
                // "A" produce A's lines first.
                List<DORVOVIKSection> oldSectionList = oldTS.Sections.Where(s => !string.IsNullOrEmpty(s.name)).OrderBy(n => n.name).ToList();
                List<DORVOVIKSection> newSectionList = newTS.Sections.Where(s => !string.IsNullOrEmpty(s.name)).OrderBy(n => n.name).ToList();
                // With no old sections, every new one is compared with a blank section, so all of
                // it is reported as added.
                if (oldSectionList.Count == 0)
                {
                    for (int i = 0; i < newSectionList.Count; i++)
                    {
                        DORVOVIKSection newS = newSectionList[i];
                        // The blank section has name "" and stands in as the old side.
                        DORVOVIKSection oldS = new DORVOVIKSection("");
                        history += DORVOVIKSection.MakeChangeHistory(oldS, newS, userName, confirm);
                    }
                }
                else
                {
                    for (int i = 0; i < oldSectionList.Count; i++)
                    {
                        // An old name with no match passes null as the new section. Names only in
                        // the new list are not reported here unless the old list is empty.
                        var newS = newSectionList.Where(s => s.name == oldSectionList[i].name).FirstOrDefault();
                        history += DORVOVIKSection.MakeChangeHistory(oldSectionList[i], newS, userName, confirm);
                    }
                }
                // Tables are filtered and matched on Name, while sections use name.
                List<DORVOVIKTable> oldTableList = oldTS.Tables.Where(s => !string.IsNullOrEmpty(s.Name)).OrderBy(n => n.Name).ToList();
                List<DORVOVIKTable> newTableList = newTS.Tables.Where(s => !string.IsNullOrEmpty(s.Name)).OrderBy(n => n.Name).ToList();
                if (oldTableList.Count == 0)
                {
                    for (int i = 0; i < newTableList.Count; i++)
                    {
                        DORVOVIKTable newS = newTableList[i];
                        DORVOVIKTable oldS = new DORVOVIKTable("");
                        // The table comparer takes no user name, unlike the section comparer.
                        history += DORVOVIKTable.MakeChangeHistory(oldS, newS,confirm);
                    }
                }
                else
                {
                    for (int i = 0; i < oldTableList.Count; i++)
                    {
                        // Same matching as for sections; a missing new table passes null.
                        var newS = newTableList.Where(s => s.Name == oldTableList[i].Name).FirstOrDefault();
                        history += DORVOVIKTable.MakeChangeHistory(oldTableList[i], newS, confirm);
                    }
                }
                //附加履历
                if (confirm)
                {
                    // The checker line is only added when there is some history or some change, so
                    // an unchanged record with no history gets no confirmation line.
                    if ( newTS.History.Length > 0 || history.Length > 0)
                    {
                        // The line is stamped with the local DateTime.Now at the time of the call.
                        history += string.Format("校核人员：{0} {1:yyyy/MM/dd HH:mm:ss}\r\n", userName, DateTime.Now);
                    }
                }
            }
            return history;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name as passed, unchecked; the null test skips
        /// raising when nothing is subscribed.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
