using MelviRix.Test.Logic;
using MelviRix.Test.Panel;
using MelviRix.Test.Script;
using MelviRix.Data.Core;
using MelviRix.Log;
using System.Collections.Concurrent;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Drives an automatic DORVOVIK test: initialized with its panels and setting, given a data
    /// provider, then started, stopped and updated.
    /// </summary>
    public interface ITestExecutor
    {
        void Initialize(WorkPanelDORVOVIKAutoTestRunner runnerPanel, DORVOVIKPanel dorvovikPanel, DORVOVIKAutoTestSetting setting);
        void Setup(IDataProvider dataProvider, DisplaySetting displaySetting);
        void Start();
        void Stop();
        /// <summary>
        /// flush defaults to true.
        /// </summary>
        bool UpdateData(bool flush = true);
        void SetStatus(TestStatus sts);
    }

    public enum TestStatus
    {
        Created,
        Running,
        Finished
    }
    
}
