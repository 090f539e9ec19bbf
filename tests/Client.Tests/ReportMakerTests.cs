using IxvoTro.Report;
using MelviRix.Test.Panel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Client.Tests
{
    /// <summary>The report maker a catalogue entry names (报表处理类), here a test plug-in's (012) in the process.</summary>
    public class ReportMakerTests
    {
        [Fact]
        public void CatalogueEntryNamingAPluginMakerGetsIt()
        {
            JToken project = JObject.Parse("{ \"报表处理类\": \"DORVOVIKReportMaker\", \"试验\": {} }");

            Assert.IsType<DORVOVIKReportMaker>(ReportMakerFactory.CreateReportMaker(project, TemplateKind.Report));
        }
    }
}
