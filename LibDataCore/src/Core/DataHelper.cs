namespace MelviRix.Data.Core
{
    /// <summary>Sizes shared by display settings and their users.</summary>
    public static class DataHelper
    {
        /// <summary>Wave slots per display group; the client and the file server set 100.</summary>
        public static int NUM_WavePerGroup = 100;
    }

    /// <summary>Text shown instead of a value whose status is not valid.</summary>
    public static class DataStatusHelper
    {
        public static string GetStatusLabel(DataStatus status)
        {
            switch (status)
            {
                case DataStatus.DataValid: return "";
                case DataStatus.DataInvalid: return "Error";
                case DataStatus.DataOverMax: return "+Over";
                case DataStatus.DataOverMin: return "-Over";
                case DataStatus.DataNaN: return "NaN";
                case DataStatus.Burnt_Out: return "Burnout";
                case DataStatus.NoData: return "NoData";
                default: return "Error";
            }
        }
    }
}
