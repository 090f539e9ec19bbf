/*
 * Hosts ProxyImpl as a WCF service on a localhost net.tcp endpoint whose port is the only
 * command-line argument. It then blocks on console input and closes the host. Any exception from
 * opening, waiting or closing is printed with the port.
 */
using System.Threading;
using System.ServiceModel;

namespace MelviRix.Proxy
{
    class Program
    {
        static bool running = true;

        static void Main(string[] args)
        {
            // Exactly one argument, the port, is required; with none or several the program prints
            // a message and exits without hosting.
            if (args.Length != 1)
            {
                System.Console.WriteLine("Failed to start Proxy due to program parameter is wrong!");
                return;
            }

            ServiceHost host = new ServiceHost(typeof(ProxyImpl));
            NetTcpBinding netTcpBinding = new NetTcpBinding("TestServiceTcpBinding");
            string str = string.Format("net.tcp://localhost:{0}", args[0]);

            host.AddServiceEndpoint("MelviRix.Proxy.IProxy", netTcpBinding, str);
            try
            {
                host.Open();
                System.Console.WriteLine(string.Format("Proxy is running, portNo:{0}, press input exit to end.", args[0]));
                WaitToExit();
                host.Close();
                System.Console.WriteLine(string.Format("Proxy is stopping. portNo:{0}", args[0]));
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("Proxy start failed. portNo:{0}, Exception:{1}", args[0], e.Message);
            }
        }

        private static void WaitToExit()
        {
            // Loops until a line equal to exit in any letter case is read, or until ReadLine
            // returns null at end of input; other lines are ignored. The finally block sleeps one
            // second after every pass, including the pass that breaks.
            while (true)
            {
                try
                {
                    if (!running)
                    {
                        break;
                    }
                    string input = System.Console.ReadLine();
                    if (input != null)
                    {
                        input = input.ToUpper();
                        if (input != "EXIT")
                            continue;
                    }
                    break;
                }
                finally
                {
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
