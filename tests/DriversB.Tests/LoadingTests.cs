using System;
using System.Linq;
using MelviRix.Driver;
using Xunit;

namespace DriversB.Tests
{
    /// <summary>
    /// DriverHelper looks for Drivers\ beside the entry assembly, and xunit's test domain has none.
    /// So the loading test runs in a domain that first executes this assembly
    /// (bin/.../DriversB.Tests.exe, beside bin/.../Drivers/), which makes it the entry assembly
    /// there, as DAQTestServer.exe is in the server.
    /// </summary>
    public class LoadingTests
    {
        /// <summary>The entry point the driver domain executes; it has nothing to do.</summary>
        static void Main()
        {
        }

        [Fact]
        public void LoadDriversAdmitsEveryDriverOfTheseFolders()
        {
            AppDomain domain = AppDomain.CreateDomain("DriverHost", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.ExecuteAssembly(typeof(LoadingTests).Assembly.Location);
                domain.DoCallBack(LoadWithTheTrialProductInfo);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void LoadWithTheTrialProductInfo()
        {
            // The server's trial product info (DESIGN.md): zero bytes for every driver id up to 40055.
            DriverHelper.Setup("", new byte[55]);
            DriverHelper.LoadDrivers();
            var names = DriverHelper.DriverDict.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            string expected = "ARx E5080B EECPowerSupplyMode ITECHElectronicLoadCH ITECHElectronicLoadDC ITECHElectronicLoadMode Keysight WT";
            // xunit's assertion exceptions cannot cross domains; this text can.
            if (string.Join(" ", names) != expected)
            {
                throw new Exception("Loaded: " + string.Join(" ", names));
            }
        }
    }
}
