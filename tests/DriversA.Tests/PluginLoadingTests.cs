using System;
using MelviRix.Driver;
using Xunit;

namespace DriversA.Tests
{
    /// <summary>
    /// DriverHelper looks for Drivers\ beside the entry assembly, and xunit's test domain has none,
    /// so the loading runs in a domain that first executes this assembly (bin/.../DriversA.Tests.exe,
    /// beside bin/.../Drivers/*.dll; not shadow-copied, see xunit.runner.json), as DAQTestServer.exe
    /// is the entry assembly in the server.
    /// </summary>
    public class PluginLoadingTests
    {
        /// <summary>The entry point the driver domain executes; it has nothing to do.</summary>
        static void Main()
        {
        }

        [Fact]
        public void LoadDriversAdmitsEveryPluginUnderTheTrialProductInfo()
        {
            AppDomain domain = AppDomain.CreateDomain("DriverHost", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.ExecuteAssembly(typeof(PluginLoadingTests).Assembly.Location);
                var loader = (Loader)domain.CreateInstanceAndUnwrap(typeof(Loader).Assembly.FullName, typeof(Loader).FullName);
                string[] loaded = loader.Load();
                Assert.Equal(new[] { "DAQSTATION", "EECPowerSupplyAC", "GL840", "ITECHPowerSupplyAC",
                    "ITECHPowerSupplyDC", "LR8450", "MW100", "SMARTDAC" }, loaded);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public class Loader : MarshalByRefObject
        {
            /// <summary>Loads Drivers\ as the server does, with its trial ProductInfo (DESIGN.md): zero bytes up to id 40055.</summary>
            public string[] Load()
            {
                DriverHelper.Setup("", new byte[55]);
                DriverHelper.LoadDrivers();
                var names = new System.Collections.Generic.List<string>(DriverHelper.DriverDict.Keys);
                names.Sort(StringComparer.Ordinal);
                return names.ToArray();
            }
        }
    }
}
