using System;
using System.Configuration;
using System.Data.EntityClient;
using System.IO;
using System.ServiceModel;
using MelviRix.Test.DBAccess;
using MelviRix.TestServer;
using Xunit;

namespace TestServer.Tests
{
    /// <summary>
    /// A TestService over a new database in folder, hosted in this process on a free loopback port,
    /// with its settings in folder/DAQTestServer.exe.config; a second host on the same folder is
    /// the server after a restart.
    /// </summary>
    internal class ServerHost : IDisposable
    {
        private static readonly string configured = TestServerTests.ConfiguredConnectionString();

        public readonly string DataFolder;
        public readonly string Uri = "net.tcp://localhost:" + TestServerTests.FreePort();
        private readonly TestService service;
        private readonly ServiceHost host;

        public ServerHost(string folder)
        {
            DataFolder = Path.Combine(folder, "Data");
            Directory.CreateDirectory(DataFolder);
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(configured);
            builder.ProviderConnectionString = "Data Source=" + Path.Combine(folder, "Configdata.db3");
            ConfigdataDatabase.CreateIfMissing(builder.ToString());

            string configFile = Path.Combine(folder, "DAQTestServer.exe.config");
            if (!File.Exists(configFile))
            {
                File.WriteAllText(configFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
            }
            Configuration file = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);

            service = new TestService(builder.ToString(), ServerConfig.Load(file, folder));
            host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.Create(), Uri + "/");
            host.Open();
            Assert.Equal(MelviRix.Message.ErrorCode.Success, TestServerTests.Login(Uri, "admin", ""));
        }

        public void Dispose()
        {
            TestServiceExecutor.Close();
            host.Close();
            service.Close();
        }
    }
}
