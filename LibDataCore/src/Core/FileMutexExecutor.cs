using System;
using System.Threading;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Runs an action while holding a named mutex keyed by a data file's name, so that writers and
    /// readers of one file (test server, file server, client in local access) take turns.
    /// </summary>
    public static class FileMutexExecutor
    {
        private const string Prefix = "MelviRix.DataFile.";

        public static void MutexExec(string fileName, Action action)
        {
            // A mutex name may not contain a backslash; file names never do, paths might.
            string name = Prefix + (fileName ?? "").Replace('\\', '_').ToLowerInvariant();
            using (Mutex mutex = new Mutex(false, name))
            {
                bool owned = false;
                try
                {
                    try
                    {
                        owned = mutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                        // The former owner ended without releasing; the mutex is now ours.
                        owned = true;
                    }
                    action();
                }
                finally
                {
                    if (owned)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }
    }
}
