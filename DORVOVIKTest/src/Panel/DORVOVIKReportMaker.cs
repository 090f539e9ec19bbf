/*
 * Fills in derived fields and tables in a test report's JSON data before a report template is
 * populated. PreMakeReport first runs the base class's preparation and reads a product code. When
 * a "试验" object is present, it passes that object through a fixed series of Prepare methods that
 * edit it in place: they add header and footer columns, compute reference temperatures, combine
 * pass/fail verdicts, and compose result tables and placeholder nodes. Repeated runs of one test
 * sit beside the main node as keys with a positive three-digit suffix, such as "正常温升测试002", which
 * IsExtendNode, FindExtendNode and MergeStatiticTable recognise. Form fields follow a scheme of
 * section prefix plus "b", "tb" or "s" and a two-digit number, read as check state, check label
 * and text value, with checks rendered by GetCheckMark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// CVC报告自动填入类
    /// </summary>
    public class DORVOVIKReportMaker : ProjectReportMaker
    {
        /// <summary>
        /// Separator inside a "备注" remark. For input power, a remark "X,Y" yields header "X" and
        /// footer "Y". For the restricted power source runs, only the part after the first
        /// separator is used, as a file number.
        /// </summary>
        private const char commentSplitter = ',';

        /// <summary>
        /// Only hands the template kind to the base class; this class adds no instance state of its
        /// own.
        /// </summary>
        public DORVOVIKReportMaker(TemplateKind tempKind) : base(tempKind)
        {
        }

        /// <summary>
        /// Returns the base class's error code unchanged: the preparation below runs whatever that
        /// code is, and none of it alters the returned value. The test-specific steps run only when
        /// "试验" is a JSON object, while the device table is built in every case.
        /// </summary>
        public override ErrorCode PreMakeReport(Base.TestSetting setting, Newtonsoft.Json.Linq.JToken dataJObject,
            string projectTypeName)
        {
            var rstVal = base.PreMakeReport(setting, dataJObject, projectTypeName);

            // The product node is looked up by this fixed key. When it is missing or not an
            // object, pjtCode stays empty and the temperature rise nodes receive an empty project
            // number.
            var productNormalJson = dataJObject["943．12011"] as JObject;
            var pjtCode = "";
            if (productNormalJson != null)
            {
                pjtCode = productNormalJson["产品编号"].Value<string>();
            }


            if (dataJObject["试验"] is JObject testDataJObject)
            {
                // Runs before MergeStatiticTable, so every run, main and numbered, gets its header
                // and footer columns first. Rows later appended from numbered runs therefore carry
                // the values from their own run's remark.
                PrepareInputPowerTestReportData(testDataJObject);
                MergeStatiticTable(testDataJObject, "输入功率测试", "统计数据");

                // pjtCode is written as "项目编号" into each normal and overload temperature rise node
                // that exists.
                PrepareNormalTempUpTestReportData(testDataJObject, pjtCode);
                Prepare01TestReportData(testDataJObject);
                Prepare0401StabilityTestReportData(testDataJObject);
                Prepare0503FailureConditionTestReportData(testDataJObject);
                Prepare040505OverHeatTestReportData(testDataJObject);
                PrepareOverloadTempUpTestReportData(testDataJObject, pjtCode);
                PrepareLPSTestRecordData(testDataJObject);
                PrepareLPSTestReportData(testDataJObject);

                // 报告第一章实验结果数据
                PrepareTestReportData(testDataJObject);
            }

            // Uses the member dataJObject rather than the parameter of the same name, and runs
            // even when there is no "试验" object.
            MakeDeviceUsageReportData();

            return rstVal;
        }

        /// <summary>
        /// Processes "输入功率测试" and each numbered sibling such as "输入功率测试001". Every row of its
        /// "统计数据" table gains a first column (header) and a last column (footer) taken from the
        /// remark. When the remark has no usable separator, both are empty strings, so rows take
        /// the same shape either way. Example: remark "X,Y" and row ["a","b",""] become
        /// ["X","a","b","","Y"], and the empty fourth cell then becomes "-".
        /// </summary>
        private void PrepareInputPowerTestReportData(JObject obj)
        {
            var testName = "输入功率测试";
            var enumerator = obj.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var key = enumerator.Current.Key;
                if (key != testName && !IsExtendNode(key, testName))
                {
                    continue;
                }

                var token = enumerator.Current.Value;
                // A node with no "备注" is skipped entirely, and its rows keep their original width.
                if (token["备注"] == null)
                {
                    continue;
                }

                var comment = token["备注"].Value<string>();
                // IndexOf > 0 requires the separator to follow at least one character, so ",Y" or
                // a remark without a separator takes the else branch with empty header and footer.
                // A remark that splits into three or more parts, such as "a,b,c", enters this
                // branch but fails the two-part test and leaves the rows unchanged.
                if (comment.Length > 0 && comment.IndexOf(commentSplitter) > 0)
                {
                    var strArr = comment.Split(commentSplitter);
                    if (strArr.Length == 2)
                    {
                        var header = strArr[0];
                        var footer = strArr[1];
                        if (token["统计数据"] != null)
                        {
                            var tableData = token["统计数据"].Value<JArray>();

                            if (tableData != null)
                            {
                                var tableDataEnumerator = tableData.GetEnumerator();
                                while (tableDataEnumerator.MoveNext())
                                {
                                    var arr = tableDataEnumerator.Current.Value<JArray>();
                                    if (arr != null)
                                    {
                                        // Insert at 0 and then at the new Count, so the header
                                        // becomes the first cell and the footer the last.
                                        arr.Insert(0, header);
                                        arr.Insert(arr.Count, footer);
                                    }

                                    // Index 3 is checked after the header was inserted, so it is
                                    // the row's original third cell (index 2) that becomes "-"
                                    // when empty.
                                    if (arr != null && string.IsNullOrEmpty(arr[3].ToString()))
                                    {
                                        arr[3] = "-";
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Empty header and footer are still inserted, so these rows line up with rows
                    // whose remark supplied both.
                    var header = "";
                    var footer = "";
                    if (token["统计数据"] != null)
                    {
                        var tableData = token["统计数据"].Value<JArray>();

                        if (tableData != null)
                        {
                            var tableDataEnumerator = tableData.GetEnumerator();
                            while (tableDataEnumerator.MoveNext())
                            {
                                var arr = tableDataEnumerator.Current.Value<JArray>();
                                if (arr != null)
                                {
                                    arr.Insert(0, header);
                                    arr.Insert(arr.Count, footer);
                                }

                                if (arr != null && string.IsNullOrEmpty(arr[3].ToString()))
                                {
                                    arr[3] = "-";
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For the main run and numbered runs 001 to 009, stamps the project number and copies
        /// "测试信息" into "样品编号". When an ambient channel is named, it also fills column 3 of every
        /// "温度通道汇总" row with a reference temperature. Afterwards every key from "正常温升测试001" to
        /// "正常温升测试009" exists; missing ones are created holding only an empty "统计数据".
        /// </summary>
        private void PrepareNormalTempUpTestReportData(JObject obj, string pjtCode)
        {
            for (int i = 0; i < 10; i++)
            {
                // Example: i = 0 gives "正常温升测试"; i = 3 gives "正常温升测试003".
                var testName = i == 0 ? "正常温升测试" : $"正常温升测试{i:D03}";
                var val = obj[testName];
                if (val != null)
                {
                    val["项目编号"] = pjtCode;
                    val["样品编号"] = val["测试信息"];

                    // 获取基准温度值
                    var baseTemp = val["基准温度"].ToObject<double>();
                    // 获取ta信息
                    var settings = val["设定信息"].ToArray();
                    // "设定信息" rows are scanned until the first whose column 0 is "是"; that row's
                    // column 1 names the ambient channel. If no row matches, strTa stays empty and
                    // no reference values are written.
                    var strTa = "";
                    for (int j = 0; j < settings.Length && strTa.Length == 0; j++)
                    {
                        var eletments = settings[j].ToArray();
                        if (eletments[0].ToObject<string>() == "是")
                        {
                            // 测试值
                            strTa = eletments[1].ToObject<string>();
                        }
                    }

                    if (strTa.Length > 0)
                    {
                        var tempSum = val["温度通道汇总"].ToArray();

                        // 当结果记录表存在 ta测试
                        // 参考值 = 测试值 + 试验温度 -基准温度
                        // 试验温度 由 环温通道 Ta 的测试值 确定
                        var strTaTemp = 0d;
                        // The ambient reading is column 2 of the "温度通道汇总" row whose column 0
                        // equals that channel name; if several rows match, the last one wins.
                        for (int j = 0; j < tempSum.Length; j++)
                        {
                            var eltemnts = tempSum[j].ToArray();
                            if (eltemnts[0].ToObject<string>() == strTa)
                            {
                                strTaTemp = eltemnts[2].ToObject<double>();
                            }
                        }

                        // A zero, negative or unfound ambient reading leaves every row's column 3
                        // as it was.
                        if (strTaTemp > 0)
                        {
                            for (int j = 0; j < tempSum.Length; j++)
                            {
                                var eltemnts = tempSum[j].ToArray();
                                var tmpCh = eltemnts[0].ToObject<string>();
                                var tmpTest = eltemnts[2].ToObject<double>();
                                // Example: test 65.0, ambient 25.0 and base 40.0 give 65.0 + 25.0
                                // - 40.0 = 50.0, written as "50.0" by the "F1" format.
                                var tmpRef = tmpTest + strTaTemp - baseTemp;

                                // The ambient channel's own row, and any reading of 1000 or more,
                                // get the text "参考" instead of a number.
                                if (tmpCh == strTa || tmpTest >= 1000)
                                {
                                    tempSum[j][3] = "参考";
                                }
                                else
                                {
                                    tempSum[j][3] = tmpRef.ToString("F1");
                                }
                            }
                        }
                    }
                }
            }

            // Starts at 1, so only numbered placeholders are created here; a missing main node
            // stays missing.
            for (int i = 1; i < 10; i++)
            {
                var testName = $"正常温升测试{i:D03}";
                var val = obj[testName];
                if (val == null)
                {
                    val = new JObject();
                    var emptyArr = new JArray();
                    val["统计数据"] = emptyArr;
                    obj[testName] = val;
                }
            }
        }

        /// <summary>
        /// Stamps project and sample numbers on the main overload temperature rise node and on each
        /// existing numbered run from 001 to 004. Missing numbered runs are created with only an
        /// empty "统计数据" and no project number. The main node is not created when absent.
        /// </summary>
        private void PrepareOverloadTempUpTestReportData(JObject obj, string pjtCode)
        {
            var val = obj["过载温升测试"];
            if (val != null)
            {
                val["项目编号"] = pjtCode;
                val["样品编号"] = val["测试信息"];
            }

            for (int i = 1; i < 5; i++)
            {
                var testName = $"过载温升测试{i:D03}";
                var obj_v = obj[testName];
                if (obj_v == null)
                {
                    obj_v = new JObject();
                    var emptyArr = new JArray();
                    obj_v["统计数据"] = emptyArr;
                    obj[testName] = obj_v;
                }
                else
                {
                    obj_v["项目编号"] = pjtCode;
                    obj_v["样品编号"] = obj_v["测试信息"];
                }
            }
        }

        /// <summary>
        /// Sets a chapter-level verdict under key "1" in "1．5和1．6". It is "F" once any listed item
        /// in either node is exactly "F", and "P" otherwise. Missing items and values other than
        /// "F", such as "N/A", do not fail it.
        /// </summary>
        private void Prepare01TestReportData(JObject obj)
        {
            string[] names = new string[] {
                "1．5",
                "1．5．1",
                "1．5．2",
                "1．5．3",
                "1．5．4",
                "1．5．5",
                "1．5．6",
                "1．5．7",
                "1．5．7．1",
                "1．5．7．2",
                "1．5．7．3",
                "1．5．8",
                "1．5．9",
                "1．5．9．1",
                "1．5．9．2",
                "1．5．9．3",
                "1．5．9．4",
                "1．5．9．5",
                "1．6",
                "1．6．1",
                "1．6．2",
                "1．6．3",
                "1．6．4"
            };
            string[] names2 = new string[]{
                "1．7",
                "1．7标记的语言",
                "1．7．1",
                "1．7．1额定电压",
                "1．7．1电源性质",
                "1．7．1额定频率",
                "1．7．1额定电流",
                "1．7．1制造厂商",
                "1．7．1型号",
                "1．7．1II类符号",
                "1．7．1其他符号",
                "1．7．1认证标记",
                "1．7．2",
                "1．7．2．1",
                "1．7．2．1海拔警告",
                "1．7．2．1气候警告",
                "1．7．2．2",
                "1．7．2．3",
                "1．7．2．4",
                "1．7．2．5",
                "1．7．2．6",
                "1．7．3",
                "1．7．4",
                "1．7．5",
                "1．7．6",
                "1．7．7",
                "1．7．7．1",
                "1．7．7．2",
                "1．7．7．3",
                "1．7．8",
                "1．7．8．1",
                "1．7．8．2",
                "1．7．8．3",
                "1．7．8．4",
                "1．7．9",
                "1．7．10",
                "1．7．11",
                "1．7．12",
                "1．7．13",
                "1．7．14"
            };

            bool passFlag = true;


            JToken token = obj["1．5和1．6"];
            if (token != null)
            {
                // passFlag in the loop condition stops the scan at the first "F", and the second
                // loop does not scan at all once the first has failed.
                for (int i = 0; passFlag && i < names.Length; i++)
                {
                    var v = token[names[i]];
                    if (v != null)
                    {
                        passFlag = v.ToObject<string>() != "F";
                    }
                }
            }
            JToken token2 = obj["1．7标记和说明"];
            if (token2 != null)
            {
                for (int i = 0; passFlag && i < names2.Length; i++)
                {
                    var v = token2[names2[i]];
                    if (v != null)
                    {
                        passFlag = v.ToObject<string>() != "F";
                    }
                }
            }
            // The verdict is stored only on the "1．5和1．6" node. If that node is absent, nothing is
            // written, even when a "1．7" item is "F".
            if (token != null)
            {
                token["1"] = passFlag ? "P" : "F";
            }
        }

        /// <summary>
        /// Combines the two lateral force results into "4．1侧向施力". A "P" on either side wins, then
        /// an "F" on either side; "N/A" results only when both are "N/A", and an empty string
        /// otherwise. Example: "F" and "P" give "P", while "N/A" and "" give "". Nothing is written
        /// unless both keys exist.
        /// </summary>
        private void Prepare0401StabilityTestReportData(JObject obj)
        {
            var mainToken = obj["4．1稳定性"];
            if (mainToken != null)
            {
                var lft = mainToken["4．1落地设备侧向施力"];
                var rht = mainToken["4．1非落地设备侧向施力"];

                if (lft != null && rht != null)
                {
                    var lftVal = lft.ToObject<string>();
                    var rhtVal = rht.ToObject<string>();
                    var rstVal = "";
                    if (lftVal == "P" || rhtVal == "P")
                    {
                        rstVal = "P";
                    }
                    else if (lftVal == "F" || rhtVal == "F")
                    {
                        rstVal = "F";
                    }
                    else if (lftVal == "N/A" && rhtVal == "N/A")
                    {
                        rstVal = "N/A";
                    }
                    else
                    {
                        rstVal = "";
                    }

                    mainToken["4．1侧向施力"] = rstVal;
                }
            }
        }

        /// <summary>
        /// Builds "结果表格" for section 4．5．5 from sub-sections 4．5．5．1 to 4．5．5．5. Each sub-section
        /// with a non-empty s01 gives one five-column row: s01, a composed sample description, s06,
        /// the fixed "1h" and s07. The table is replaced on every call, so rows do not accumulate
        /// across calls.
        /// </summary>
        private void Prepare040505OverHeatTestReportData(JObject obj)
        {
            var token = obj["4．5发热要求"];
            var secName = "4．5．5";
            if (token != null)
            {
                var rightTable = new JArray();
                token["结果表格"] = rightTable;

                /* s01 -> s07 */
                for (int i = 1; i <= 5; i++)
                {
                    // s02 is not read from the data; it is composed below from b01 to b03 and s02
                    // to s05.
                    string s01, s02, s06, s07;
                    var s07_01 = "1h";
                    s01 = s02 = s06 = s07 = "";

                    // Example: i = 2 gives "4．5．5．2", whose fields are "4．5．5．2s01", "4．5．5．2b01"
                    // and so on.
                    var sub = $"{secName}．{i}";
                    if (token[$"{sub}s01"] != null)
                    {
                        s01 = token[$"{sub}s01"].Value<string>();
                    }
                    if (token[$"{sub}s06"] != null)
                    {
                        s06 = token[$"{sub}s06"].Value<string>();
                    }
                    if (token[$"{sub}s07"] != null)
                    {
                        s07 = token[$"{sub}s07"].Value<string>();
                    }

                    var tb = new bool[3];
                    var bn = new string[]
                    {
                        "", "", "", ""
                    };
                    // Check boxes b01 to b03 map to tb[0] to tb[2]; missing ones stay false and
                    // render unchecked.
                    for (int j = 0; j < 3; j++)
                    {
                        var checkName = $"{sub}b0{(j + 1)}";
                        if (token[checkName] != null)
                        {
                            tb[j] = token[checkName].Value<bool>();
                        }
                    }
                    // j runs from 0 to 3, so labels s02 to s05 fill bn[0] to bn[3]; missing labels
                    // stay empty.
                    for (int j = 0; j < 4; j++)
                    {
                        var labelName = $"{sub}s0{(j + 2)}";
                        if (token[labelName] != null)
                        {
                            bn[j] = token[labelName].Value<string>();
                        }
                    }

                    // Three lines, one per option, each prefixed with its check mark and joined by
                    // "\r\n".
                    s02 =
                        $"{GetCheckMark(tb[0])}厚度/单层：{bn[0]} mm，叠加 {bn[1]} 层\r\n" +
                        $"{GetCheckMark(tb[1])}最小边长：{bn[2]} mm（方形）或\r\n" +
                        $"{GetCheckMark(tb[2])}直径：{bn[3]} mm（圆形）";

                    if (s01.Length > 0)
                    {
                        var item = new JArray();
                        rightTable.Add(item);

                        item.Add(s01);
                        item.Add(s02);
                        item.Add(s06);
                        item.Add(s07_01);
                        item.Add(s07);
                    }
                }
            }
        }

        /// <summary>
        /// Builds "结果表格" for section 5．3: up to five overload rows from the overload temperature
        /// rise nodes, then up to thirty fault rows taken from form fields. Each row has six
        /// columns, the last being a multi-line text of check marks, labels and values. Rows are
        /// appended in loop order, so overload rows come first.
        /// </summary>
        private void Prepare0503FailureConditionTestReportData(JObject obj)
        {
            var token = obj["5．3故障条件"];
            var secName = "5．3";
            if (token != null)
            {
                var resultTable = new JArray();
                token["结果表格"] = resultTable;

                // These build the same names as GetCheckValueVar, GetCheckNameVar and
                // GetTextValueVar. For prefix "5．3过载1" and number 2, they give "5．3过载1b02",
                // "5．3过载1tb02" and "5．3过载1s02".
                Func<string, int, string> getCheckVar = (prefix, no) => { return $"{prefix}b{no:D02}"; };
                Func<string, int, string> getNameVar = (prefix, no) => { return $"{prefix}tb{no:D02}"; };
                Func<string, int, string> getSvalVar = (prefix, no) => { return $"{prefix}s{no:D02}"; };

                #region 过载部分

                var overloadToken = obj["过载温升测试"];

                // For i = 0 the main "过载温升测试" node read above is used; for i from 1 to 4 it is
                // replaced by "过载温升测试001" to "过载温升测试004". Form prefixes run from "5．3过载1" to
                // "5．3过载5". A row is added only when the node exists and the form has b01 under
                // that prefix.
                for (int i = 0; i < 5; i++)
                {
                    string oc_b, oc_no, oc_engine, oc_ps, oc_io, output;
                    oc_b = oc_no = oc_engine = oc_ps = oc_io = output = "";

                    var subTeststr = $"过载温升测试{i:D03}";
                    if (i > 0)
                    {
                        overloadToken = obj[subTeststr];
                    }
                    var testName = $"过载{(i + 1)}";
                    var secName2 = $"{secName}{testName}";
                    if (overloadToken != null && token[getCheckVar(secName2, 1)] != null)
                    {
                        var arr = new JArray();
                        resultTable.Add(arr);

                        if (overloadToken["备注2"] != null)
                        {
                            oc_b = overloadToken["备注2"].Value<string>();
                        }
                        oc_no = "过载";
                        if (overloadToken["备注1"] != null)
                        {
                            oc_ps = overloadToken["备注1"].Value<string>();
                        }
                        // Only the first cell of the first "输入参数" row is used.
                        var inputArr = overloadToken["输入参数"].Value<JArray>();
                        if (inputArr != null)
                        {
                            oc_engine = inputArr[0][0].Value<string>();
                        }

                        // Each "负载输入" row adds its current (column 0) to oc_io and its power
                        // (column 1) to the input line. Example: rows ["1.2","100"] and
                        // ["1.5","130"] give oc_io "1.2A→\n1.5A" and "输入：100W→130W".
                        var ioInputArr = overloadToken["负载输入"].Value<JArray>();
                        var ioInputBuilder = "输入：";
                        if (ioInputArr != null)
                        {
                            for (int j = 0; j < ioInputArr.Count; j++)
                            {
                                var targetArr = ioInputArr[j].Value<JArray>();
                                if (targetArr != null)
                                {
                                    oc_io += targetArr[0].Value<string>() + "A";
                                    ioInputBuilder += targetArr[1].Value<string>() + "W";
                                    if (j != ioInputArr.Count - 1)
                                    {
                                        oc_io += "→\n";
                                        ioInputBuilder += "→";
                                    }
                                }
                            }
                        }

                        // Each "负载输出" row adds its voltage (column 1) and current (column 2). The
                        // last row's current is also kept as the overload current. Example: rows
                        // [_, "12", "2"] and [_, "12", "3"] give "输出：12V→12V", "      2A→3A" and
                        // the overload current "3A". The current line starts with six spaces
                        // instead of a label.
                        var outputArr = overloadToken["负载输出"].Value<JArray>();
                        var outputVBuilder = "输出：";
                        var outputABuilder = "      ";
                        var outputAEnd = "";
                        if (outputArr != null)
                        {
                            for (int j = 0; j < outputArr.Count; j++)
                            {
                                var eleArr = outputArr[j].Value<JArray>();
                                if (eleArr != null)
                                {
                                    outputVBuilder += eleArr[1].Value<string>() + "V";
                                    outputABuilder += eleArr[2].Value<string>() + "A";

                                    if (j != outputArr.Count - 1)
                                    {
                                        outputVBuilder += "→";
                                        outputABuilder += "→";
                                    }
                                    else
                                    {
                                        outputAEnd = eleArr[2].Value<string>() + "A";
                                    }
                                }
                            }
                        }

                        output = ioInputBuilder + "\n";
                        output += outputVBuilder + "\n";
                        output += outputABuilder + "\n";
                        output += "当过载电流：" + outputAEnd + "\n";

                        // iv numbers the b and tb fields, and t3v numbers the s fields. C#
                        // evaluates operands left to right, so each check reads b at iv and the
                        // label then reads tb at the same iv before it increments. The sequence
                        // uses b01 to b11, tb01 to tb11 except tb03, and s01 to s04. These are
                        // read directly, so the form is expected to hold all of them once b01
                        // exists. TrimName strips "过载n" from labels.
                        var iv = 1;
                        var t3v = 1;
                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\t";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\n";

                        // Incrementing iv inside the check call means b03 has no label; its line
                        // is s01 followed by " 损坏".
                        output += GetCheckMark(token[getCheckVar(secName2, iv++)].Value<bool>())
                            + token[getSvalVar(secName2, t3v++)].Value<string>() + " 损坏\n";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\t\t";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\n";


                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\t";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\n";

                        output += "试验时间：" + (overloadToken != null ? overloadToken["测试用时"] : "") + " min\t";
                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\n";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "："
                            + token[getSvalVar(secName2, t3v++)].Value<string>() + " ℃\n";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "："
                            + token[getSvalVar(secName2, t3v++)].Value<string>() + " ℃\n";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "："
                            + token[getSvalVar(secName2, t3v++)].Value<string>() + " ℃";

                        // Columns are "备注2", the fixed "过载", the first input parameter, "备注1", the
                        // joined currents and the composed text.
                        arr.Add(oc_b);
                        arr.Add(oc_no);
                        arr.Add(oc_engine);
                        arr.Add(oc_ps);
                        arr.Add(oc_io);
                        arr.Add(output);
                    }
                }

                #endregion

                #region 故障部分
                // 故障部分

                var item3 = 30;
                // Resets to the main overload node, which the loop above may have left on a
                // numbered run. Only its "备注1" is used here, and it goes into every fault row.
                overloadToken = obj["过载温升测试"];

                // Fault n uses prefix "5．3故障n" for n from 1 to 30; a row is emitted only when its
                // s01 is non-empty.
                for (int i = 0; i < item3; i++)
                {
                    string b, no, engine, ps, io, output;
                    b = no = engine = ps = io = output = "";

                    var testName = $"故障{(i + 1)}";
                    var secName2 = $"{secName}{testName}";

                    var iv = 1;
                    var t3v = 1;

                    // t3v advances only when s01 exists. When it is absent, b is empty and the row
                    // is skipped, so t3v is not used further.
                    b = token[getSvalVar(secName2, t3v)] != null ?
                        token[getSvalVar(secName2, t3v++)].Value<string>() : "";

                    if (b.Length > 0)
                    {
                        var arr = new JArray();
                        resultTable.Add(arr);

                        // Following text fields, in order: s02 is column 2, s03 column 3, s04
                        // column 5, and s05 the input power in W. s06 precedes " 损坏", and s07
                        // follows "试验时间：".
                        no = token[getSvalVar(secName2, t3v++)].Value<string>();
                        engine = token[getSvalVar(secName2, t3v++)].Value<string>();
                        if (overloadToken != null && overloadToken["备注1"] != null)
                        {
                            ps = overloadToken["备注1"].Value<string>();
                        }
                        io = token[getSvalVar(secName2, t3v++)].Value<string>();
                        output = "输入：" +
                            token[getSvalVar(secName2, t3v++)].Value<string>() +
                            " W\n";

                        // Check pairs b01/tb01 to b03/tb03 share one line. b04 goes with s06 and
                        // has no label, and b05/tb05 to b08/tb08 follow two per line.
                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + " ";
                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + " ";
                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\n";


                        output += GetCheckMark(token[getCheckVar(secName2, iv++)].Value<bool>())
                            + token[getSvalVar(secName2, t3v++)].Value<string>() + " 损坏\n";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\t\t";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\n";


                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\t";

                        output += GetCheckMark(token[getCheckVar(secName2, iv)].Value<bool>())
                            + TrimName(token[getNameVar(secName2, iv++)].Value<string>(), testName) + "\n";


                        // Unlike the overload rows, the test time here comes from form field s07
                        // and gets no unit.
                        output += $"试验时间：{token[getSvalVar(secName2, t3v++)].Value<string>()}";

                        arr.Add(b);
                        arr.Add(no);
                        arr.Add(engine);
                        arr.Add(ps);
                        arr.Add(io);
                        arr.Add(output);
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// 整理设备表数据
        /// </summary>
        private void MakeDeviceUsageReportData()
        {
            // Marks every device whose number appears checked in any of 120 tables: "设备表tb01" to
            // "设备表tb20", then "设备表1tb01" to "设备表5tb20". It then rewrites "设备" with one
            // seven-column row per device, in list order. AnalyzeDeviceUsedState records only
            // checked devices, so marks are only ever set to UsedMark and never cleared; a device
            // checked in any table keeps its mark.
            var deviceList = MakeDeviceList();
            for (int i = 0; i < 6; i++)
            {
                for (int j = 0; j < 20; j++)
                {
                    string tbName;
                    if (i == 0)
                    {
                        // Example: i = 0, j = 0 gives "设备表tb01"; i = 3, j = 4 gives "设备表3tb05".
                        tbName = $"设备表tb{j + 1:D02}";
                    }
                    else
                    {
                        tbName = $"设备表{i}tb{j + 1:D02}";
                    }

                    Dictionary<string, bool> devUseds = null;
                    AnalyzeDeviceUsedState(dataJObject, tbName, out devUseds);
                    if (devUseds != null && devUseds.Count > 0)
                    {
                        var e = devUseds.GetEnumerator();
                        while (e.MoveNext())
                        {
                            // Matching is by DeviceNo. Numbers absent from the list are ignored,
                            // and when numbers are duplicated only the first device is marked.
                            var targetDevice = deviceList.Where(d => d.DeviceNo == e.Current.Key).FirstOrDefault();
                            if (targetDevice != null)
                            {
                                targetDevice.UsedState = e.Current.Value ? DORVOVIKDevice.UsedMark : "";
                            }
                        }
                    }
                }
            }

            var dataArrColName = "设备";
            var dataArr = new JArray();
            // Any existing "设备" value is replaced, not appended to.
            dataJObject[dataArrColName] = dataArr;

            for (int i = 0; i < deviceList.Count; i++)
            {
                var dev = deviceList[i];
                var arr = new JArray();
                // Column order is No, Name, Type, DeviceNo, Manufacture, ValidTime and UsedState.
                arr.Add(dev.No);
                arr.Add(dev.Name);
                arr.Add(dev.Type);
                arr.Add(dev.DeviceNo);
                arr.Add(dev.Manufacture);
                arr.Add(dev.ValidTime);
                arr.Add(dev.UsedState);
                dataArr.Add(arr);
            }
        }

        /// <summary>
        /// Finds every token named dataMember anywhere in the data via the JSONPath "$..name". Each
        /// string value is treated as a device number and recorded when its matching check box is
        /// true. devUseds is created before the try block, so on any exception the caller still
        /// gets a dictionary holding whatever was collected.
        /// </summary>
        private void AnalyzeDeviceUsedState(JToken dataJObject, string dataMember, out Dictionary<string, bool> devUseds)
        {
            devUseds = new Dictionary<string, bool>();
            try
            {
                var tknEnumrator = dataJObject.SelectTokens($"$..{dataMember}").GetEnumerator();
                while (tknEnumrator.MoveNext())
                {
                    var foundToken = tknEnumrator.Current;
                    if (foundToken != null && foundToken.Type == JTokenType.String)
                    {
                        // Drops the last four characters of the path. For a path ending in
                        // "设备表tb01", prefix ends in "设备表". The last three characters, "b01", then
                        // give the sibling "设备表b01" that holds the check state.
                        var prefix = foundToken.Path.Substring(0, foundToken.Path.Length - 4);
                        string devNo = foundToken.Value<object>().ToString();
                        // A value starting with "notype_", in any case, redirects to another
                        // sibling. "NoType_s01" gives the lower-cased suffix "s01", and the device
                        // number is read from prefix + "s01" when that is a string. Otherwise the
                        // value itself is the device number.
                        if (devNo.ToLower().StartsWith("notype_"))
                        {
                            var suffix = devNo.ToLower().Substring(7);
                            if (!string.IsNullOrEmpty(suffix))
                            {
                                var path1 = prefix + suffix;
                                var token1 = dataJObject.SelectToken(path1);
                                if (token1 != null && token1.Type == JTokenType.String)
                                {
                                    devNo = token1.Value<string>();
                                }
                            }
                        }

                        var vStr = foundToken.Path.Substring(foundToken.Path.Length - 3, 3);
                        var path = prefix + vStr;
                        var token = dataJObject.SelectToken(path);
                        // Only a true boolean records the device. False, missing or non-boolean
                        // states leave it out, and a number seen twice is set to true again.
                        if (token != null && token.Type == JTokenType.Boolean)
                        {
                            bool state = token.Value<bool>();
                            if (state)
                            {
                                devUseds[devNo] = state;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Converts each server device setting into a row model, dropping those whose comment has
        /// fewer than five fields. It then sorts by No parsed as an integer, so No is expected to
        /// be numeric. When ServerDataModel is null, the list is empty.
        /// </summary>
        private List<DORVOVIKDevice> MakeDeviceList()
        {
            var infoDic = new List<DORVOVIKDevice>();
            if (ServerDataModel != null)
            {
                for (int i = 0; i < ServerDataModel.DeviceList.Count; i++)
                {
                    var entry = DORVOVIKDevice.Convert(ServerDataModel.DeviceList[i]);
                    if (entry != null)
                    {
                        infoDic.Add(entry);
                    }
                }
            }

            // The numeric sort puts "10" after "9", which a string sort would not. OrderBy keeps
            // equal numbers in their original order.
            infoDic = infoDic.OrderBy(d => int.Parse(d.No)).ToList();

            return infoDic;
        }

        /// <summary>
        /// One row of the device table; every string property defaults to empty, so unset cells
        /// print as empty.
        /// </summary>
        class DORVOVIKDevice
        {
            public const string UsedMark = "√";

            public string No { get; set; } = "";
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string DeviceNo { get; set; } = "";
            public string Manufacture { get; set; } = "";
            public string ValidTime { get; set; } = "";
            public string UsedState { get; set; } = "";

            /// <summary>
            /// A comment "a,b,c,d,e" becomes No "a", Name "b", Type "c", DeviceNo "d" and
            /// Manufacture "e"; fields beyond the fifth are ignored. With fewer than five fields,
            /// null is returned. ValidTime is formatted from ds.ValidTime as year/month/day.
            /// </summary>
            public static DORVOVIKDevice Convert(MelviRix.Test.Base.DeviceSetting ds)
            {
                DORVOVIKDevice rstVal = null;

                var arr = ds.Comment.Split(',');
                if (arr.Length >= 5)
                {
                    rstVal = new DORVOVIKDevice
                    {
                        No = arr[0],
                        Name = arr[1],
                        Type = arr[2],
                        DeviceNo = arr[3],
                        Manufacture = arr[4]
                    };

                    rstVal.ValidTime = $"{ds.ValidTime:yyyy/MM/dd}";
                }

                return rstVal;
            }
        }

        /// <summary>
        /// Rebuilds "LPS" as a flat array with two rows per restricted power source run: the main
        /// run, then 001 to 019. Values come from fixed positions, namely row 1 of "参数表" and rows 4
        /// and 7 of "指标表". The two rows of a pair differ only in which columns they take, and the
        /// first row always uses the lower-numbered ones.
        /// </summary>
        private void PrepareLPSTestRecordData(JObject obj)
        {
            var all = new JArray();
            obj["LPS"] = all;
            for (int i = 0; i < 20; i++)
            {
                var testName = i == 0 ? "受限制电源测试" : $"受限制电源测试{i:D03}";
                var token = obj[testName];
                if (token != null)
                {
                    var tb1 = token["参数表"].Value<JArray>();
                    var tb2 = token["指标表"].Value<JArray>();

                    var v2 = tb1[1].Value<JArray>();
                    var v5 = tb2[4].Value<JArray>();
                    var v8 = tb2[7].Value<JArray>();

                    // filenum is the text after the first separator. Unlike the input power
                    // remark, any number of parts is accepted, and part 1 is used.
                    var comment = token["备注"].Value<string>();
                    var filenum = "";
                    if (comment.Length > 0 && comment.IndexOf(commentSplitter) > 0)
                    {
                        var strArr = comment.Split(commentSplitter);
                        if (strArr.Length > 1)
                        {
                            filenum = strArr[1];
                        }
                    }

                    var o10mmarr = new JArray();
                    var o30mmarr = new JArray();

                    all.Add(o10mmarr);
                    all.Add(o30mmarr);

                    o10mmarr.Add(filenum);
                    o30mmarr.Add(filenum);

                    o10mmarr.Add($"{v2[0].Value<string>()}V {v2[1].Value<string>()}Hz");
                    o30mmarr.Add($"{v2[2].Value<string>()}V {v2[3].Value<string>()}Hz");

                    o10mmarr.Add("正常工作");
                    o30mmarr.Add("正常工作");

                    // v5[0] is shared by both rows. The next two cells take v5[1] and v5[3] for
                    // the first row, and v5[2] and v5[4] for the second.
                    o10mmarr.Add(v5[0].Value<string>());
                    o30mmarr.Add(v5[0].Value<string>());

                    o10mmarr.Add(v5[1].Value<string>());
                    o30mmarr.Add(v5[2].Value<string>());

                    o10mmarr.Add(v5[3].Value<string>());
                    o30mmarr.Add(v5[4].Value<string>());

                    // The limit text is a fixed string, not read from the data.
                    o10mmarr.Add("≤8.0A\n≤100VA");
                    o30mmarr.Add("≤8.0A\n≤100VA");

                    // "P" results only when both indicator cells are "合格"; any other value,
                    // including empty, gives "F".
                    o10mmarr.Add(((v8[1].Value<string>() == "合格" && v8[3].Value<string>() == "合格") ? "P" : "F"));
                    o30mmarr.Add(((v8[2].Value<string>() == "合格" && v8[4].Value<string>() == "合格") ? "P" : "F"));
                }
            }
        }

        /// <summary>
        /// Writes two summary texts into "2．5受限制电源". "正常工作" gets one line per restricted power
        /// source run, and "单一故障" one line per filled sub-section from 2．5．2 to 2．5．6. Nothing is
        /// written when that node is missing, although the run text is still computed.
        /// </summary>
        private void PrepareLPSTestReportData(JObject obj)
        {

            string text1 = "";
            for (int i = 0; i < 20; i++)
            {
                var testName = i == 0 ? "受限制电源测试" : $"受限制电源测试{i:D03}";
                var token = obj[testName];
                if (token != null)
                {
                    var tb1 = token["参数表"].Value<JArray>();
                    var tb2 = token["指标表"].Value<JArray>();

                    var v4 = tb1[1].Value<JArray>();
                    var v7 = tb2[4].Value<JArray>();
                    var v10 = tb2[7].Value<JArray>();
                    var comment = token["备注"].Value<string>();
                    var filenum = "";
                    if (comment.Length > 0 && comment.IndexOf(commentSplitter) > 0)
                    {
                        var strArr = comment.Split(commentSplitter);
                        if (strArr.Length > 1)
                        {
                            filenum = strArr[1];
                        }
                    }

                    // Values that fail to parse count as 0.
                    double Uoc = 0, Isc10 = 0, Isc30 = 0, S10 = 0, S30 = 0, tmp;
                    if (double.TryParse(v7[0].Value<string>(), out tmp))
                    {
                        Uoc = tmp;
                    }
                    if (double.TryParse(v7[1].Value<string>(), out tmp))
                    {
                        Isc10 = tmp;
                    }
                    if (double.TryParse(v7[2].Value<string>(), out tmp))
                    {
                        Isc30 = tmp;
                    }
                    if (double.TryParse(v7[3].Value<string>(), out tmp))
                    {
                        S10 = tmp;
                    }
                    if (double.TryParse(v7[4].Value<string>(), out tmp))
                    {
                        S30 = tmp;
                    }

                    // Reports the larger of the two currents and the larger of the two powers.
                    // Example: "指标表" row 4 ["20","3.1","2.9","60","58"] with file number "R1"
                    // gives "R1 Uoc=20V;Isc=3.1A;S=60VA".
                    text1 += $"{filenum} Uoc={Uoc}V;Isc={(Isc10 > Isc30 ? Isc10 : Isc30)}A;S={(S30 > S10 ? S30 : S10)}VA\r\n";

                }
            }
            var text2 = "";
            var pn26 = obj["2．5受限制电源"];
            if (pn26 != null)
            {
                for (int i = 2; i <= 6; i++)
                {
                    string fileno = "", Uoc = "", Isc = "", S = "";
                    string sec = $"2．5．{i}";

                    JToken token2;
                    token2 = pn26[$"{sec}s01"];
                    if (token2 != null)
                    {
                        fileno = token2.Value<string>();
                    }
                    token2 = pn26[$"{sec}s05"];
                    if (token2 != null)
                    {
                        Uoc = token2.Value<string>();
                    }
                    token2 = pn26[$"{sec}s06"];
                    if (token2 != null)
                    {
                        Isc = token2.Value<string>();
                    }
                    token2 = pn26[$"{sec}s07"];
                    if (token2 != null)
                    {
                        S = token2.Value<string>();
                    }


                    // A sub-section yields a line when any of its four fields is non-empty;
                    // missing fields print as empty between the labels.
                    if (fileno.Length > 0 || Uoc.Length > 0 || Isc.Length > 0 || S.Length > 0)
                    {
                        text2 += $"{fileno} Uoc={Uoc}V;Isc={Isc}A;S={S}VA\r\n";
                    }
                }

                pn26["正常工作"] = text1;
                pn26["单一故障"] = text2;
            }
        }

        /// <summary>
        /// Collapses multiple-choice check groups into one result field "&lt;section&gt;r" for the
        /// listed sections, each with its number of options. For 4．3．5, only the option label is
        /// used. Sections are written with ASCII dots and converted inside MergeMultiCheckResult.
        /// </summary>
        private void PrepareTestReportData(JObject obj)
        {
            MergeMultiCheckResult(obj["1．5和1．6"], "1.5.7.1", 3);
            MergeMultiCheckResult(obj["1．5和1．6"], "1.6.3", 2);

            MergeMultiCheckResult(obj["1．7标记和说明"], "1.7.2.4", 3);
            MergeMultiCheckResult(obj["1．7标记和说明"], "1.7.6", 3);
            MergeMultiCheckResult(obj["1．7标记和说明"], "1.7.7", 3);

            MergeMultiCheckResult(obj["3．2至3．5"], "3.2.5", 2);
            MergeMultiCheckResult(obj["3．2至3．5"], "3.4.2", 4);


            MergeMultiCheckResult(obj["4．3结构设计"], "4.3.5", 4, false);
        }
        /// <summary>
        /// Takes the first checked option i from 1 to num. It writes "&lt;sec&gt;r" as
        /// "label(text)" when the text is non-empty and useValue is true, and as just the label
        /// otherwise. Example: "1.6.3" with b01 false, b02 true, tb02 "A" and s02 "5" writes
        /// "1．6．3r" = "A(5)". With no option checked or a null obj, nothing is written and any
        /// existing value stays.
        /// </summary>
        static void MergeMultiCheckResult(JToken obj, string section, int num, bool useValue = true)
        {
            // Converts ASCII dots to the full-width "．" that the data keys use.
            var sec = section.Replace('.', '．');
            for (int i = 1; i <= num && obj != null; i++)
            {
                var c = false;
                var s = "";
                var l = "";
                if (obj[GetCheckValueVar(sec, i)] != null)
                {
                    c = obj[GetCheckValueVar(sec, i)].Value<bool>();
                }
                if (obj[GetCheckNameVar(sec, i)] != null)
                {
                    s = obj[GetCheckNameVar(sec, i)].Value<string>();
                }
                if (obj[GetTextValueVar(sec, i)] != null)
                {
                    l = obj[GetTextValueVar(sec, i)].Value<string>();
                }
                if (c)
                {
                    // & on two bools gives the same result as &&, just without short-circuiting.
                    if (l.Length > 0 & useValue)
                    {
                        obj[sec + "r"] = $"{s}({l})";
                    }
                    else
                    {
                        obj[sec + "r"] = s;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// For the base key only, appends every row of the named table from each numbered sibling,
        /// in the object's property order, to the base node's table. If the base node's table is
        /// not a JSON array, nothing is merged.
        /// </summary>
        static void MergeStatiticTable(JObject obj, string testName, string tableName)
        {
            var enumerator = obj.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var key = enumerator.Current.Key;
                // !IsExtendNode(key) excludes a base name that itself ends in a positive
                // three-digit number.
                if (key == testName && !IsExtendNode(key))
                {
                    var childNodes = FindExtendNode(obj, key);
                    var token = enumerator.Current.Value;
                    if (token[tableName] is JArray data)
                    {
                        childNodes.ForEach(t =>
                        {
                            if (t[tableName] is JArray arr)
                            {
                                var e = arr.GetEnumerator();
                                while (e.MoveNext())
                                {
                                    data.Add(e.Current);
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns the values of every property whose key is baseName followed by a positive
        /// three-digit number; a non-object token yields an empty list.
        /// </summary>
        private static List<JToken> FindExtendNode(JToken token, string baseName)
        {
            var list = new List<JToken>();
            if (token is JObject obj)
            {
                var enumerator = obj.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    if (IsExtendNode(enumerator.Current.Key, baseName))
                    {
                        list.Add(enumerator.Current.Value);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// True when the name is longer than three characters and its last three parse as a
        /// positive integer. With a non-empty baseName, the rest must also equal baseName.
        /// Examples: "输入功率测试002" extends "输入功率测试", while "输入功率测试000" and "abc" extend nothing.
        /// </summary>
        private static bool IsExtendNode(string nodeName, string baseName = "")
        {
            bool isAExtend = false;

            if (nodeName.Length > 3)
            {
                var baseStr = nodeName.Substring(0, nodeName.Length - 3);
                var numStr = nodeName.Substring(nodeName.Length - 3, 3);
                int num;

                isAExtend = int.TryParse(numStr, out num) && num > 0;
                if (isAExtend && baseName.Length > 0)
                {
                    isAExtend = baseStr == baseName;
                }
            }

            return isAExtend;
        }

        /// <summary>
        /// ☑ 或 □
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        static string GetCheckMark(bool check)
        {
            // Renders every boolean check box that is turned into text in the composed tables.
            var ckd = "☑";
            var unck = "□";
            if (!check)
            {
                return unck;
            }
            else
            {
                return ckd;
            }
        }

        /// <summary>
        /// Example: prefix "1．6．3" and no 2 give "1．6．3tb02". D02 pads to two digits, so 11 gives
        /// "tb11".
        /// </summary>
        static string GetCheckNameVar(string prefix, int no)
        {
            return $"{prefix}tb{no:D02}";
        }
        static string GetCheckValueVar(string prefix, int no)
        {
            return $"{prefix}b{no:D02}";
        }
        static string GetTextValueVar(string prefix, int no)
        {
            return $"{prefix}s{no:D02}";
        }

        /// <summary>
        /// Removes prefix once and only at the start: "过载1温度" with "过载1" gives "温度". A name that
        /// does not start with it is returned unchanged.
        /// </summary>
        static string TrimName(string name, string prefix)
        {
            var theName = name;
            if (name.StartsWith(prefix))
            {
                theName = name.Substring(prefix.Length);
            }

            return theName;
        }
    }
}
