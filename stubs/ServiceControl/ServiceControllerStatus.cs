// Stands in for System.ServiceProcess.ServiceControllerStatus (System.ServiceProcess.dll): only the
// states that 016 ZentaNexServerManager names, with the framework's values.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }
}
