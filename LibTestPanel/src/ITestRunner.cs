/*
 * Contract for a test run that panels drive. It covers start, stop and cancel with ErrorCode
 * results, a status query with change and auto-start-next callbacks, and access to settings, data
 * and folders. Exports, statistics, range math and report data each have a matching Can… check.
 */
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;
using System;

namespace MelviRix.Test.Panel
{
    public interface ITestRunner
    {
        TestRunStatus GetStatus();
        
        /// <summary>
        /// A settable delegate property rather than an event, so assigning it replaces any earlier
        /// handler.
        /// </summary>
        EventHandler StatusChanged { get; set; }

        EventHandler AutoStartNext { get; set; }
        
        TestSetting GetTestSetting();

        DisplaySetting GetDispSetting();

        IDataProvider GetDataProvider();

        string GetDataFolder();

        ErrorCode Start();

        ErrorCode Stop();

        ErrorCode Cancel();

        void ExportBinary(string path);

        void ExportCSV(MelviRix.Test.Base.CSVExportSetting csvSetting);
        
        /// <summary>
        /// An empty path is the default when none is given.
        /// </summary>
        void ExportImage(string path = "");

        void MakeStatistic();

        void MakeReportData(JToken obj, SystemData sysData);

        bool CanMakeStatistic();

        bool CanExportCSV();

        bool CanExportBinary();
    
        void MakeRangeMath();
        bool CanMakeRangeMath();
        bool CanMakeReport();
    }
}
