/*
 * Copies everything under a source directory's Plugin folder into a target directory while two
 * Windows services are stopped. Main needs exactly two arguments and does nothing unless the
 * Plugin folder exists. It then polls for DAQTestServer to report Running, stops both services
 * with net, runs xcopy, and restarts both services in the same order. Each external command is
 * started through CreateProcess, and Main echoes its redirected output through ShowDebugMessage.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.IO;

namespace CopyFile
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 2)
            {
                // Only leading and trailing quotes and spaces are trimmed, so "C:\src " becomes
                // C:\src.
                var from = args[0].Trim(new char[] { '"', ' ' });
                var to = args[1].Trim(new char[] { '"', ' ' });

                // For example, a source of C:\src gives C:\src\Plugin.
                var pluginPath = string.Format(@"{0}\Plugin",from);
                bool isExist = false;
                try
                {
                    isExist = Directory.Exists(pluginPath);

                }
                catch (Exception ex)
                {
                    // A failed existence check counts as a missing folder, so the program ends
                    // without touching the services.
                    isExist = false;
                    Console.WriteLine(ex);
                }

                if (isExist)
                {
                    Program.ShowDebugMessage("Waiting to start services...");

                    // The loop polls at most ten times with two-second pauses and leaves early
                    // once the service is Running. An exception is logged and skips that attempt's
                    // pause.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            var service = ServiceController.GetServices().Where(s => s.ServiceName == "DAQTestServer").FirstOrDefault();

                            if (service.Status == ServiceControllerStatus.Running)
                            {
                                break;
                            }
                            Thread.Sleep(2000);
                        }
                        catch (Exception ex)
                        {
                            Program.ShowDebugMessage(ex.Message);
                        }
                    }

                    var process1 = Program.CreateProcess("net", "stop DAQTestServer");
                    StreamReader stdOut = process1.StandardOutput;
                    // Each net command gets up to ten seconds before its output is read, then a
                    // one-second pause.
                    process1.WaitForExit(10000);
                    string output = stdOut.ReadToEnd();
                    Program.ShowDebugMessage(output);
                    Thread.Sleep(1000);

                    var process2 = Program.CreateProcess("net", "stop DAQTestFileServer");
                    stdOut = process2.StandardOutput;
                    process2.WaitForExit(10000);
                    output = stdOut.ReadToEnd();
                    Program.ShowDebugMessage(output);
                    Thread.Sleep(1000);

                    Program.ShowDebugMessage("Stop Services");

                    // /y suppresses overwrite prompts and /s copies non-empty subdirectories. With
                    // C:\src and D:\dst this becomes /y /s "C:\src\Plugin\*.*" "D:\dst".
                    string param = @"/y /s ""{0}\Plugin\*.*"" ""{1}""";
                    param = string.Format(param, from.Replace("\"", string.Empty), to.Replace("\"", string.Empty));
                    Program.ShowDebugMessage("xcopy " + param);
                    var process = Program.CreateProcess("xcopy", param);
                    stdOut = process.StandardOutput;
                    // The copy gets up to 80 seconds before Main continues.
                    process.WaitForExit(80000);

                    Program.ShowDebugMessage("Copy files");

                    output = stdOut.ReadToEnd();
                    Program.ShowDebugMessage(output);

                    var process3 = Program.CreateProcess("net", "start DAQTestServer");
                    stdOut = process3.StandardOutput;
                    process3.WaitForExit(10000);
                    output = stdOut.ReadToEnd();
                    Program.ShowDebugMessage(output);
                    Thread.Sleep(1000);

                    var process4 = Program.CreateProcess("net", "start DAQTestFileServer");
                    stdOut = process4.StandardOutput;
                    process4.WaitForExit(10000);
                    output = stdOut.ReadToEnd();
                    Program.ShowDebugMessage(output);
                    Thread.Sleep(1000);

                    Program.ShowDebugMessage("Start Services");
                }
            }
            else
            {
                Console.WriteLine("Args is wrong!");
            }
        }

        /// <summary>
        /// Sends all progress and command output to the console.
        /// </summary>
        static void ShowDebugMessage(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Starts the command at once and returns it still running. Standard output is redirected,
        /// which requires UseShellExecute to be false, so callers read StandardOutput themselves.
        /// </summary>
        static Process CreateProcess(string cmd, string param)
        {
            var process = new Process();
            process.StartInfo = new ProcessStartInfo(cmd, param)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Verb = "runas"
            };

            process.Start();

            return process;
        }
    }
}
