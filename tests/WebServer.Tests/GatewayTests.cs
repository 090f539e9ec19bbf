using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using DAQTestWebServer.Api.Dashborad;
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
