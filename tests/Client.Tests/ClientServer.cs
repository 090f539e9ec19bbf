using System;
using System.Configuration;
using System.Data.EntityClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;
using Tests.Shared;
using Xunit;

// TestServiceExecutor and TestServerDataModel.DataModel are one per process: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    /// <summary>
    /// DAQTestServer's TestService over a new database, hosted in this process on a free loopback
    /// port; the client runs in a domain whose config file (the tests' own) names that port as its
    /// TestServerPortNo, so that the client's own login finds it.
    /// </summary>
    internal class ClientServer : IDisposable
    {
        private static readonly string configured = ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = typeof(ClientServer).Assembly.Location + ".config" },
            ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ConfigdataEntities"].ConnectionString;

        private readonly string folder = Path.Combine(Path.GetTempPath(), "Client-" + Guid.NewGuid().ToString("N"));
        private readonly TestService service;
        private readonly ServiceHost host;
        private readonly string clientConfig;

        public ClientServer()
        {
            string dataFolder = Path.Combine(folder, "Data");
            Directory.CreateDirectory(dataFolder);
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(configured);
            builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
            Assert.True(ConfigdataDatabase.CreateIfMissing(builder.ToString()));

            service = new TestService(builder.ToString(), new ServerConfig(dataFolder));
            host = new ServiceHost(service);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.Create(), "net.tcp://localhost:" + port + "/");
            host.Open();

            string testsConfig = typeof(ClientServer).Assembly.Location + ".config";
            clientConfig = Path.Combine(folder, "DAQTestClient.exe.config");
            File.WriteAllText(clientConfig, File.ReadAllText(testsConfig).Replace(
                "key=\"TestServerPortNo\" value=\"" + ConfigurationManager.AppSettings["TestServerPortNo"] + "\"",
                "key=\"TestServerPortNo\" value=\"" + port + "\""));
        }

        /// <summary>
        /// Runs body as the client in a domain of its own (its own config file and statics), then
        /// logs the client out there, as its main window does on closing.
        /// </summary>
        public void AsClient(CrossAppDomainDelegate body)
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = clientConfig;
            AppDomain domain = AppDomain.CreateDomain("Client", null, setup);
            try
            {
                domain.DoCallBack(FileServiceContract.Register);
                EntryDomain.RunIn(domain, body);
            }
            finally
            {
                domain.DoCallBack(Logout);
                AppDomain.Unload(domain);
            }
        }

        private static void Logout()
        {
            IxvoTro.TestServerDataModel.DataModel.Logout();
        }

        public void Dispose()
        {
            host.Close();
            service.Close();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Mono's WCF finds the client endpoint's contract ("MelviRix.FileService.IFileService", as
    /// 008's config names it) by Type.GetType, then by reading every loaded assembly's types; the
    /// client's WPF assemblies cannot give theirs here (no PresentationFramework under Mono). Type.GetType
    /// asks the domain's TypeResolve first: this answers it with LibFileService.
    /// </summary>
    internal static class FileServiceContract
    {
        public static void Register()
        {
            AppDomain.CurrentDomain.TypeResolve += (sender, e) =>
                e.Name == typeof(MelviRix.FileService.IFileService).FullName ? typeof(MelviRix.FileService.IFileService).Assembly : null;
        }
    }
}
