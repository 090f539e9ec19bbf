// Stand-in for the schema resources that Mono's System.Data.Entity.dll lacks (the EDM, SSDL and MSL
// XSDs and the provider manifest schema under "System.Data.Resources.*", which .NET Framework's copy
// embeds). Without them the first ConfigdataEntities throws a NullReferenceException while Entity
// Framework reads its own schemas. EntityFramework.dll (NuGet EntityFramework 6.4.4) embeds the same
// resources under the same names, so the host's missing ones are answered from it. On .NET Framework
// the resources are found and this handler is never asked.
using System;
using System.Reflection;

namespace MelviRix.Test.DBAccess
{
    public partial class ConfigdataEntities
    {
        static ConfigdataEntities()
        {
            AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
        }

        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name != null && args.Name.StartsWith("System.Data.Resources.", StringComparison.Ordinal))
            {
                return typeof(System.Data.Entity.DbContext).Assembly;
            }
            return null;
        }
    }
}
