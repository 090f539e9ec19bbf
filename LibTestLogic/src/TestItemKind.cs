namespace MelviRix.Test.Logic
{
    /// <summary>
    /// The kind of a metric row. The client copies a bench's measured values into its other tests'
    /// parameters by name and kind (MainWindow.UpdateProjectTestParam); rows that set no kind match
    /// by name alone.
    /// </summary>
    public partial class TestMetricItem
    {
        private string itemType = "";

        public string ItemType { get { return itemType; } set { itemType = value; OnPropertyChanged("ItemType"); } }
    }

    /// <summary>The kind of a parameter row, matched against TestMetricItem.ItemType.</summary>
    public partial class TestParamItem
    {
        private string paramType = "";

        public string ParamType { get { return paramType; } set { paramType = value; OnPropertyChanged("ParamType"); } }
    }
}
