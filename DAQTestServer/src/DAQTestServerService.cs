using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using MelviRix.Data.Engine;
using MelviRix.Log;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    /// <summary>
    /// The DAQTestServer service: OnStart creates the configuration database on the first start,
    /// starts the data engine and publishes TestService on net.tcp://&lt;HostName&gt;:&lt;PortNo&gt;
    /// (App.config; port 6000); OnStop closes them. A start that fails closes what it opened and
    /// throws, so the service does not run.
    /// </summary>
    public class DAQTestServerService : ServiceBase
    {
        private ServiceHost host;
        private TestService service;
        private DataEngine engine;

        public DAQTestServerService()
        {
            ServiceName = "DAQTestServer";
        }

        protected override void OnStart(string[] args)
        {
            string programFolder = AppDomain.CurrentDomain.BaseDirectory;
            LogWriter.SetSoftwareName("DAQTestServer");
            LogWriter.SetPath(Path.Combine(programFolder, "log"), "Log.txt");

            string hostName = ConfigurationManager.AppSettings["HostName"];
            if (string.IsNullOrEmpty(hostName))
            {
                hostName = "localhost";
            }
            string portNo = ConfigurationManager.AppSettings["PortNo"];
            if (string.IsNullOrEmpty(portNo))
            {
                portNo = "6000";
            }
            string address = string.Format("net.tcp://{0}:{1}/", hostName, portNo);

            try
            {
                // Read once and handed to every context (ConfigdataEntities(string)).
                string connectionString = ConfigurationManager.ConnectionStrings["ConfigdataEntities"].ConnectionString;
                if (ConfigdataDatabase.CreateIfMissing(connectionString))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "The configuration database was created.");
                }

                ServerConfig config = ServerConfig.Load(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None), programFolder);
                CreateDataFolder(config.DataFolder);

                // The data engine runs as the same trial as GetServerInfo reports; it loads the
                // driver plug-ins in Drivers\, whose devices the server's DeviceHelper then knows.
                engine = new DataEngine();
                engine.Setup(TestService.TrialEndUserName, new byte[TestService.ProductInfoLength]);
                DeviceHelper.Setup(TestService.SupportedDevices(engine).ToList());

                service = new TestService(connectionString, config, engine);
                host = new ServiceHost(service);
                host.AddServiceEndpoint(typeof(ITestService), TestServiceBinding.WithoutTransactionFlow(new NetTcpBinding("TestServiceTcpBinding")), address);
                host.Open();
                service.StartTests();
                service.StartBackup();
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("DAQTestServer is running at {0}, data folder {1}.", address, config.DataFolder));
            }
            catch (Exception e)
            {
                if (host != null)
                {
                    host.Abort();
                }
                if (engine != null)
                {
                    engine.Finalizer();
                }
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("DAQTestServer start failed. address:{0}", address));
                LogWriter.Instance.WriteToLog(e);
                LogWriter.Instance.FinalizeLog();
                throw;
            }
        }

        protected override void OnStop()
        {
            host.Close();
            service.Close();
            engine.Finalizer();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "DAQTestServer stopped.");
            LogWriter.Instance.FinalizeLog();
        }

        /// <summary>A data folder that cannot be made is reported; the server runs all the same.</summary>
        private static void CreateDataFolder(string dataFolder)
        {
            try
            {
                Directory.CreateDirectory(dataFolder);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("The data folder {0} cannot be created: {1}", dataFolder, e.Message));
            }
        }
    }
}
