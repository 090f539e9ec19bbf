using System;
using System.Collections.Generic;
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
using MelviRix.Message;
using MelviRix.Packet;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;
using Xunit;

namespace WebServer.Tests
{
    /// <summary>
    /// The gateway as its service starts it (WSServer.Execute: the WebSocket server and the HTTP
    /// hosts of WebPortNo), in front of a TestService over a new database on DTPortNo; the ports
    /// are the test settings'. The test server runs in a domain of its own, as in its own process
    /// (a login on the in-process server leaves this domain's appSettings empty under Mono). The
    /// dashboard's own user (HttpApi's built-in super-user) is added as an administrator would.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        public static readonly int WSPort = int.Parse(ConfigurationManager.AppSettings["WSPortNo"]);
        public static readonly int WebPort = WSServer.GetWebServicePortNoConfig().Keys.Single();
        public static readonly string ServerUri = "net.tcp://" + ConfigurationManager.AppSettings["DTHostName"] + ":" + ConfigurationManager.AppSettings["DTPortNo"];

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "WebServer.Tests." + Guid.NewGuid().ToString("N"));
        public readonly string DataFolder;
        private readonly AppDomain serverDomain;
        private readonly WSServer gateway;

        public Gateway()
        {
            DataFolder = Path.Combine(Folder, "Data");
            Directory.CreateDirectory(DataFolder);
            serverDomain = AppDomain.CreateDomain("DAQTestServer", null, AppDomain.CurrentDomain.SetupInformation);
            serverDomain.SetData("Folder", Folder);
            serverDomain.DoCallBack(Server.Start);

            // A new dashborad.db3 beside the gateway, as on its first start.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dashborad.db3"));
            gateway = new WSServer((ushort)WSPort);
            gateway.Execute();
        }

        /// <summary>The test server in its domain (DAQTestServer's part).</summary>
        private static class Server
        {
            private static TestService service;
            private static ServiceHost host;

            public static void Start()
            {
                string folder = (string)AppDomain.CurrentDomain.GetData("Folder");
                EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ConfigdataEntities"].ConnectionString);
                builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
                ConfigdataDatabase.CreateIfMissing(builder.ToString());
                service = new TestService(builder.ToString(), new ServerConfig(Path.Combine(folder, "Data")));
                host = new ServiceHost(service);
                host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.Create(), ServerUri + "/");
                host.Open();
                AddWebSuperUser();
            }

            public static void Stop()
            {
                host.Close();
                service.Close();
            }

            private static void AddWebSuperUser()
            {
                Assert.True(TestServiceExecutor.Open(ServerUri));
                Version version = null;
                TimeSpan diff = TimeSpan.Zero;
                Ok(client => client.Login(new Version(0, 0, 0, 0), DateTime.Now, "admin", Md5(""), out version, out diff));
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
                TestServiceExecutor.Execute(client => client.Logout());
                TestServiceExecutor.Close();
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
            byte[] packet = block.MakePacket();
            socket.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();

            MemoryStream reply = new MemoryStream();
            byte[] buffer = new byte[65536];
            WebSocketReceiveResult result;
            do
            {
                result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                reply.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            FuncBlock answer = new FuncBlock();
            Assert.True(answer.ParsePacket(reply.ToArray(), (int)reply.Length));
            Assert.Equal(block.reqNo, answer.reqNo);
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
