using IxvoTro;
using Xunit;

namespace Client.Tests
{
    /// <summary>The command line the web gateway starts the client with (App.OnStartup parses it).</summary>
    public class CommandLineTests
    {
        [Fact]
        public void GatewayExportCommandLineGivesActionFilesAndDevices()
        {
            // As 017 formats it, after Windows has split the line and removed the quotes.
            AppCmdLine.ParseCommandLine(new[] { "/ACTION=ExportCSV", @"/SRC=D:\data\T1\test.dat", @"/DST=D:\out\T1.csv", "/DEV=3|DL850,7|GL840" });

            Assert.Equal(AppAction.ExportCSV, AppCmdLine.action);
            Assert.Equal(@"D:\data\T1\test.dat", AppCmdLine.srcFilePath);
            Assert.Equal(@"D:\out\T1.csv", AppCmdLine.dstFilePath);
            Assert.Equal("3|DL850,7|GL840", AppCmdLine.devInfo);
        }

        [Fact]
        public void UnknownOrMissingActionStartsTheClientNormally()
        {
            AppCmdLine.ParseCommandLine(new[] { "/action=makereport", "/SRC=a", "/DST=b" });
            Assert.Equal(AppAction.MakeReport, AppCmdLine.action);

            // A new start forgets the earlier values; an unknown action and a value-less switch give nothing.
            AppCmdLine.ParseCommandLine(new[] { "/ACTION=Print", "/SRC", "/DST=b" });
            Assert.Equal(AppAction.None, AppCmdLine.action);
            Assert.Equal("", AppCmdLine.srcFilePath);
            Assert.Equal("", AppCmdLine.devInfo);

            AppCmdLine.ParseCommandLine(new string[0]);
            Assert.Equal(AppAction.None, AppCmdLine.action);
            Assert.Equal("", AppCmdLine.dstFilePath);
        }
    }
}
