namespace MelviRix.Data.Core
{
    /// <summary>A monitor page that shows a provider's data by a display setting.</summary>
    public interface IMonitor
    {
        void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo);
        void Start();
        void Stop();
        void UpdateData(bool flush = true);
        void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true);
        void UpdateCursor(long cursorA, long cursorB);
    }
}
