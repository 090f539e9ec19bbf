/*
 * Builds temperature-rise report data by writing entries into a JSON token: the stop condition in
 * two languages, the sample interval, the start, end and total time, and a statistic table for
 * each group. Two distinct non-negative cursor positions narrow the range; otherwise the whole
 * recording is used. The same cursors go to MakeTableData, which turns the statistics result into
 * one flat list of per-channel values. GenerateReport then walks that list group by group and
 * takes colours and visibility from the display settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Panel
{
    public class TempUpTestReportGenerator
    {
        /// <summary>
        /// Fills obj in place. Groups of testSetting and dispSetting are matched by position, so
        /// dispSetting.groups needs at least as many entries as testSetting has groups. The cursors
        /// default to -1, which selects the full range.
        /// </summary>
        public static void GenerateReport(TempUpTestSetting testSetting, DisplaySetting dispSetting,IDataProvider provider, SystemData sysData, string workFolder, JToken obj, long cursorA = -1L, long cursorB = -1L)
        {
            //----------------------------------
            // 停止条件
            //----------------------------------
            // 日本語
            if (testSetting.StopCondition.Type == ConditionType.Manual)
            {
                // Each of the three condition kinds is written under the Japanese key from
                // resources and again under the English key with fixed text. Timed conditions show
                // days, hours and minutes only, e.g. "Run 1days 2hours 30minutes".
                obj["停止条件"] = Resource.IDS_ManualStop;
            }
            else if (testSetting.StopCondition.Type == ConditionType.Time)
            {
                obj["停止条件"] = string.Format(Resource.IDS_FMT_SpecifyRunTime, testSetting.StopCondition.RunTime.Days, testSetting.StopCondition.RunTime.Hours, testSetting.StopCondition.RunTime.Minutes);
            }
            else
            {
                obj["停止条件"] = ConditionParameterMaker.MakeConditionParameter(testSetting.StopCondition);
            }
            // English
            if (testSetting.StopCondition.Type == ConditionType.Manual)
            {
                obj["StopCondition"] = "Manual stop";
            }
            else if (testSetting.StopCondition.Type == ConditionType.Time)
            {
                obj["StopCondition"] = string.Format("Run {0}days {1}hours {2}minutes", testSetting.StopCondition.RunTime.Days, testSetting.StopCondition.RunTime.Hours, testSetting.StopCondition.RunTime.Minutes);
            }
            else
            {
                obj["StopCondition"] = ConditionParameterMaker.MakeConditionParameterEng(testSetting.StopCondition);
            }
            //---------------------------------
            // サンプル間隔
            //---------------------------------
            // 日本語
            string str = DataConvertor.GetName(sysData.intervalList, (int)(testSetting.Setting.Interval * 1000));
            // The interval name is looked up by whole milliseconds, e.g. 0.5 s gives 500. Its
            // localized unit words are then swapped for English ones.
            string MilliSec = Resource.IDS_MSecond;
            string Sec = Resource.IDS_Second;
            string Min = Resource.IDS_Minute;
            str = str.Replace(MilliSec, "millisecond");
            str = str.Replace(Sec, "second");
            str = str.Replace(Min, "minute");
            obj["SampleInterval"] = str;
            string fmtStr = "";
            string pass = "";
            // In "UL" product mode group 3 is labelled "Group03" and ambient channels are marked
            // "V"; otherwise the label format and the mark come from resources.
            if (ConfigurationManager.AppSettings["ProductMode"] == "UL")
            {
                // "03"形式
                fmtStr = "Group{0:D02}";
                pass = "V";
            }
            else
            { 
                fmtStr = Resource.IDS_FmtGroupNo;
                pass = Resource.IDS_Yes;
            }

            //---------------------------------
            // 開始終了時刻
            //---------------------------------
            long toA = provider.OriginNo;
            long toB = provider.NextNo - 1;
            // Cursors replace that range only when both are set and differ, and they are ordered
            // so toA is the earlier one: cursorA = 500 and cursorB = 120 give toA = 120 and toB =
            // 500.
            if (cursorA >= 0 && cursorB >= 0 && cursorA != cursorB)
            {
                toA = cursorA < cursorB ? cursorA : cursorB;
                toB = cursorA < cursorB ? cursorB : cursorA;
            }

            DateTime timeA;
            provider.GetTime(toA, out timeA);
            DateTime timeB;
            provider.GetTime(toB, out timeB);
            obj["开始时间"] = timeA.ToString("yyyy/MM/dd HH:mm:ss");
            obj["结束时间"] = timeB.ToString("yyyy/MM/dd HH:mm:ss");
            TimeSpan total = timeB - timeA;
            // Seconds are dropped, so 1 day 2 h 5 min 40 s gives "1Day 02h:05m".
            obj["总时间"] = string.Format("{0}Day {1:00}h:{2:00}m", total.Days, total.Hours, total.Minutes);

            //---------------------------------
            // 統計データ
            //---------------------------------
            // データテーブル取得
            List<TempUpTestStatisticValue> channels = MakeTableData(testSetting, provider, sysData, cursorA, cursorB);

            // 統計テーブルに出力するデータを作成する
            // ・統計グループ数分の JSONArray を用意
            // ・それぞれのJSONArray に統計の行を出力
            var all = new JArray();
            obj["统计数据"] = all;

            for (int grp = 0; grp < testSetting.Setting.Groups.Count; grp++)
            {
                TestGroupSetting testGroup = testSetting.Setting.Groups[grp];
                GroupSetting group = dispSetting.groups[grp];
                // A group gets a table only if it has channels and both its display group and at
                // least one of its waves are in use. Otherwise "统计组N" is an empty array, so each
                // group still gets both of its keys, numbered from 1.
                bool pass2 = group.use && group.waves.Where(w => w.use == true).Count() > 0;

                obj[string.Format("组名{0}", grp + 1)] = testGroup.Name;
                if (testGroup.Channels.Count > 0 & pass2)
                {
                    // グループ名
                    var add = new JArray();
                    obj[string.Format("统计组{0}", grp + 1)] = add;

                    // グループ行
                    var first = new JArray();
                    // The header row has 25 cells, like a channel row, with the group label in
                    // cell 2. It enters the combined array as is, while a copy carrying the
                    // group's extremes heads the group's own array.
                    all.Add(first);
                    first.Add("-");
                    first.Add("-");
                    first.Add(string.Format(fmtStr, grp + 1));
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    first.Add("-");
                    // channels is flattened group by group, so this group's channels sit at
                    // positions start to end and ch - start is the matching wave index.
                    // group.waves must cover every channel of the group.
                    int start = testSetting.Setting.GetGroupStartChannelIndex(grp);
                    int end = start + testSetting.Setting.Groups[grp].Channels.Count - 1;

                    // グループ最大最小温度を取得
                    double maxTemp = double.MinValue;
                    double minTemp = double.MaxValue;
                    string maxTempStr = "";
                    string minTempStr = "";

                    // 統計行
                    for (int ch = start; ch <= end; ch++)
                    {
                        int wave = ch - start;
                        if (group.waves[wave].use)
                        {
                            var one = new JArray();
                            all.Add(one);
                            // Cell order: wave number from 1, colour, recorder, terminal or
                            // channel, name, ambient mark, max temperature (cell 6) and its time,
                            // three start ambient and three at-max ambient temperatures, start and
                            // end temperature, max rise, two regression values, upper limit, three
                            // steady-state values, and min temperature (cell 23) with its time.
                            one.Add((wave + 1).ToString());
                            // Colour is packed as B << 16 | G << 8 | R, so pure red gives 255 and
                            // pure blue gives 16711680.
                            int bgrNo = group.waves[wave].color.B;
                            bgrNo = bgrNo << 8;
                            bgrNo = bgrNo + group.waves[wave].color.G;
                            bgrNo = bgrNo << 8;
                            bgrNo = bgrNo + group.waves[wave].color.R;

                            one.Add(bgrNo);
                            one.Add(channels[ch].BenchOrDevice);
                            one.Add(channels[ch].TerminalOrChannel);
                            one.Add(channels[ch].Name);

                            if (channels[ch].IsAmbientCh)
                            {
                                one.Add(pass);
                            }
                            else
                            {
                                one.Add("");
                            }
                            one.Add(channels[ch].MaxTemper);
                            one.Add(channels[ch].MaxTermperTime);
                            one.Add(channels[ch].StartAmbientTempers01);
                            one.Add(channels[ch].StartAmbientTempers02);
                            one.Add(channels[ch].StartAmbientTempers03);
                            one.Add(channels[ch].AmbientTempersOnMaxTemper01);
                            one.Add(channels[ch].AmbientTempersOnMaxTemper02);
                            one.Add(channels[ch].AmbientTempersOnMaxTemper03);
                            one.Add(channels[ch].StartTemper);
                            one.Add(channels[ch].EndTemper);
                            one.Add(channels[ch].MaxTemperRise);
                            one.Add(channels[ch].RegressionTemper);
                            one.Add(channels[ch].RegressionTemper01);
                            one.Add(channels[ch].UplimitTemper);
                            one.Add(channels[ch].SteadyStateTemper01);
                            one.Add(channels[ch].SteadyStateTemper02);
                            one.Add(channels[ch].SteadyStateTemper03);
                            one.Add(channels[ch].MinTemper);
                            one.Add(channels[ch].MinTermperTime);

                            // 最大最小グループ温度検索
                            double tempMax;
                            double tempMin;
                            // The search parses the formatted strings, so a channel whose max or
                            // min shows "-" is left out of both searches. Parsing and formatting
                            // both use the current culture.
                            if (double.TryParse(channels[ch].MaxTemper, out tempMax) && double.TryParse(channels[ch].MinTemper, out tempMin))
                            {
                                if (!double.IsNaN(tempMax))
                                {
                                    if (tempMax > maxTemp)
                                    {
                                        maxTemp = tempMax;
                                        // The winning value is reformatted with the decimal places
                                        // of its own channel.
                                        maxTempStr = channels[ch].Convert(maxTemp);
                                    }
                                }
                                if (!double.IsNaN(tempMin))
                                {
                                    if (tempMin < minTemp)
                                    {
                                        minTemp = tempMin;
                                        minTempStr = channels[ch].Convert(minTemp);
                                    }
                                }
                            }


                            // one is already in the combined array, so the group's array gets its
                            // own deep copy.
                            add.Add(one.DeepClone());
                        }
                    }

                    // Cells 6 and 23 are the max and min temperature columns; the header in the
                    // combined array keeps "-" in them.
                    var ch2 = first.DeepClone() as JArray;
                    // グループ最大最小温度行作成
                    ch2[6] = maxTempStr;
                    ch2[23] = minTempStr;
                    add.Insert(0, ch2);
                }
                else
                {
                    var add = new JArray();
                    obj[string.Format("统计组{0}", grp + 1)] = add;
                }
            }

        }
        /// <summary>
        /// 統計用表データテーブル取得
        /// </summary>
        /// <param name="testSetting"></param>
        /// <param name="provider"></param>
        /// <param name="sysData"></param>
        /// <returns></returns>
        private static List<TempUpTestStatisticValue> MakeTableData(TempUpTestSetting testSetting, IDataProvider provider, SystemData sysData, long cursorA = -1L, long cursorB = -1L)
        {
            // Statistics use the same cursor range as the report times. Channels are appended in
            // result order, one group after another.
            var dsta = new TempUpDataStatistics(testSetting, provider, cursorA, cursorB);
            var res = dsta.GenerateStatisticResult();

            //---------------------------------
            //  統計結果
            //---------------------------------
            List<TempUpTestStatisticValue> channels = new List<TempUpTestStatisticValue>();
            for (int grp = 0; grp < res.statisticGroups.Length; grp++)
            {
                for (int ch = 0; ch < res.statisticGroups[grp].statisticChannels.Length; ch++)
                {
                    var sch = new TempUpTestStatisticValue(res.statisticGroups[grp].statisticChannels[ch], sysData);

                    channels.Add(sch);
                } // ch
            } // grp

            return channels;
        }
    }
}
