using System.ServiceProcess;

namespace MelviRix.TestServer
{
    /// <summary>
    /// DAQTestServer.exe only hosts the DAQTestServer service (DAQTestServerService) and is started
    /// as a service: under Mono by mono-service.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new DAQTestServerService()
            });
        }
    }
}
