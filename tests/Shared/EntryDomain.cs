using System;

namespace Tests.Shared
{
    /// <summary>
    /// DriverHelper.LoadDrivers looks for Drivers\ beside the entry assembly, and xunit's test
    /// domain has none. So a test runs its body in a domain that first executes the test assembly
    /// (bin/.../X.Tests.exe, beside bin/.../Drivers/; not shadow-copied, see xunit.runner.json),
    /// which makes it the entry assembly there, as DAQTestServer.exe is in the server; each such
    /// domain also has its own statics (driver list, engine task limit and clock).
    /// </summary>
    static class EntryDomain
    {
        /// <summary>The entry point the domains execute; it has nothing to do.</summary>
        static void Main()
        {
        }

        /// <summary>
        /// Mono's CreateDomain, called from a domain other than the default one (xunit's), is not
        /// safe from two threads at once: test classes running in parallel made one fail with a
        /// NullReferenceException in ObjRef.get_ServerType. So domains are made one at a time.
        /// </summary>
        static readonly object creating = new object();

        public static void Run(CrossAppDomainDelegate body)
        {
            AppDomain domain;
            lock (creating)
            {
                domain = AppDomain.CreateDomain("EntryDomain", null, AppDomain.CurrentDomain.SetupInformation);
            }
            try
            {
                domain.ExecuteAssembly(typeof(EntryDomain).Assembly.Location);
                RunIn(domain, body);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Runs body in a domain made like Run's (its entry assembly executed).</summary>
        public static void RunIn(AppDomain domain, CrossAppDomainDelegate body)
        {
            domain.DoCallBack(new Call { Body = body }.Run);
        }

        /// <summary>xunit's assertion exceptions cannot cross domains; their text can.</summary>
        [Serializable]
        class Call
        {
            public CrossAppDomainDelegate Body;

            public void Run()
            {
                try
                {
                    Body();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.ToString());
                }
            }
        }
    }
}
