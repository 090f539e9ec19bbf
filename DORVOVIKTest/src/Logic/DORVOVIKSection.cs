/*
 * Models one section with up to twenty tb/b/cb triples, ten ts/s/cs triples, a conclusion string c
 * with its flag cc, and optional image bytes with the flag cimg. Only the leading non-empty tb and
 * ts entries count as used: MakeUsedTBList and MakeUsedTSList stop at the first empty string, and
 * conclusion handling, the report, persistence and change history all walk just that prefix.
 * MakeConclusion derives c from the b values of the prefix, and ParseConclusion writes c back into
 * them. MakeChangeHistory compares an old and a new section, raises flags on the new one and
 * returns a text line; Confirm clears every flag.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 检验单的“节”，可以包含3种部分，任意组合：
    ///   1. 介绍与选择部分~ (“介绍部分”有一项检查选择项 tb，“选择部分”有以下几项：主检验标准字符串 b，变更标记 cb，子检验标准字符串 ts，检验结果字符串s)
    ///   2. 简单输入部分~ (简单输入部分 sb)
    ///   3. 图片输入部分~ (图片 byte[] img，没有图片时为 null)
    /// </summary>
    public class DORVOVIKSection
    {
        /// <summary>
        /// 存储当前新版本号，为了未来兼容
        /// </summary>
        private const byte LatestVersion = 0x00;

        public string name {get;set;} = "";
        /// <summary>
        /// Starts as a single space, because Convert maps None, like every type other than P, F and
        /// NA, to " ".
        /// </summary>
        public string c {get;set;} = Convert(ConclusionTypes.None);
        public string tb01 {get;set;} = "";
        public string tb02 {get;set;} = "";
        public string tb03 {get;set;} = "";
        public string tb04 {get;set;} = "";
        public string tb05 {get;set;} = "";
        public string tb06 {get;set;} = "";
        public string tb07 {get;set;} = "";
        public string tb08 {get;set;} = "";
        public string tb09 {get;set;} = "";
        public string tb10 {get;set;} = "";
        public string tb11 {get;set;} = "";
        public string tb12 {get;set;} = "";
        public string tb13 {get;set;} = "";
        public string tb14 {get;set;} = "";
        public string tb15 {get;set;} = "";
        public string tb16 {get;set;} = "";
        public string tb17 {get;set;} = "";
        public string tb18 {get;set;} = "";
        public string tb19 {get;set;} = "";
        public string tb20 {get;set;} = "";
        public string b01 {get;set;} = "";
        public string b02 {get;set;} = "";
        public string b03 {get;set;} = "";
        public string b04 {get;set;} = "";
        public string b05 {get;set;} = "";
        public string b06 {get;set;} = "";
        public string b07 {get;set;} = "";
        public string b08 {get;set;} = "";
        public string b09 {get;set;} = "";
        public string b10 {get;set;} = "";
        public string b11 {get;set;} = "";
        public string b12 {get;set;} = "";
        public string b13 {get;set;} = "";
        public string b14 {get;set;} = "";
        public string b15 {get;set;} = "";
        public string b16 {get;set;} = "";
        public string b17 {get;set;} = "";
        public string b18 {get;set;} = "";
        public string b19 {get;set;} = "";
        public string b20 {get;set;} = "";
        /// <summary>
        /// Each cbNN is set to true by MakeChangeHistory when bNN changes, and is cleared by
        /// Confirm or by a confirming change history.
        /// </summary>
        public bool cb01 {get;set;}
        public bool cb02 {get;set;}
        public bool cb03 {get;set;}
        public bool cb04 {get;set;}
        public bool cb05 {get;set;}
        public bool cb06 {get;set;}
        public bool cb07 {get;set;}
        public bool cb08 {get;set;}
        public bool cb09 {get;set;}
        public bool cb10 {get;set;}
        public bool cb11 {get;set;}
        public bool cb12 {get;set;}
        public bool cb13 {get;set;}
        public bool cb14 {get;set;}
        public bool cb15 {get;set;}
        public bool cb16 {get;set;}
        public bool cb17 {get;set;}
        public bool cb18 {get;set;}
        public bool cb19 {get;set;}
        public bool cb20 {get;set;}
        public string ts01 {get;set;} = "";
        public string ts02 {get;set;} = "";
        public string ts03 {get;set;} = "";
        public string ts04 {get;set;} = "";
        public string ts05 {get;set;} = "";
        public string ts06 {get;set;} = "";
        public string ts07 {get;set;} = "";
        public string ts08 {get;set;} = "";
        public string ts09 {get;set;} = "";
        public string ts10 {get;set;} = "";
        public string s01 {get;set;} = "";
        public string s02 {get;set;} = "";
        public string s03 {get;set;} = "";
        public string s04 {get;set;} = "";
        public string s05 {get;set;} = "";
        public string s06 {get;set;} = "";
        public string s07 {get;set;} = "";
        public string s08 {get;set;} = "";
        public string s09 {get;set;} = "";
        public string s10 {get;set;} = "";
        /// <summary>
        /// Each csNN follows the same rule as the cb flags, but tracks changes to the matching sNN
        /// value.
        /// </summary>
        public bool cs01 {get;set;}
        public bool cs02 {get;set;}
        public bool cs03 {get;set;}
        public bool cs04 {get;set;}
        public bool cs05 {get;set;}
        public bool cs06 {get;set;}
        public bool cs07 {get;set;}
        public bool cs08 {get;set;}
        public bool cs09 {get;set;}
        public bool cs10 {get;set;}
        /// <summary>
        /// Set by MakeChangeHistory when c differs from the old section, and cleared by Confirm.
        /// </summary>
        public bool cc {get;set;}
        /// <summary>
        /// Holds the bytes that RestoreImage passes to SerializerHelper. Null means no image, and
        /// StoreData then writes a zero length.
        /// </summary>
        public byte[] img {get;set;} = null;
        public bool cimg {get;set;}

        /// <summary>
        /// name is also the prefix, after normalization, of every report key and of the image file
        /// name.
        /// </summary>
        public DORVOVIKSection(string name="")
        {
            this.name = name;
        }

        #region 对结论的处理

        /// <summary>
        /// Sets c to P only when every b in the used tb prefix equals "P", the name of
        /// ConclusionTypes.P; otherwise c becomes F. A section with no used tb entry is also P.
        /// Example: with tb01 and tb02 filled, b01 = "P" and b02 = "" gives F, while b02 = "P"
        /// gives P.
        /// </summary>
        public void MakeConclusion()
        {
            bool conclusion = true;
            bool existTB = false;
            List<string> tbList = MakeUsedTBList();
            List<string> bList = MakeBList();
            for (int i = 0; i < tbList.Count; ++i)
            {
                if (tbList[i].Length <= 0) break;
                conclusion &= bList[i] == ConclusionTypes.P.ToString();
                existTB = true;
            }
            if (existTB)
                c = conclusion ? Convert(ConclusionTypes.P) : Convert(ConclusionTypes.F);
            else
                c = Convert(ConclusionTypes.P);
        }
        /// <summary>
        /// Does the reverse of MakeConclusion: when c is P, each used bNN becomes "P"; otherwise
        /// each is set to "". F, N/A and the blank conclusion therefore all clear the entries.
        /// Entries after the first empty tb are left untouched.
        /// </summary>
        public void ParseConclusion()
        {
            List<string> tbList = MakeUsedTBList();
            List<string> bList = MakeBList();
            for (int i = 0; i < tbList.Count; ++i)
            {
                if (tbList[i].Length > 0)
                {
                    DORVOVIKHelper.SetModelValue(MakeBDataName(i), c == Convert(ConclusionTypes.P) ? ConclusionTypes.P.ToString() : "", this);
                }
            }
        }
        #endregion 对结论的处理

        /// <summary>
        /// Clears cc, all twenty cb flags, all ten cs flags and cimg, whether or not the entries
        /// are in use. Index i becomes a name from "cb01" to "cb20" or from "cs01" to "cs10" for
        /// SetModelValue.
        /// </summary>
        public void Confirm()
        {
            cc = false;
            List<bool> cbList = MakeCBList();
            for (int i = 0; i < cbList.Count; ++i)
            {
                DORVOVIKHelper.SetModelValue(MakeCBDataName(i), false, this);
            }
            List<bool> csList = MakeCSList();
            for (int i = 0; i < csList.Count; ++i)
            {
                DORVOVIKHelper.SetModelValue(MakeCSDataName(i), false, this);
            }
            cimg = false;
        }

        #region 生成报表数据 或 保存与恢复 或 变更记录

        /// <summary>
        /// Writes flat keys into obj, each prefixed with the normalized name. First come the
        /// conclusion string and three booleans that test it against F, P and N/A. Then each used
        /// tb entry adds its text and whether its b equals "P", and each used ts entry adds its
        /// text and its s value. Example: for a name that normalizes to X with c = "P", the keys
        /// are X = "P", XF = false, XP = true and XNA = false. The method always returns true.
        /// </summary>
        public bool MakeReportData(string dataFolder, JToken obj)
        {
            string name = DORVOVIKHelper.MakeReportNormalizeName(this.name);
            obj[name] = c;
            obj[name + "F"] = c == Convert(ConclusionTypes.F);
            obj[name + "P"] = c == Convert(ConclusionTypes.P);
            obj[name + "NA"] = c == Convert(ConclusionTypes.NA);
            List<string> tbList = MakeUsedTBList();
            List<string> bList = MakeBList();
            for (int i = 0; i < tbList.Count; ++i)
            {
                if (tbList[i].Length > 0)
                {
                    obj[name + MakeTBDataName(i)] = tbList[i];
                    obj[name + MakeBDataName(i)] = bList[i] == ConclusionTypes.P.ToString();
                }
            }
            List<string> tsList = MakeUsedTSList();
            List<string> sList = MakeSList();
            for (int i = 0; i < tsList.Count; ++i)
            {
                if (tsList[i].Length > 0)
                {
                    obj[name + MakeTSDataName(i)] = tsList[i];
                    obj[name + MakeSDataName(i)] = sList[i];
                }
            }
            // The key for the image file name, NAMEimg.jpg, is written before decoding. Any
            // exception from RestoreImage or Save is swallowed, so the key is present even when no
            // file was written.
            if (img != null)
            {
                string jpgName = string.Format("{0}img.jpg", name);
                string jpgFile = Path.Combine(dataFolder, jpgName);
                obj[name + "img"] = jpgName;
                try
                {
                    Image img = RestoreImage(this.img);
                    img.Save(jpgFile);
                }
                catch { }
            }
            return true;
        }
        /// <summary>
        /// Version 0x00 layout: the version byte, name, c and cc; then an Int32 count of used tb
        /// entries, each followed by its tb, b and cb values; then the same for ts, s and cs; then
        /// an Int32 image length with the bytes and cimg, or just 0 when img is null. Entries after
        /// the first empty tb or ts are not written, so they do not survive a round trip.
        /// </summary>
        public void StoreData(BinaryWriter writer)
        {
            writer.Write(LatestVersion);

            writer.Write(name);
            writer.Write(c);
            writer.Write(cc);

            List<string> tbList = MakeUsedTBList();
            List<string> bList = MakeBList();
            List<bool> cbList = MakeCBList();
            writer.Write(tbList.Count);
            for (int i = 0; i < tbList.Count; ++i)
            {
                writer.Write(tbList[i]);
                writer.Write(bList[i]);
                writer.Write(cbList[i]);
            }

            List<string> tsList = MakeUsedTSList();
            List<string> sList = MakeSList();
            List<bool> csList = MakeCSList();
            writer.Write(tsList.Count);
            for(int i =0; i < tsList.Count; ++i)
            {
                writer.Write(tsList[i]);
                writer.Write(sList[i]);
                writer.Write(csList[i]);
            }

            // cimg is written only together with image bytes.
            if (img != null)
            {
                writer.Write(img.Length);
                writer.Write(img);
                writer.Write(cimg);
            }
            else
            {
                writer.Write(0);
            }
        }

        /// <summary>
        /// Reads in the order StoreData writes and fills indexes 0 to count-1 through
        /// SetModelValue, with names such as "tb01", "b01" and "cb01". Entries beyond the stored
        /// counts keep their previous values. Any version other than 0x00 consumes only the version
        /// byte.
        /// </summary>
        public void RestoreData(BinaryReader reader)
        {
            byte version = reader.ReadByte();
            if (version == 0x00)
            {
                name = reader.ReadString();
                c = reader.ReadString();
                cc = reader.ReadBoolean();
                int tbNum = reader.ReadInt32();
                for (int i = 0; i < tbNum; ++i)
                {
                    string sValue = reader.ReadString();
                    string bValue = reader.ReadString();
                    bool checkedValue = reader.ReadBoolean();
                    DORVOVIKHelper.SetModelValue(MakeTBDataName(i), sValue, this);
                    DORVOVIKHelper.SetModelValue(MakeBDataName(i), bValue, this);
                    DORVOVIKHelper.SetModelValue(MakeCBDataName(i), checkedValue, this);
                }
                int tsNum = reader.ReadInt32();
                for (int i = 0; i < tsNum; ++i)
                {
                    string tsValue = reader.ReadString();
                    string sValue = reader.ReadString();
                    bool checkedValue = reader.ReadBoolean();
                    DORVOVIKHelper.SetModelValue(MakeTSDataName(i), tsValue, this);
                    DORVOVIKHelper.SetModelValue(MakeSDataName(i), sValue, this);
                    DORVOVIKHelper.SetModelValue(MakeCSDataName(i), checkedValue, this);
                }
                // A length of 0 means no image: img becomes null, and cimg is not read and keeps
                // its old value.
                int bufLength = reader.ReadInt32();
                if (bufLength > 0)
                {
                    img = reader.ReadBytes(bufLength);
                    cimg = reader.ReadBoolean();
                }
                else
                {
                    img = null;
                }
            }
        }
        /// <summary>
        /// Returns one line listing every difference, or "" when nothing differs or either section
        /// is null. It changes newSect: cc, cbNN, csNN and cimg are set for each changed part. When
        /// confirm is true, the flags it visits are cleared again right away, so the message is
        /// produced but no flag stays raised.
        /// </summary>
        public static string MakeChangeHistory(DORVOVIKSection oldSect, DORVOVIKSection newSect, string userName, bool confirm)
        {
            string msg = "";
            if (oldSect != null && newSect != null)
            {
                // The template takes the item label, the old value and the new value. A conclusion
                // change uses a fixed label. A b change shows one of two fixed words on each side,
                // depending on whether that side equals "P".
                string epsteric = "将[{0}]的“{1}”改为“{2}”";
                if (oldSect.c != newSect.c)
                {
                    newSect.cc = true;
                    msg = string.Format(epsteric, "结论", oldSect.c, newSect.c);
                }
                if (confirm) newSect.cc = false;

                oldSect.MakeUsedTBList();
                List<string> tbList = newSect.MakeUsedTBList();
                // Walks only the used tb prefix of newSect and reads bNN from both sections by the
                // same name, so the two sections are compared index by index even when their
                // prefixes differ in length.
                for (int i = 0; i < tbList.Count; ++i)
                {
                    string tbDataName = MakeTBDataName(i);
                    string bDataName = MakeBDataName(i);
                    string cbDataName = MakeCBDataName(i);
                    string oldB = DORVOVIKHelper.GetModelValue(bDataName, oldSect);
                    string newB = DORVOVIKHelper.GetModelValue(bDataName, newSect);
                    // Example: old b02 = "P" and new b02 = "" add an entry labelled with the new
                    // tb02 and set the new cb02 to true.
                    if (oldB != newB)
                    {
                        string tbValue = DORVOVIKHelper.GetModelValue(tbDataName, newSect);
                        msg += (msg.Length > 0 ? "," : "") + string.Format(epsteric, tbValue, oldB == ConclusionTypes.P.ToString() ? "选择" : "非选择", newB == ConclusionTypes.P.ToString() ? "选择": "非选择");
                        DORVOVIKHelper.SetModelValue(cbDataName, true, newSect);
                    }
                    if (confirm) DORVOVIKHelper.SetModelValue(cbDataName, false, newSect);
                }
                oldSect.MakeUsedTSList();
                List<string> tsList = newSect.MakeUsedTSList();
                for (int i = 0; i < tsList.Count; ++i)
                {
                    string tsDataName = MakeTSDataName(i);
                    string sDataName = MakeSDataName(i);
                    string csDataName = MakeCSDataName(i);
                    string oldS = DORVOVIKHelper.GetModelValue(sDataName, oldSect);
                    string newS = DORVOVIKHelper.GetModelValue(sDataName, newSect);
                    if (oldS != newS)
                    {
                        string tsValue = DORVOVIKHelper.GetModelValue(tsDataName, newSect);
                        // Unlike b changes, ts changes quote the raw old and new s strings.
                        msg += (msg.Length > 0 ? "," : "") + string.Format(epsteric, tsValue, oldS, newS);
                        DORVOVIKHelper.SetModelValue(csDataName, true, newSect);
                    }
                    if (confirm) DORVOVIKHelper.SetModelValue(csDataName, false, newSect);
                }
                // An image is reported as added, removed or, when both exist, changed if the
                // Base64 texts of the two byte arrays differ, which amounts to a byte-for-byte
                // comparison.
                if (oldSect.img == null && newSect.img != null)
                {
                    msg += (msg.Length > 0 ? "," : "") + "增加图片";
                    newSect.cimg = true;
                }
                else if (oldSect.img != null && newSect.img == null)
                {
                    msg += (msg.Length > 0 ? "," : "") + "删除图片";
                    newSect.cimg = true;
                }
                else if (oldSect.img != null && newSect.img != null)
                {
                    if (string.Compare(System.Convert.ToBase64String(oldSect.img), System.Convert.ToBase64String(newSect.img), false) != 0)
                    {
                        msg += (msg.Length > 0 ? "," : "") + "变更图片";
                        newSect.cimg = true;
                    }
                }
                if (confirm) newSect.cimg = false;

                if (msg.Length > 0)
                {
                    // Prefixes the section name, the current local time as yyyy/MM/dd HH:mm:ss and
                    // userName. Entries are joined with commas, and the whole line ends with a
                    // semicolon and then CRLF.
                    msg = string.Format("{0} {1:yyyy/MM/dd HH:mm:ss} 试验人员：{2} ", newSect.name, DateTime.Now, userName) + msg + ";";
                }
            }
            if (msg.Length > 0) msg += "\r\n";
            return msg;
        }
        #endregion 生成报表数据 或 保存与恢复 或 变更记录

        #region 工具类函数
        /// <summary>
        /// Maps P to "P", F to "F", NA to "N/A" and anything else to " ". Elsewhere c is set from,
        /// and compared against, these exact strings.
        /// </summary>
        public static string Convert(ConclusionTypes type)
        {
            string result = " ";
            if (type == ConclusionTypes.P) result = "P";
            else if (type == ConclusionTypes.F) result = "F";
            else if (type == ConclusionTypes.NA) result = "N/A";
            else result = " ";
            return result;
        }
        /// <summary>
        /// Turns a zero-based index into a one-based two-digit name: index 0 gives "b01" and index
        /// 19 gives "b20". The sibling name builders follow the same rule.
        /// </summary>
        public static string MakeBDataName(int index)
        {
            return string.Format("b{0:D02}", index + 1);
        }

        public static string MakeTBDataName(int index)
        {
            return string.Format("tb{0:D02}", index + 1);
        }

        public static string MakeCBDataName(int index)
        {
            return string.Format("cb{0:D02}", index + 1);
        }
        public static string MakeSDataName(int index)
        {
            return string.Format("s{0:D02}", index + 1);
        }
        public static string MakeTSDataName(int index)
        {
            return string.Format("ts{0:D02}", index + 1);
        }
        public static string MakeCSDataName(int index)
        {
            return string.Format("cs{0:D02}", index + 1);
        }
        /// <summary>
        /// 把属性做成 字符串集合
        /// </summary>
        /// <returns></returns>
        protected List<string> MakeTBList()
        {
            return new List<string>()
            {
                tb01, tb02, tb03, tb04, tb05, tb06, tb07, tb08, tb09, tb10,
                tb11, tb12, tb13, tb14, tb15, tb16, tb17, tb18, tb19, tb20,
            };
        }

        /// <summary>
        /// The order here must match MakeTBList and MakeBList, so that index i pairs tbNN, bNN and
        /// cbNN.
        /// </summary>
        protected List<bool> MakeCBList()
        {
            return new List<bool>()
            {
                cb01, cb02, cb03, cb04, cb05, cb06, cb07, cb08, cb09, cb10,
                cb11, cb12, cb13, cb14, cb15, cb16, cb17, cb18, cb19, cb20,
            };
        }

        /// <summary>
        /// Returns the tb values up to, but not including, the first empty one; later non-empty
        /// values are ignored. Example: tb01 = "a", tb02 = "" and tb03 = "c" give ["a"].
        /// </summary>
        protected List<string> MakeUsedTBList()
        {
            List<string> usedTBList = new List<string>();
            List<string> tbList = MakeTBList();
            for (int i = 0; i < tbList.Count; ++i)
            {
                if (tbList[i].Length <= 0)
                    break;
                usedTBList.Add(tbList[i]);
            }
            return usedTBList;
        }

        protected List<string> MakeBList()
        {
            return new List<string>()
            {
                b01, b02, b03, b04, b05, b06, b07, b08, b09, b10,
                b11, b12, b13, b14, b15, b16, b17, b18, b19, b20,
            };
        }

        protected List<string> MakeTSList()
        {
            return new List<string>()
            {
                ts01, ts02, ts03, ts04, ts05, ts06, ts07, ts08, ts09, ts10,
            };
        }

        protected List<bool> MakeCSList()
        {
            return new List<bool>()
            {
                cs01, cs02, cs03, cs04, cs05, cs06, cs07, cs08, cs09, cs10,
            };
        }

        /// <summary>
        /// Applies the same prefix rule as MakeUsedTBList to the ten ts values.
        /// </summary>
        protected List<string> MakeUsedTSList()
        {
            List<string> usedTSList = new List<string>();
            List<string> tsList = MakeTSList();
            for (int i = 0; i < tsList.Count; ++i)
            {
                if (tsList[i].Length <= 0)
                    break;
                usedTSList.Add(tsList[i]);
            }
            return usedTSList;
        }

        protected List<string> MakeSList()
        {
            return new List<string>()
            {
                s01, s02, s03, s04, s05, s06, s07, s08, s09, s10,
            };
        }

        /// <summary>
        /// Wraps the bytes in a stream for SerializerHelper.RestoreImage, then closes the reader
        /// and the stream before returning the image.
        /// </summary>
        private static Image RestoreImage(byte[] buf)
        {
            MemoryStream stream = new MemoryStream(buf);
            BinaryReader reader = new BinaryReader(stream);
            Image img = SerializerHelper.RestoreImage(reader);
            reader.Close();
            stream.Close();
            return img;
        }
        #endregion 工具类函数
    }
}
