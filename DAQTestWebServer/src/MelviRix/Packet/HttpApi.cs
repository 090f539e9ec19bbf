/*
 * Builds a dashboard snapshot by sending a fixed sequence of requests through one shared
 * FuncHandler under a built-in login, and keeps alarm messages and periodic usage samples in a
 * local database through DBHelper. RefreshData logs in, then reads the device list, running tests,
 * server status and instant messages. It stores new alarms, optionally appends a clientInfo
 * sample, turns today's samples into chart lines, logs out and caches the result. GetData hands
 * out that cached snapshot, building it on first use. GetTodayData, GetReport and GetReportCsv
 * read stored samples back, for today or a date range, as chart lines or a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace MelviRix.Packet
{
    using DAQTestWebServer.Api.Dashborad;
    using global::Dapper;
    using Newtonsoft.Json;
    using MelviRix.Message;
    using MelviRix.Packet;
    using MelviRix.Test.Base;

    using System.Data.SQLite;


    /// <summary>
    /// All members are static, so every caller shares one handler, one database helper, one cached
    /// snapshot and one alarm cursor.
    /// </summary>
    public class HttpApi
    {
        /// <summary>
        /// Every request in RefreshData goes through this one instance, so the Login, query and
        /// Logout blocks all run against the same handler state.
        /// </summary>
        private static FuncHandler funcHandler = null;

        /// <summary>
        /// Read once when the type initialises; the value "UL" switches how device names are shown
        /// in project entries.
        /// </summary>
        private static string productMode = ConfigurationManager.AppSettings["ProductMode"];

        /// <summary>
        /// Last snapshot that RefreshData completed; stays null until a refresh reaches the end of
        /// its try block.
        /// </summary>
        private static DashboradData dashboradData = null;

        /// <summary>
        /// Set at the start of each refresh, before any request is made, and printed as the
        /// snapshot's update time.
        /// </summary>
        private static DateTime lastRefshTime = DateTime.MinValue;

        public const string WebSuperUserName = @"1CC25634-956E-4FA2-9074-8FAD29A5";

        private const string WebSuperUserPassword = @"<web-super-user-password>";

        /// <summary>
        /// Highest alarm message number stored so far; -1 means not yet read from the database, and
        /// it stays negative while the alarm table is empty.
        /// </summary>
        private static long lastMsgno = -1;

        private static DBHelper dbHelper;

        /// <summary>
        /// Static field initialisers such as productMode run before this body, so by the time any
        /// method runs both helpers exist.
        /// </summary>
        static HttpApi()
        {
            dbHelper = new DBHelper();

            funcHandler = new FuncHandler();
        }

        /// <summary>
        /// Builds a snapshot only when none is cached; it never refreshes an existing one, so
        /// callers must call RefreshData to get newer figures.
        /// </summary>
        public static DashboradData GetData()
        {
            if (dashboradData == null)
            {
                dashboradData = RefreshData();
            }

            return dashboradData;
        }

        /// <summary>
        /// Returns the new snapshot even when an exception stops it part way, so a caller may get a
        /// partly filled object. The job flag only controls whether a usage sample row is written
        /// to clientInfo.
        /// </summary>
        public static DashboradData RefreshData(bool job = false)
        {
            lastRefshTime = DateTime.Now;

            var data = new DashboradData();

            try
            {
                data.device = new Device();

                // Step 0
                var func = new FuncBlock()
                {
                    func = (int)FuncType.Login,
                    param = new FuncParamLogin
                    {
                        password = WebSuperUserPassword,
                        userName = WebSuperUserName
                    }
                };

                // Login must come first; its reply supplies svrInfo (trial flag, online clients,
                // ProductInfo) and sysSetting, which later steps read.
                func = funcHandler.DispatchBlock(func);

                FuncParamLogin login = func.param as FuncParamLogin;

                // 授权状态
                data.device.status = login.svrInfo.IsTrialVersion() ? 0 : 1;

                // Starts empty and is filled below with one entry per running test.
                data.project = new List<ProjectInfo>();

                // 客户没版块
                data.client = new Client() { line = new List<Line>(), pie = new List<Pie>() };

                var getDeviceList = new FuncBlock()
                {
                    func = (int)FuncType.GetDeviceList,
                    param = new FuncParamGetDeviceList { notCheckNode = true }
                };

                // notCheckNode is set in the request; RefCount > 0 then marks a device as used in
                // the count that follows.
                getDeviceList = funcHandler.DispatchBlock(getDeviceList);

                FuncParamGetDeviceList deviceList = getDeviceList.param as FuncParamGetDeviceList;

                // 已使用设备
                data.device.used = deviceList.devices.Count(t => t.RefNum > 0);

                // 设备数量
                data.device.amount = deviceList.devices.Count();

                // The client pie gets two slices: online clients, then ProductInfo[0] minus online
                // clients.
                data.client.pie.Add(new Pie() { label = "使用中", value = login.svrInfo.OnlineClientNum });

                // A missing ProductInfo becomes 16 zero bytes, so indices 0 and 1 below read as 0
                // instead of failing.
                if (login.svrInfo.ProductInfo == null)
                {
                    login.svrInfo.ProductInfo = new byte[16];
                }
                // Example: ProductInfo[0] = 10 and 12 clients online gives -2, which the next
                // check lifts to 0 so the slice is never negative.
                var unUse = login.svrInfo.ProductInfo[0] - login.svrInfo.OnlineClientNum;

                if (unUse < 0)
                {
                    unUse = 0;
                }
                data.client.pie.Add(new Pie() { label = "未使用", value = unUse });

                var getNodeRuning = new FuncBlock()
                {
                    func = (int)FuncType.GetRunningTestList,
                    param = new FuncParamGetRunningTestList()
                };

                // A missing nodeList is replaced with an empty list below, so the loop and the
                // device union further down get no items instead of failing.
                getNodeRuning = funcHandler.DispatchBlock(getNodeRuning);

                FuncParamGetRunningTestList getNodeRuningParm = getNodeRuning.param as FuncParamGetRunningTestList;

                List<string> nameList = new List<string>();
                if (getNodeRuningParm.nodeList == null)
                {
                    getNodeRuningParm.nodeList = new List<TestNode>();
                }
                // Nodes are handled newest StartTime first, so project entries come out in that
                // order.
                getNodeRuningParm.nodeList.OrderByDescending(t => t.StartTime).ToList().ForEach(t =>
                {
                    var refId = t.ParentID;


                    var getIDRun = new FuncBlock()
                    {
                        func = (int)FuncType.GetItemByRefID,
                        param = new FuncParamGetItemByRefID
                        {
                            refId = refId,
                        }
                    };

                    // A separate GetItemByRefID request runs for each running node to resolve its
                    // parent's Name.
                    getIDRun = funcHandler.DispatchBlock(getIDRun);
                    string name = (getIDRun.param as FuncParamGetItemByRefID).param.Name;

                    // Example: DeivceIDs "3,5,3," splits to "3","5","3" with the empty piece
                    // dropped, and Distinct leaves 3 and 5; each must parse as a long or the whole
                    // refresh drops to the catch.
                    var names =  t.DeivceIDs.Trim().Split(new char[]{ ','}, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

                    List<long> ids = new List<long>();

                    names.ForEach(x =>
                    {
                        ids.Add(long.Parse(x));
                    });

                    // Only devices from the list fetched above whose ID is among the node's IDs
                    // are kept; IDs with no match are silently left out.
                    var devs = deviceList.devices.Where(x => { return ids.Contains(x.ID); }).ToList();


                    List<string> devList = new List<string>();
                    if (productMode == "UL")
                    {
                        devs.ForEach(x =>
                        {
                            // The prefix check ignores case, so both "ID:AB12" and "id:AB12" yield
                            // "AB12"; any other comment falls back to the device Name.
                            if (!string.IsNullOrWhiteSpace(x.Comment) && x.Comment.ToLower().StartsWith("id:"))
                            {
                                devList.Add(x.Comment.Substring(3));
                            }
                            else
                            {
                                devList.Add(x.Name);
                            }
                        });
                    }
                    else
                    {
                        devList = devs.Select(x => { return x.Name; }).ToList();
                    }
                    // Builds "tester-item-sample-display-devices", with devices joined by "-"; any
                    // blank part becomes "N/A", e.g. no tester and devices A, B gives
                    // "N/A-item-sample-display-A-B".
                    nameList.Add(GetDisplay(t.Tester) + "-" + GetDisplay(name) + "-" + GetDisplay(t.TestSampleNo) + "-" + GetDisplay(t.DisplayName)+ "-" + GetDisplay(string.Join("-", devList)));
                });

                nameList.ForEach(t =>
                {
                    data.project.Add(new ProjectInfo() { name = t });
                });

                // total is the number of running tests; the curve pie and the stored sample both
                // use it.
                data.total = data.project.Count;
                data.updatedt = lastRefshTime.ToString("yyyy-MM-dd HH:mm:ss");

                // ***********************************************************************************************************

                data.server = new Server() { pie = new List<Pie>(), warning = new List<Warning>() };

                //---------------
                var getSeverStatus = new FuncBlock()
                {
                    func = (int)FuncType.GetServerStatus,
                    param = new FuncParamGetServerStatus()
                };

                getSeverStatus = funcHandler.DispatchBlock(getSeverStatus);

                FuncParamGetServerStatus getSeverStatusParm = getSeverStatus.param as FuncParamGetServerStatus;

                // The disk shown is the root of the configured data folder, e.g. "C:\"; First
                // throws if no drive's name matches it ignoring case.
                var diskName = Path.GetPathRoot(login.sysSetting.DataFolder);
                // Bytes are divided down to whole GiB and truncated, e.g. 500,107,862,016 bytes
                // gives 465.
                int diskTotal = (int)(DriveInfo.GetDrives().First(t => t.Name.ToLower() == diskName.ToLower()).TotalSize / 1024L / 1024L / 1024L);
                // Free space comes from the server status reply, not from the local DriveInfo,
                // while total comes from DriveInfo.
                int diskFree = (int)(getSeverStatusParm.status.HardDiskFreeSpace / 1024L / 1024L / 1024L);

                data.server.pie.Add(new Pie() { label = "未使用", value = diskFree });
                data.server.pie.Add(new Pie() { label = "已使用", value = diskTotal - diskFree });

                //----------------
                var msgList = new List<InstantMessage>();

                // On the first refresh only, the cursor is seeded from the highest msgNo already
                // stored, so alarms saved earlier are not fetched and stored again.
                if (lastMsgno == -1)
                {
                    var alarmInfoHisFrom = dbHelper.QueryList<alarmInfo>($"select * from alarmInfo").ToList();
                    
                    if (alarmInfoHisFrom != null && alarmInfoHisFrom.Count > 0)
                    {
                        lastMsgno = alarmInfoHisFrom.Max(t => t.msgNo);
                    }
                }

               
                // If nothing is stored yet, fall back to messages from the last two days.
                // Otherwise fetch by message number, the newest included, from past lastMsgno.
                if (lastMsgno < 0)
                {
                    // Both branches use the same handler; the by-time request asks for messages
                    // from the last two days.
                    FuncBlock func33 = new FuncBlock()
                    {
                        func = (int)FuncType.GetInstantMessageByTime,
                        param = new FuncParamGetInstantMessageByTime
                        {
                            startTime = DateTime.Now.AddDays(-2),
                        }
                    };
                    func33 = funcHandler.DispatchBlock(func33);

                    var getIMsgTime = func33.param as FuncParamGetInstantMessageByTime;

                    msgList = getIMsgTime.msgList;
                }
                else
                {
                    // endno -1 is passed as the upper bound of the request.
                    var func33 = new FuncBlock()
                    {
                        func = (int)FuncType.GetInstantMessage,
                        param = new FuncParamGetInstantMessage { startno = lastMsgno + 1, endno = -1 }
                    };

                    func33 = funcHandler.DispatchBlock(func33);

                    FuncParamGetInstantMessage getIMsg = func33.param as FuncParamGetInstantMessage;


                    msgList = getIMsg.msgList;
                }
                // A null message list from either request is treated as empty.
                if (msgList == null)
                {
                    msgList = new List<InstantMessage>();
                }
                // Only node failure, test finished, licence invalid and no-device messages are
                // stored as alarms; lastMsgno follows the highest stored, so the next refresh
                // fetches only newer messages.
                msgList.Where(t => t.Code == InstantMessageCode.SYST_ERR_E_NODE_FAIL || t.Code == InstantMessageCode.SYST_INFO_2_TEST_FINISH || t.Code == InstantMessageCode.SYST_ERR_3_LICENSE_INVALID || t.Code == InstantMessageCode.SYST_ERR_E_NO_DEVICE).OrderByDescending(t=>t.MessageNo).ToList().ForEach(t =>
                {
                    // Messages are inserted highest number first; each insert is a separate call,
                    // so an exception part way leaves earlier rows stored and the cursor at the
                    // highest of them.
                    dbHelper.Insert(new alarmInfo { msgInfo = t.GetDisplayMessage(), msgNo = t.MessageNo, msgTime = t.Time });
                    lastMsgno = Math.Max(lastMsgno, t.MessageNo);
                });



                // Rows are sorted by ascending msgNo before the cut, so the five kept are the
                // lowest-numbered stored alarms.
                var alarmInfoHis = dbHelper.QueryList<alarmInfo>($"select * from alarmInfo").OrderBy(x=>x.msgNo).ToList();

                if (alarmInfoHis.Count() > 5)
                {
                    alarmInfoHis = alarmInfoHis.Take(5).ToList();
                }

                alarmInfoHis.ForEach(t =>
                {
                    data.server.warning.Add(new Warning() { msg = t.msgInfo, time = t.msgTime.ToString("yyyy-MM-dd HH:mm:ss") });
                });



                // ***************************************************************************************************************
                data.curve = new Curve() { line = new List<Line>(), pie = new List<Pie>() };

                // Device IDs from all running nodes are joined, split again and de-duplicated as
                // strings; their count is the devices-in-use figure in the stored sample.
                var devs2 = string.Join(",", getNodeRuningParm.nodeList.Select(t => t.DeivceIDs)).Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

                data.curve.pie.Add(new Pie() { label = "运行中", value = data.total });
                // The remaining slice is ProductInfo[1] minus running tests, with no floor at
                // zero, e.g. 4 - 6 gives -2.
                data.curve.pie.Add(new Pie() { label = "剩余", value = login.svrInfo.ProductInfo[1] - data.total });


                // 新增图表的数据

                if (job)
                {
                    // type is 1 only for samples taken at minute 0 of an hour and 0 otherwise.
                    var db = new clientInfo()
                    {
                        dataTime = DateTime.Now,
                        type = DateTime.Now.Minute == 0 ? 1 : 0,
                        useValue = login.svrInfo.OnlineClientNum,
                        unUseValue = unUse,
                        runValue = data.total,
                        unRunValue = login.svrInfo.ProductInfo[1] - data.total,
                        devUnUseValue = data.device.amount - devs2.Count,
                        devUseValue = devs2.Count,
                        diskTotalValue = diskTotal,
                        diskUseValue = diskTotal - diskFree,
                        licStatus = data.device.status
                    };

                    dbHelper.Insert<clientInfo>(db);
                }

                DayLine deviceCurve, licenceCurve;

                // Reads back today's stored samples, including one just inserted above, so the
                // chart lines include the current sample when job is true.
                GetTodayData(out deviceCurve, out licenceCurve);

                data.client.line = deviceCurve.line;
                data.curve.line = licenceCurve.line;

                // ***********************************************************************************************************

                // Logout
                var func2 = new FuncBlock();
                // Logout needs no parameter; it runs only when every step above succeeds, because
                // an exception jumps straight to the catch.
                func2.func = (int)FuncType.Logout;
                funcHandler.DispatchBlock(func2);

                // The cache is replaced only after a full run; on failure the error text goes into
                // the cached snapshot if there is one, otherwise into the new partial one.
                dashboradData = data;

            }
            catch(Exception ex)
            {
                (dashboradData ?? data).LastError = ex.Message + ex.StackTrace;
            }

            return data;
        }

        /// <summary>
        /// Placeholder for blank parts of a project name; whitespace-only text counts as blank.
        /// </summary>
        private static string GetDisplay(string txt)
        {
            if (string.IsNullOrWhiteSpace(txt))
            {
                return "N/A";
            }
            return txt;
        }

        /// <summary>
        /// Reads every clientInfo row from midnight today to midnight tomorrow and turns it into
        /// two charts: client used/unused and curve running/remaining.
        /// </summary>
        public static void GetTodayData(out DayLine deviceCurve, out DayLine licenceCurve)
        {
            deviceCurve = new DayLine() { line = new List<Line>() };
            licenceCurve = new DayLine() { line = new List<Line>() };

            var day = DateTime.Now;
            // Bounds are text in the same yyyy-MM-dd HH:mm:ss form as the query compares against,
            // e.g. 2000-01-01 00:00:00 to 2000-01-02 00:00:00, both ends included.
            var start = day.Date.ToString("yyyy-MM-dd HH:mm:ss");
            var end = day.Date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            var db = dbHelper.QueryList<clientInfo>($"select * from clientInfo where  dataTime >= '{start}' and dataTime <= '{end}'").OrderBy(t => t.dataTime).ToList();

            var devUsed = new Line() { label = "使用中", points = new List<LinePoint>() };
            var devUnUse = new Line() { label = "未使用", points = new List<LinePoint>() };

            var licUsed = new Line() { label = "运行中", points = new List<LinePoint>() };
            var licUnUse = new Line() { label = "剩余", points = new List<LinePoint>() };

            deviceCurve.line.Add(devUsed);
            deviceCurve.line.Add(devUnUse);

            licenceCurve.line.Add(licUsed);
            licenceCurve.line.Add(licUnUse);

            // Each stored row adds one point to each of the four lines, labelled with its time of
            // day only.
            db.ForEach(t =>
            {
                devUsed.points.Add(new LinePoint() { label = t.dataTime.ToString("HH:mm"), value = t.useValue });
                devUnUse.points.Add(new LinePoint() { label = t.dataTime.ToString("HH:mm"), value = t.unUseValue });

                licUsed.points.Add(new LinePoint() { label = t.dataTime.ToString("HH:mm"), value = t.runValue });
                licUnUse.points.Add(new LinePoint() { label = t.dataTime.ToString("HH:mm"), value = t.unRunValue });

            });



        }

        /// <summary>
        /// Same four lines as GetTodayData over a whole date range, with labels that include the
        /// date so points from different days stay apart.
        /// </summary>
        public static ReportData GetReport(DateTime start, DateTime end)
        {
            var client = new DayLine();
            var curve = new DayLine();

            var reportData = new ReportData() { client = client, curve = curve };

            var real_start = start.Date.ToString("yyyy-MM-dd HH:mm:ss");
            // The end date is widened to midnight of the next day, so a one-day range of start =
            // end covers that full day.
            var real_end = end.Date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            var db = dbHelper.QueryList<clientInfo>($"select * from clientInfo where  dataTime >= '{real_start}' and dataTime <= '{real_end}'").OrderBy(t => t.dataTime).ToList();

            var devUsed = new Line() { label = "使用中", points = new List<LinePoint>() };
            var devUnUse = new Line() { label = "未使用", points = new List<LinePoint>() };

            var licUsed = new Line() { label = "运行中", points = new List<LinePoint>() };
            var licUnUse = new Line() { label = "剩余", points = new List<LinePoint>() };

            client.line.Add(devUsed);
            client.line.Add(devUnUse);

            curve.line.Add(licUsed);
            curve.line.Add(licUnUse);

            db.ForEach(t =>
            {
                devUsed.points.Add(new LinePoint() { label = t.dataTime.ToString("yyyy-MM-dd HH:mm"), value = t.useValue });
                devUnUse.points.Add(new LinePoint() { label = t.dataTime.ToString("yyyy-MM-dd HH:mm"), value = t.unUseValue });

                licUsed.points.Add(new LinePoint() { label = t.dataTime.ToString("yyyy-MM-dd HH:mm"), value = t.runValue });
                licUnUse.points.Add(new LinePoint() { label = t.dataTime.ToString("yyyy-MM-dd HH:mm"), value = t.unRunValue });

            });

            return reportData;
        }

        /// <summary>
        /// Writes one line per stored sample in the range to a new CSV file and returns its path;
        /// the caller decides when to delete the file.
        /// </summary>
        public static string GetReportCsv(DateTime start, DateTime end)
        {
            var real_start = start.Date.ToString("yyyy-MM-dd HH:mm:ss");
            var real_end = end.Date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            var db = dbHelper.QueryList<clientInfo>($"select * from clientInfo where  dataTime >= '{real_start}' and dataTime <= '{real_end}'").ToList();

            // Rows are sorted by time so the sequence column counts up in time order.
            db = db.OrderBy(t => t.dataTime).ToList();

            // The header lists eleven columns, in the same order as the values in each row below.
            var sb = new StringBuilder("序号,时间,客户端使用数,客户端未使用数,曲线使用数,曲线剩余数,设备使用数,设备空闲数,磁盘已使用空间（G）,磁盘总空间（G）,授权状态" + Environment.NewLine);

            for (int i = 0;i < db.Count; i++)
            {
                var item = db[i];
                // A licStatus of 1 gets the first status label; any other value gets the second.
                var status = item.licStatus == 1 ? "正常" : "异常";
                sb.Append(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", i + 1, item.dataTime.ToString("yyyy-MM-dd HH:mm:ss"), item.useValue, item.unUseValue, item.runValue, item.unRunValue, item.devUseValue, item.devUnUseValue, item.diskUseValue, item.diskTotalValue, status) + Environment.NewLine);
            }

            // A fresh GUID name in the user temp folder keeps concurrent exports from overwriting
            // each other.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".csv");

            // Encoding.UTF8 writes a byte order mark at the start of the file ahead of the text.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

            return path;
        }
    }
}
