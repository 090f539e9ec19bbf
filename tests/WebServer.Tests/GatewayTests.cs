using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Http;
using DAQTestWebServer.Api.Dashborad;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Message;
using MelviRix.Packet;
using MelviRix.Test.Base;
using Newtonsoft.Json;
using Quartz;
using Xunit;

namespace WebServer.Tests
{
    public class GatewayTests : IClassFixture<Gateway>
    {
        private readonly Gateway gateway;

        public GatewayTests(Gateway gateway)
        {
            this.gateway = gateway;
        }

        [Fact]
        public void BrowserLogsInAndGetsTheSessionAndTheRootFolders()
        {
            using (Browser browser = new Browser())
            {
                FuncBlock connect = browser.Call(FuncType.Connect, new FuncParamConnect());
                Assert.True(Guid.TryParse(((FuncParamConnect)connect.param).clientID, out Guid clientID));
                Assert.NotEqual(Guid.Empty, clientID);

                FuncBlock login = browser.Call(FuncType.Login, new FuncParamLogin { userName = "admin", password = "" });
                Assert.Equal(0, login.ret);
                FuncParamLogin session = (FuncParamLogin)login.param;
                Assert.True(session.svrInfo.IsTrialVersion());
                Assert.Equal(gateway.DataFolder, session.sysSetting.DataFolder);

                FuncBlock list = browser.Call(FuncType.GetDirectoryList, new FuncParamGetDirectoryList { nodeID = 0 });
                Assert.Equal(0, list.ret);
                FuncParamGetDirectoryList roots = (FuncParamGetDirectoryList)list.param;
                Assert.Contains(roots.dirList, d => d.Type == (long)NodeType.ProjectFolder);
                Assert.Contains(roots.dirList, d => d.Type == (long)NodeType.DeviceFolder);

                Assert.Equal(0, browser.Call(FuncType.KeepAlive, null).ret);
            }
        }

        [Fact]
        public void WrongPasswordComesBackAsTheErrorPacket()
        {
            using (Browser browser = new Browser())
            {
                browser.Call(FuncType.Connect, new FuncParamConnect());
                FuncBlock login = browser.Call(FuncType.Login, new FuncParamLogin { userName = "admin", password = "wrong" });
                Assert.Equal((int)ErrorCode.LoginFailed, login.ret);
                Assert.Contains("(E" + (int)ErrorCode.LoginFailed + ")", login.retMsg);
            }
        }

        [Fact]
        public void TwoPacketsInOneMessageAreBothAnswered()
        {
            using (Browser browser = new Browser())
            {
                LoggedIn(browser);
                byte[] first = new FuncBlock { func = (int)FuncType.KeepAlive, reqNo = 101 }.MakePacket();
                byte[] second = new FuncBlock { func = (int)FuncType.KeepAlive, reqNo = 102 }.MakePacket();
                browser.Send(first.Concat(second).ToArray());
                Assert.Equal(new[] { 101, 102 }, new[] { browser.Receive().reqNo, browser.Receive().reqNo });
            }
        }

        private static FuncBlock LoggedIn(Browser browser)
        {
            browser.Call(FuncType.Connect, new FuncParamConnect());
            FuncBlock login = browser.Call(FuncType.Login, new FuncParamLogin { userName = "admin", password = "" });
            Assert.Equal(0, login.ret);
            return login;
        }

        /// <summary>The scans of raw data as a browser reads them: values of the one tag, in order.</summary>
        private static List<double> Values(List<TagInfo> tags, long startNo, byte[] data)
        {
            MemDataProvider provider = new MemDataProvider(tags, 1000);
            provider.AppendData(startNo, data);
            List<double> values = new List<double>();
            for (long no = startNo; no < provider.NextNo; no++)
            {
                double value = 0;
                ushort status = 0;
                Assert.True(provider.GetData(0, no, ref value, ref status));
                values.Add(value);
            }
            return values;
        }

        [Fact]
        public void BrowserStartsATestAndReadsItsRealtimeData()
        {
            using (Browser browser = new Browser())
            {
                LoggedIn(browser);
                FuncBlock open = browser.Call(FuncType.OpenTest, new FuncParamOpenTest { testID = gateway.NewTestID, testType = (long)NodeType.Test });
                Assert.Equal(0, open.ret);
                Assert.Equal(TestRunStatus.Created, ((FuncParamOpenTest)open.param).setting.Status);

                Assert.Equal(0, browser.Call(FuncType.TestAction, new FuncParamTestAction { testID = gateway.NewTestID, actionType = TestActionType.Start }).ret);
                FuncBlock status = browser.Call(FuncType.GetTestStatus, new FuncParamGetTestStatus { testID = gateway.NewTestID });
                Assert.Equal(TestRunStatus.Running, ((FuncParamGetTestStatus)status.param).status);

                // The page asks for the test's tags and last scan number, then for the scans.
                FuncParamGetTestData info = null;
                for (int i = 0; i < 100 && (info == null || info.dataNum < 3); i++)
                {
                    Thread.Sleep(100);
                    FuncBlock block = browser.Call(FuncType.GetTestData, new FuncParamGetTestData { testID = gateway.NewTestID, startNo = -1, endNo = -1, status = TestRunStatus.Running });
                    Assert.Equal(0, block.ret);
                    info = (FuncParamGetTestData)block.param;
                }
                Assert.Equal("CH16", info.tags.Single().tagNo);
                Assert.Equal(0.5, info.interval);
                FuncBlock raw = browser.Call(FuncType.GetTestRawData, new FuncParamGetTestRawData { testID = gateway.NewTestID, startNo = 0, endNo = info.dataNum - 1, status = TestRunStatus.Running });
                Assert.Equal(0, raw.ret);
                FuncParamGetTestRawData scans = (FuncParamGetTestRawData)raw.param;
                Assert.Equal(0, scans.startNo);
                List<double> values = Values(info.tags, scans.startNo, scans.data);
                Assert.Equal(scans.endNo + 1, values.Count);
                Assert.True(values.Count >= 3);
                Assert.All(values, v => Assert.True(v >= 0 && v <= 100 && v % 2 == 0, v.ToString()));

                Assert.Equal(0, browser.Call(FuncType.TestAction, new FuncParamTestAction { testID = gateway.NewTestID, actionType = TestActionType.Stop }).ret);
                status = browser.Call(FuncType.GetTestStatus, new FuncParamGetTestStatus { testID = gateway.NewTestID });
                Assert.Equal(TestRunStatus.Finished, ((FuncParamGetTestStatus)status.param).status);
            }
        }

        [Fact]
        public void BrowserReadsAFinishedTestsDataFileThroughTheFileServer()
        {
            using (Browser browser = new Browser())
            {
                LoggedIn(browser);
                FuncBlock open = browser.Call(FuncType.OpenTest, new FuncParamOpenTest { testID = gateway.FinishedTestID, testType = (long)NodeType.Test });
                TestSetting setting = ((FuncParamOpenTest)open.param).setting;
                Assert.Equal(TestRunStatus.Finished, setting.Status);
                string path = setting.MakeTrendDataFilePath();

                FuncBlock block = browser.Call(FuncType.GetTestData, new FuncParamGetTestData { testID = setting.ID, status = setting.Status, relativeFilePath = path });
                Assert.Equal(0, block.ret);
                FuncParamGetTestData info = (FuncParamGetTestData)block.param;
                Assert.Equal("CH16", info.tags.Single().tagNo);
                Assert.True(info.dataNum >= 3, "scans: " + info.dataNum);

                FuncBlock raw = browser.Call(FuncType.GetTestRawData, new FuncParamGetTestRawData { testID = setting.ID, startNo = info.originNo, endNo = -1, status = setting.Status, relativeFilePath = path });
                Assert.Equal(0, raw.ret);
                FuncParamGetTestRawData scans = (FuncParamGetTestRawData)raw.param;
                Assert.Equal(info.originNo + info.dataNum - 1, scans.endNo);
                List<double> values = Values(info.tags, scans.startNo, scans.data);
                Assert.Equal(info.dataNum, values.Count);
                Assert.All(values, v => Assert.True(v >= 0 && v <= 100 && v % 2 == 0, v.ToString()));

                // A file the file server does not hold comes back as its error.
                block = browser.Call(FuncType.GetTestData, new FuncParamGetTestData { testID = setting.ID, status = setting.Status, relativeFilePath = path + ".none" });
                Assert.Equal((int)ErrorCode.FileNotExist, block.ret);
            }
        }

        [Fact]
        public void BrowserExportsAFinishedTestsDataFileAndReadsItFromTheDataFolderOnly()
        {
            using (Browser browser = new Browser())
            {
                string dataFolder = ((FuncParamLogin)LoggedIn(browser).param).sysSetting.DataFolder;
                FuncBlock export = browser.Call(FuncType.ExportBinary, new FuncParamExportBinary { testID = gateway.FinishedTestID, dataFolder = dataFolder });
                Assert.Equal(0, export.ret);
                FuncParamExportBinary binary = (FuncParamExportBinary)export.param;

                FuncBlock file = browser.Call(FuncType.GetDataFile, new FuncParamGetDataFile { filePath = binary.binFilePath, maxSize = binary.binFileSize });
                Assert.Equal(0, file.ret);
                Assert.Equal(File.ReadAllBytes(binary.binFilePath), ((FuncParamGetDataFile)file.param).data);
                Assert.True(((FuncParamGetDataFile)file.param).finished);

                // A file beside the test server's database, outside its data folder.
                string other = Path.Combine(gateway.Folder, "other.txt");
                File.WriteAllText(other, "other");
                file = browser.Call(FuncType.GetDataFile, new FuncParamGetDataFile { filePath = other, maxSize = 100 });
                Assert.Equal((int)ErrorCode.FileNotExist, file.ret);
                Assert.Null(((FuncParamGetDataFile)file.param).data);
            }
        }

        [Fact]
        public void BrowserReadsTheInstantMessagesOfARun()
        {
            using (Browser browser = new Browser())
            {
                LoggedIn(browser);
                FuncBlock block = browser.Call(FuncType.GetInstantMessage, new FuncParamGetInstantMessage { startno = -1, endno = -1 });
                Assert.Equal(0, block.ret);
                Assert.Equal(new[] { InstantMessageCode.SysTestStart, InstantMessageCode.SysTestEnd },
                    ((FuncParamGetInstantMessage)block.param).msgList.Where(m => m.ObjectID == gateway.FinishedTestID).Select(m => m.Code).ToArray());

                block = browser.Call(FuncType.GetInstantMessageByTime, new FuncParamGetInstantMessageByTime { startTime = gateway.FinishedTestStart });
                Assert.Equal(0, block.ret);
                Assert.Contains(((FuncParamGetInstantMessageByTime)block.param).msgList, m => m.ObjectID == gateway.FinishedTestID && m.Code == InstantMessageCode.SysTestEnd);
                block = browser.Call(FuncType.GetInstantMessageByTime, new FuncParamGetInstantMessageByTime { startTime = DateTime.Now.AddMinutes(1) });
                Assert.Empty(((FuncParamGetInstantMessageByTime)block.param).msgList);
            }
        }

        /// <summary>One dashboard refresh on a thread of its own, as each run of the job is.</summary>
        private static DashboradData Refresh()
        {
            DashboradData data = null;
            Thread thread = new Thread(() => data = HttpApi.RefreshData());
            thread.Start();
            thread.Join();
            return data;
        }

        [Fact]
        public void DashboardStoresEachAlarmOnceAndTheAlarmsOfLaterRefreshes()
        {
            Refresh();
            using (Browser browser = new Browser())
            {
                LoggedIn(browser);
                // T3 on T1's channel, run and stopped after the first refresh: its end is a new alarm.
                TestSetting t1 = ((FuncParamOpenTest)browser.Call(FuncType.OpenTest, new FuncParamOpenTest { testID = gateway.FinishedTestID, testType = (long)NodeType.Test }).param).setting;
                TestChannelSetting channel = t1.Groups[0].Channels[0];
                TestGroupSetting group = new TestGroupSetting { Name = "G1" };
                group.Channels.Add(new TestChannelSetting { DevID = channel.DevID, DevChID = channel.DevChID, Name = channel.Name, Channel = channel.Channel });
                TestSetting t3 = new TestSetting
                {
                    Name = "T3", Type = (long)NodeType.Test, ParentID = t1.ParentID, ParentType = t1.ParentType,
                    Ext05 = TestSetting.JoinSettingParam("Sample", "T3"), Interval = 0.5, Status = TestRunStatus.Created
                };
                t3.Groups.Add(group);
                FuncBlock add = browser.Call(FuncType.AddTest, new FuncParamAddTest { test = t3 });
                Assert.Equal(0, add.ret);
                long id = ((FuncParamAddTest)add.param).test.ID;
                Assert.Equal(0, browser.Call(FuncType.TestAction, new FuncParamTestAction { testID = id, actionType = TestActionType.Start }).ret);
                Assert.Equal(0, browser.Call(FuncType.TestAction, new FuncParamTestAction { testID = id, actionType = TestActionType.Stop }).ret);
            }

            Refresh();
            DashboradData data = Refresh();
            Assert.Null(data.LastError);
            Assert.Single(data.server.warning, w => w.msg == "T1: finished");
            Assert.Single(data.server.warning, w => w.msg == "T3: finished");
        }

        [Fact]
        public void DashboardIsServedAfterTheStatisticsJobHasRun()
        {
            // Main schedules the job with this cron expression; Quartz must take it.
            Assert.True(CronExpression.IsValidExpression("0 0,5,10,15,20,25,30,35,40,45,50,55 * * * ? "));
            new GetHourDataJob().Execute(null).Wait();

            using (HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Gateway.WebPort + "/") })
            {
                string page = http.GetStringAsync("").Result;
                Assert.Contains("GetDashboradData", page);
                Assert.Equal(page, http.GetStringAsync("index.html").Result);

                DashboradData data = JsonConvert.DeserializeObject<DashboradData>(http.GetStringAsync("GetDashboradData").Result);
                Assert.Null(data.LastError);
                Assert.Equal(0, data.device.status);
                Assert.Equal(0, data.total);
                Assert.Equal(2, data.server.pie.Count);

                string day = DateTime.Now.ToString("yyyy-MM-dd");
                ReportData report = JsonConvert.DeserializeObject<ReportData>(http.GetStringAsync("GetDashboradReport?start=" + day + "&end=" + day).Result);
                Assert.Single(report.client.line[0].points);

                HttpResponseMessage csv = http.GetAsync("GetDashboradCsv?start=" + day + "&end=" + day).Result;
                Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
                string[] rows = csv.Content.ReadAsStringAsync().Result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, rows.Length);
                Assert.StartsWith("1," + day, rows[1]);
            }
        }
    }
}
