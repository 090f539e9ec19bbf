using System;
using MelviRix.Driver;
using Tests.Shared;
using Xunit;

namespace DriversA.Tests
{
    /// <summary>Loading runs in an EntryDomain, beside bin/.../Drivers/*.dll.</summary>
    public class PluginLoadingTests
    {
        [Fact]
        public void LoadDriversAdmitsEveryPluginUnderTheTrialProductInfo()
        {
            EntryDomain.Run(Load);
        }

        /// <summary>Loads Drivers\ as the server does, with its trial ProductInfo (DESIGN.md): zero bytes up to id 40055.</summary>
        static void Load()
        {
            DriverHelper.Setup("", new byte[55]);
            DriverHelper.LoadDrivers();
            var names = new System.Collections.Generic.List<string>(DriverHelper.DriverDict.Keys);
            names.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { "DAQSTATION", "EECPowerSupplyAC", "GL840", "ITECHPowerSupplyAC",
                "ITECHPowerSupplyDC", "LR8450", "MW100", "SMARTDAC" }, names);
        }
    }
}
