using System;
using System.Linq;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversB.Tests
{
    /// <summary>Loading runs in an EntryDomain, beside bin/.../Drivers/.</summary>
    public class LoadingTests
    {
        [Fact]
        public void LoadDriversAdmitsEveryDriverOfTheseFolders()
        {
            EntryDomain.Run(LoadWithTheTrialProductInfo);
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
