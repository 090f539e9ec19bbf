/*
 * Oscilloscope device preset for test data, using bulk-transfer acquisition at 100000 samples per
 * second, the same as the model's SampleRate.
 */
using System.Collections.Generic;

using MelviRix.Osci;
namespace TestDataBuilder
{
    /// <summary>測試用型號</summary>
    public class TestDevice : OsciDevice
    {
        public bool IsTest { get; private set; }

        TestDataBuilderDataModel TestDataSetting = TestDataBuilderDataModel.Instance;

        public TestDevice() 
        {
            IsTest = true;
            AcquisitionMode = AcquisitionModeType.BULK_TRANSFER_AQ;
            SampleRate = 100000;
            RecordTime = (long)CommonDevParams.RecordTime850;
            PreTrigger = 10;
            LogicType = MultiLogicType.None;
            // Channels starts empty, and SetInfoByDev reads dev.Channels[i] for each tag, so
            // channels must be added before this device is passed there.
            Channels = new List<OsciChannel>();
            NotAllowedChannels = new List<OsciChannel>();
        }

    }
}
