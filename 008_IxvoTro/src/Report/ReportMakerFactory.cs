using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;

namespace IxvoTro.Report
{
    /// <summary>
    /// Makes the report maker for a catalogue entry of the test catalogue (DAQTest.json): a
    /// project entry (it lists its tests under "试验") gets a project report, a test entry a test
    /// report, each from the templates of the given kind.
    /// </summary>
    public static class ReportMakerFactory
    {
        public static ReportMakerBase CreateReportMaker(JToken catalogueEntry, TemplateKind tempKind)
        {
            if (catalogueEntry == null)
                return null;

            if (catalogueEntry["试验"] != null)
                return new ProjectReportMaker(tempKind);

            return new TestReportMaker(tempKind);
        }
    }
}
