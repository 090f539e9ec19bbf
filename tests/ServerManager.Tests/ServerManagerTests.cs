using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using Xunit;
using ZentaNexServerManager;

namespace ServerManager.Tests
{
    /// <summary>
    /// One ManagerFixture, and so one real server, is shared by every test here. Each test
    /// therefore first puts the server into the state it needs rather than relying on test order.
    /// </summary>
    public class ServerManagerTests : IClassFixture<ManagerFixture>
    {
        private readonly ManagerFixture server;

        public ServerManagerTests(ManagerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Gives Name, Description and State for each row. A cell holding a non-string value throws
        /// on the cast.
        /// </summary>
        private static string[][] Rows(DataGridView grid)
        {
            return grid.Rows.Cast<DataGridViewRow>()
                .Select(r => new[] { (string)r.Cells[0].Value, (string)r.Cells[1].Value, (string)r.Cells[2].Value })
                .ToArray();
        }

        private static void Select(DataGridView grid, string service)
        {
            // Setting CurrentCell selects the row as a click would; the tests then read the Start
            // and Stop buttons for it. Single fails if the service is missing or listed twice.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == service).Cells[0];
        }

        private static string State(DataGridView grid, string service)
        {
            return Rows(grid).Single(r => r[0] == service)[2];
        }

        private static Button Button(Form wnd, string name)
        {
            // The true argument searches nested controls too; Single fails if the name is missing
            // or duplicated.
            return (Button)wnd.Controls.Find(name, true).Single();
        }

        [Fact]
        public void Load_ListsConfiguredServicesWithStates_SkipsAppTitleAndLanguage()
        {
            // The server is started here, whatever an earlier test left behind.
            server.StartServer();
            ManagerFixture.OnMainWnd((wnd, grid) =>
            {
                Assert.Equal("Server Manager under test", wnd.Text);
                Assert.Equal(new[] { "Name", "Description", "State" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                // Only service entries become rows. The title appears as the window text and no
                // row stands for the language setting.
                Assert.Equal(new[]
                {
                    new[] { "DAQTestServer", "Test server", "Not installed" },
                    new[] { "DAQTestFileServer", "Data file server", "Running" },
                    new[] { "DAQTestWebServer", "Web gateway", "Not installed" },
                }, Rows(grid));
            });
        }

        [Fact]
        public void Stop_StopsTheRunningService()
        {
            server.StartServer();
            ManagerFixture.OnMainWnd((wnd, grid) =>
            {
                Select(grid, "DAQTestFileServer");
                // Start is disabled while the selected service runs.
                Assert.False(Button(wnd, "btnStart").Enabled);
                Button(wnd, "btnStop").PerformClick();
                Assert.Equal("Stopped", State(grid, "DAQTestFileServer"));
                Assert.True(Button(wnd, "btnStart").Enabled);
            });
            // The click reached the real service: its process is gone and its port no longer
            // listens, not just the grid cell.
            Assert.Null(server.Pid());
            Assert.False(server.IsListening());
        }

        [Fact]
        public void Start_StartsTheStoppedServiceAgain()
        {
            // Stopped first, so the click below has something to start.
            server.StopServer();
            ManagerFixture.OnMainWnd((wnd, grid) =>
            {
                Assert.Equal("Stopped", State(grid, "DAQTestFileServer"));
                Select(grid, "DAQTestFileServer");
                Button(wnd, "btnStart").PerformClick();
                Assert.Equal("Running", State(grid, "DAQTestFileServer"));
                Assert.True(Button(wnd, "btnStop").Enabled);
            });
            Assert.NotNull(server.Pid());
        }

        [Theory]
        [InlineData(ServiceControllerStatus.Running, ServiceState.Running)]
        [InlineData(ServiceControllerStatus.Stopped, ServiceState.Stopped)]
        public void ConvertToState_OnlyRunningIsRunning(ServiceControllerStatus status, ServiceState expected)
        {
            Assert.Equal(expected, ServiceInfo.ConvertToState(status));
        }
    }
}
