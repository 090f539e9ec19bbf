using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data.EntityClient;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using FileServer.Tests;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Message;
using MelviRix.Packet;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;
using Tests.Shared;
using Xunit;

namespace WebServer.Tests
{
    /// <summary>
    /// The gateway as its service starts it (WSServer.Execute: the WebSocket server and the HTTP
    /// hosts of WebPortNo), in front of DAQTestServer's TestService with its data engine (the
    /// Simulator driver in Drivers\) over a new database on DTPortNo, and DAQTestFileServer
    /// started the README way on DTFPortNo over the test server's data folder; the ports are the
    /// test settings'. The test server runs in an entry domain of its own, as in its own process
    /// (a login on the in-process server leaves this domain's appSettings empty under Mono). As an
    /// administrator would, the dashboard's own user (HttpApi's built-in super-user) is added, a
    /// Simulator device with a test T1 that is run and finished, and a test T2 left to the browser.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        public static readonly int WSPort = int.Parse(ConfigurationManager.AppSettings["WSPortNo"]);
        public static readonly int WebPort = WSServer.GetWebServicePortNoConfig().Keys.Single();
        public static readonly string ServerUri = "net.tcp://" + ConfigurationManager.AppSettings["DTHostName"] + ":" + ConfigurationManager.AppSettings["DTPortNo"];

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "WebServer.Tests." + Guid.NewGuid().ToString("N"));
        public readonly string DataFolder;
        /// <summary>T1, run on the Simulator and finished; T2, created; when T1 was started.</summary>
        public readonly long FinishedTestID;
        public readonly long NewTestID;
        public readonly DateTime FinishedTestStart;
        private readonly FileServerFixture fileServer;
        private readonly AppDomain serverDomain;
        private readonly WSServer gateway;

        public Gateway()
        {
            fileServer = new FileServerFixture();
            DataFolder = fileServer.DataFolder;
            Directory.CreateDirectory(Folder);
            serverDomain = AppDomain.CreateDomain("DAQTestServer", null, AppDomain.CurrentDomain.SetupInformation);
            serverDomain.ExecuteAssembly(typeof(EntryDomain).Assembly.Location);
            serverDomain.SetData("Folder", Folder);
            serverDomain.SetData("DataFolder", DataFolder);
            try
            {
                EntryDomain.RunIn(serverDomain, Server.Start);
            }
            catch
            {
                fileServer.Dispose();
                throw;
            }
            FinishedTestID = (long)serverDomain.GetData("FinishedTestID");
            NewTestID = (long)serverDomain.GetData("NewTestID");
            FinishedTestStart = (DateTime)serverDomain.GetData("FinishedTestStart");

            // A new dashborad.db3 beside the gateway, as on its first start.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dashborad.db3"));
            gateway = new WSServer((ushort)WSPort);
            gateway.Execute();
        }

        /// <summary>The test server in its domain (DAQTestServer's part), started as its Main starts it.</summary>
        private static class Server
        {
            private static DataEngine engine;
            private static TestService service;
            private static ServiceHost host;

            public static void Start()
            {
                string folder = (string)AppDomain.CurrentDomain.GetData("Folder");
                EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ConfigdataEntities"].ConnectionString);
                builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
                ConfigdataDatabase.CreateIfMissing(builder.ToString());
                engine = new DataEngine();
                engine.Setup(TestService.TrialEndUserName, new byte[TestService.ProductInfoLength]);
                DeviceHelper.Setup(TestService.SupportedDevices(engine).ToList());
                service = new TestService(builder.ToString(), new ServerConfig((string)AppDomain.CurrentDomain.GetData("DataFolder")), engine);
                host = new ServiceHost(service);
                host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.Create(), ServerUri + "/");
                host.Open();
                service.StartTests();

                Assert.True(TestServiceExecutor.Open(ServerUri));
                Version version = null;
                TimeSpan diff = TimeSpan.Zero;
                Ok(client => client.Login(new Version(0, 0, 0, 0), DateTime.Now, "admin", Md5(""), out version, out diff));
                AddWebSuperUser();
                AddTests();
                TestServiceExecutor.Execute(client => client.Logout());
                TestServiceExecutor.Close();
            }

            public static void Stop()
            {
                host.Close();
                service.Close();
                engine.Finalizer();
            }

            private static void AddWebSuperUser()
            {
                List<TestDirectory> folders = null;
                Ok(client => client.GetDirectoryList(0, out folders, 1033));
                TestDirectory userFolder = null;
                foreach (TestDirectory folder in folders.ToList())
                {
                    List<TestDirectory> sub = null;
                    Ok(client => client.GetDirectoryList(folder.RefID, out sub, 1033));
                    userFolder = userFolder ?? sub.Concat(new[] { folder }).FirstOrDefault(f => f.Type == (long)NodeType.UserFolder);
                }
                // The dashboard's password is the gateway's own (a private constant of HttpApi).
                string password = (string)typeof(HttpApi).GetField("WebSuperUserPassword", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
                User user = new User { Name = HttpApi.WebSuperUserName, Type = (long)NodeType.User, ParentID = userFolder.RefID, ParentType = userFolder.Type, Password = Md5(password) };
                long id = -1;
                Ok(client => client.AddUser(user, out id));
            }

            /// <summary>
            /// A Simulator device as the client adds it (no channels: AddDevice reads them) and a
            /// project with T1 and T2 on its CH16 (a triangle rising 2 a scan within 0..100) at
            /// 0.5 s; T1 runs until it has recorded 3 scans and is stopped.
            /// </summary>
            private static void AddTests()
            {
                DeviceSetting device = new DeviceSetting
                {
                    Name = "Sim",
                    Type = (long)NodeType.Device,
                    DeviceType = DeviceHelper.DeviceTypes["Simulator"].ToString(),
                    Address = DeviceHelper.MakeCustomAddress("Ethernet", "localhost", 30000, "Simulator"),
                    Channels = new ObservableCollection<DeviceChannelSetting>(),
                };
                List<TestDirectory> roots = null;
                Ok(client => client.GetDirectoryList(0, out roots, 1033));
                TestDirectory devices = roots.Single(f => f.Type == (long)NodeType.DeviceFolder);
                device.ParentID = devices.RefID;
                device.ParentType = devices.Type;
                long id = -1;
                Ok(client => client.AddDevice(device, out id));
                Ok(client => client.GetDevice(id, out device));

                TestDirectory projects = roots.Single(f => f.Type == (long)NodeType.ProjectFolder);
                TestSetting project = new TestSetting { ID = -1, Name = "P", Type = (long)NodeType.Project, ParentID = projects.RefID, ParentType = projects.Type, Ext05 = "P" };
                Ok(client => client.SetProject(project, out id));
                Ok(client => client.GetProject(id, out project));
                long finished = AddTest(device, project, "T1");
                AppDomain.CurrentDomain.SetData("NewTestID", AddTest(device, project, "T2"));

                AppDomain.CurrentDomain.SetData("FinishedTestStart", DateTime.Now);
                Ok(client => client.StartTest(finished));
                long endNo = -1;
                for (int i = 0; i < 100 && endNo < 2; i++)
                {
                    Thread.Sleep(100);
                    long startNo = 0;
                    endNo = -1;
                    MemDataProvider data = null;
                    Ok(client => client.GetTestData(finished, ref startNo, ref endNo, out data));
                }
                Ok(client => client.StopTest(finished));
                AppDomain.CurrentDomain.SetData("FinishedTestID", finished);
            }

            private static long AddTest(DeviceSetting device, TestSetting project, string name)
            {
                DeviceChannelSetting channel = device.Channels[15];
                TestGroupSetting group = new TestGroupSetting { Name = "G1" };
                group.Channels.Add(new TestChannelSetting { DevID = device.ID, DevChID = channel.ID, Name = channel.Channel.tagNo, Channel = channel });
                TestSetting test = new TestSetting
                {
                    Name = name, Type = (long)NodeType.Test, ParentID = project.RefID, ParentType = project.Type,
                    Ext05 = TestSetting.JoinSettingParam("Sample", name), Interval = 0.5, Status = TestRunStatus.Created
                };
                test.Groups.Add(group);
                long id = -1;
                Ok(client => client.AddTest(test, out id));
                return id;
            }

            private static void Ok(Action<TestServiceClient> act)
            {
                Assert.Equal(ErrorCode.Success, TestServiceExecutor.Execute(act));
            }
        }

        public static byte[] Md5(string text)
        {
            return MD5.Create().ComputeHash(Encoding.Default.GetBytes(text));
        }

        public void Dispose()
        {
            gateway.Stop();
            // Under Mono a domain that hosted WCF cannot be unloaded safely: it ends with the process.
            serverDomain.DoCallBack(Server.Stop);
            fileServer.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>A browser's WebSocket link to the gateway: one FuncBlock packet out, its reply back.</summary>
    public sealed class Browser : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private int reqNo;

        public Browser()
        {
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + Gateway.WSPort + "/"), CancellationToken.None).Wait();
        }

        public FuncBlock Call(FuncType func, FuncParam param)
        {
            FuncBlock block = new FuncBlock { func = (int)func, reqNo = ++reqNo, param = param };
            Send(block.MakePacket());
            FuncBlock answer = Receive();
            Assert.Equal(block.reqNo, answer.reqNo);
            return answer;
        }

        /// <summary>One binary message, which may hold several packets.</summary>
        public void Send(byte[] message)
        {
            socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
        }

        /// <summary>The next reply packet; fails when none comes within 10 s.</summary>
        public FuncBlock Receive()
        {
            MemoryStream reply = new MemoryStream();
            byte[] buffer = new byte[65536];
            WebSocketReceiveResult result;
            do
            {
                var receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                Assert.True(receive.Wait(10000), "no reply");
                result = receive.Result;
                reply.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            FuncBlock answer = new FuncBlock();
            Assert.True(answer.ParsePacket(reply.ToArray(), (int)reply.Length));
            return answer;
        }

        public void Dispose()
        {
            if (socket.State == WebSocketState.Open)
            {
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
            }
            socket.Dispose();
        }
    }
}
