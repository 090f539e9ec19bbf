using System;
using System.Diagnostics;

namespace Tests.Shared
{
    static class Processes
    {
        /// <summary>
        /// True while the process of that pid runs. Mono still finds an exited child by its pid
        /// while a Process object of its starter lives, so a found process must also not have exited.
        /// </summary>
        public static bool IsRunning(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
