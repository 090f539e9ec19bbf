/*
 * Holds an automatic test's settings: a list of named parameter rows with values and units, on top
 * of the sections, tables, history, data source and ten string parameters used by the manual-test
 * base. The rows come either from a JSON init token or from the binary blob in Setting.ExtSetting.
 * StoreExtData writes that blob and RestoreExtData reads it back field by field in the same order,
 * so the two methods must always change together. MakeReportData copies header fields, the
 * parameter rows, the sections, the tables and an optional trend picture name into a report JSON
 * object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System;


using MelviRix.Test.Base;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Logic
{
    public class DORVOVIKAutoTestSetting : DORVOVIKManualTestSetting
    {
        /// <summary>
        /// Parameter rows. StoreExtData writes them as one JSON string, and MakeReportData turns
        /// them into three parallel arrays.
        /// </summary>
        public ObservableCollection<TestParamItem> paramSource { get; set; }
        
        public DORVOVIKAutoTestSetting() 
        {
            paramSource = new ObservableCollection<TestParamItem>();
        }

        public DORVOVIKAutoTestSetting(TestSetting setting) : base(setting)
        {
            // The base constructor runs before this body, so a list assigned by then keeps its
            // contents; otherwise an empty list is created so later loops never meet null.
            paramSource = paramSource ?? new ObservableCollection<TestParamItem>();
        }

        public DORVOVIKAutoTestSetting(JToken initData, byte[] ext) : base(initData, ext)
        {
            paramSource = new ObservableCollection<TestParamItem>();
            // The init data is expected to hold a "参数" array whose items each carry "名字", "值" and
            // "单位"; each item becomes one row, in array order.
            var items = initData["参数"].ToArray();
            for (int i = 0; i < items.Count(); i++)
            {
                var data = items[i];
                TestParamItem item = new TestParamItem
                {
                    ParamName = data["名字"].Value<string>(),
                    ParamValue = data["值"].Value<string>(),
                    ParamUnit = data["单位"].Value<string>()
                };
                paramSource.Add(item);
            }
        }
        public override void StoreExtData()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            // Format version. RestoreExtData decodes only version 0, so changing this number needs
            // a matching branch there.
            writer.Write(0);
            // Blob layout, in order: version, parameter JSON, section count and sections, table
            // count and tables, history, data-source JSON, then Param01 to Param10. BinaryWriter
            // length-prefixes each string.
            writer.Write(JsonConvert.SerializeObject(this.paramSource));
            // Each count is written before its records so the reader knows how many instances to
            // rebuild.
            writer.Write(this.Sections.Count);
            this.Sections.ForEach(s => s.StoreData(writer));
            writer.Write(this.Tables.Count);
            this.Tables.ForEach(t => t.StoreData(writer));
            writer.Write(this.History);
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

            // MemoryStream.ToArray still returns the written bytes after the stream has been
            // closed.
            Setting.ExtSetting = ms.ToArray();
        }

        public override void RestoreExtData()
        {
            // A null blob leaves every field as the constructor set it.
            if (Setting.ExtSetting != null)
            {
                MemoryStream ms = new MemoryStream(Setting.ExtSetting);
                BinaryReader reader = new BinaryReader(ms);
                try
                {
                    int version = reader.ReadInt32();
                    // Any other version is skipped, and all current field values stay as they are.
                    if (version == 0)
                    {
                        this.paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(reader.ReadString());
                        int nSection = reader.ReadInt32();
                        // Sections and tables are replaced, not merged. Each record is rebuilt by
                        // a blank instance reading its own part of the stream, so RestoreData must
                        // consume exactly what StoreData wrote or every later field is misread.
                        this.Sections = new List<DORVOVIKSection>();
                        for (int i = 0; i < nSection; i++)
                        {
                            DORVOVIKSection s = new DORVOVIKSection("");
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
                    // A truncated or malformed blob ends reading here. The message goes to the
                    // console, fields already read keep their new values, and the rest keep their
                    // old ones.
                    Console.WriteLine(ex.Message);
                }
                reader.Close();
                ms.Close();
            }
        }
        /// <summary>
        /// Fills obj with report keys and always returns true.
        /// </summary>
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

            // An empty tester or confirmer is printed as six spaces, which leaves a blank slot in
            // the report rather than an empty string.
            obj["测试者"] = Setting.Tester.Length > 0 ? DataConvertor.FormatStringForReport(Setting.Tester) : "      ";
            obj["确认者"] = Setting.Confirmor.Length > 0 ? DataConvertor.FormatStringForReport(Setting.Confirmor) : "      ";
            obj["拥有者"] = DataConvertor.GetName(sysData.userList, (int)Setting.OwnerID);
            // DateTime.MinValue stands for an unset date and is printed as ten spaces, the same
            // width as a yyyy/MM/dd date.
            obj["试验日期"] = Setting.SampleDate != DateTime.MinValue ? Setting.SampleDate.ToString("yyyy/MM/dd") : "          ";
            obj["校验日期"] = Setting.SampleGotDate != DateTime.MinValue ? Setting.SampleGotDate.ToString("yyyy/MM/dd") : "          ";
            obj["创建时间"] = Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
            obj["备注"] = DataConvertor.FormatStringForReport(Setting.Comment);

            // Interval is in seconds, while the interval list is keyed in milliseconds: an
            // Interval of 0.5 looks up 500.
            obj["采集周期"] = DataConvertor.GetName(sysData.intervalList, (int)(Setting.Interval * 1000));

            obj["开始时间"] = Setting.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
            obj["结束时间"] = Setting.EndTime.ToString("yyyy/MM/dd HH:mm:ss");
            TimeSpan span = Setting.EndTime - Setting.StartTime;
            // Example: a start at 08:00 and an end two days later at 10:30 give 2 days, 2 hours
            // and 30 minutes, printed as "2Day 02h:30m"; seconds are dropped.
            obj["总时间"] = string.Format("{0}Day {1:00}h:{2:00}m", span.Days, span.Hours, span.Minutes);
            obj["履历"] = History;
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
            // The parameter table is three parallel rows. For example, rows (A,1,V) and (B,2,mA)
            // become [[A,B],[1,2],[V,mA]].
            var arr = new JArray();
            var names = new JArray();
            var values = new JArray();
            var vunits = new JArray();
            foreach (var ps in paramSource)
            {
                names.Add(ps.ParamName);
                values.Add(ps.ParamValue);
                vunits.Add(ps.ParamUnit);
            }
            arr.Add(names);
            arr.Add(values);
            arr.Add(vunits);
            obj["参数表"] = arr;
            // Sections with an empty name are left out of the report, while every table is
            // written.
            Sections.Where(s => !string.IsNullOrEmpty(s.name)).ToList().ForEach(s => s.MakeReportData(dataFolder, obj));
            Tables.ForEach(t => t.MakeReportData(obj));
            // The picture key is set only when the trend image exists in dataFolder, and it then
            // holds just the image's file name.
            string traceFile = Path.Combine(dataFolder,Setting.MakeTrendPicFileName());
            if (File.Exists(traceFile))
            {
                obj["趋势图片"] = Path.GetFileName(Setting.MakeTrendPicFileName());
            }
            return true;
        }
    }
}
