using System;
using System.Linq;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;

namespace IxvoTro.Report
{
    /// <summary>
    /// Makes the report maker for a catalogue entry of the test catalogue (DAQTest.json): the class
    /// its "报表处理类" names (the key 034's TestTypeData writes), a MelviRix.Test.Panel maker from 036
    /// or from a test plug-in loaded from Panels\ (012's DORVOVIKReportMaker); without that key a
    /// project entry (it lists its tests under "试验") gets a project report, a test entry a test
    /// report, each from the templates of the given kind.
    /// </summary>
    public static class ReportMakerFactory
    {
        public static ReportMakerBase CreateReportMaker(JToken catalogueEntry, TemplateKind tempKind)
        {
            if (catalogueEntry == null)
                return null;

            string makerName = (string)catalogueEntry["报表处理类"];
            Type makerType = string.IsNullOrEmpty(makerName) ? null : AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .Select(a => a.GetType(typeof(ReportMakerBase).Namespace + "." + makerName)).FirstOrDefault(t => t != null);
            if (makerType != null && typeof(ReportMakerBase).IsAssignableFrom(makerType))
                return (ReportMakerBase)Activator.CreateInstance(makerType, tempKind);

            if (catalogueEntry["试验"] != null)
                return new ProjectReportMaker(tempKind);

            return new TestReportMaker(tempKind);
        }
    }
}
