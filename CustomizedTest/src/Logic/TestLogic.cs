/*
 * Defines the settings used by the customized test. CustomizedTestSetting adds the oscilloscope
 * image file name to the report data once a test has finished. CustomizedManualTestSetting
 * inherits that behavior unchanged. Every constructor passes straight to its base.
 */
using System.IO;

using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    public class CustomizedTestSetting : TrendWaveStatisticTestSetting
    {
        public CustomizedTestSetting()
            : base()
        {
        }

        public CustomizedTestSetting(TestSetting setting)
            : base(setting)
        {
        }

        public CustomizedTestSetting(JToken initData, byte[] ext)
            : base(initData, ext)
        {
        }

        public override bool MakeReportData(string dataFolder, JToken token, SystemData sysData)
        {
            // The image name is added only when the status counts as finished and osci.png exists
            // in the data folder. Only the bare file name is written under the report key, not the
            // full path. The base report data is built in every case.
            if (TestRunnerStatusHelper.IsTestFinished(this.Setting.Status))
            {
                string wpngFilePath = Path.Combine(dataFolder, "osci.png");
                if (File.Exists(wpngFilePath))
                {
                    token["示波器图片"] = Path.GetFileName(wpngFilePath);
                }
            }
            return base.MakeReportData(dataFolder, token, sysData);
        }
    }

    public class CustomizedManualTestSetting : CustomizedTestSetting
    {
        public CustomizedManualTestSetting()
            : base()
        {
        }

        public CustomizedManualTestSetting(TestSetting setting)
            : base(setting)
        {
        }

        public CustomizedManualTestSetting(JToken initData, byte[] ext)
            : base(initData, ext)
        {
        }
    }
}
