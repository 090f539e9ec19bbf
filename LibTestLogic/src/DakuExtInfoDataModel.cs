namespace MelviRix.Test.Logic
{
    /// <summary>
    /// Extra information of a temperature-rise test kept as JSON in its setting's Ext04: the
    /// tester's employee ID, the stop condition ("Manual" or the referred criterion) and the
    /// instruments used ("comment|name," per device).
    /// </summary>
    public class DakuExtInfoDataModel
    {
        public string TesterEmployeeID { get; set; }
        public string StopCond { get; set; }
        public string InstrumentSetup { get; set; }
    }
}
