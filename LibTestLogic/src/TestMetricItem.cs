using System.Collections.Generic;
using System.ComponentModel;
using MelviRix.Test.Logic.CustomFormula;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// One metric row of a test: the measured value, its check formula and the verdict. Grids bind
    /// to it, so every property raises PropertyChanged.
    /// </summary>
    public partial class TestMetricItem : INotifyPropertyChanged
    {
        private string name = "";
        private string comment = "";
        private string unit = "";
        private short deciPos;
        private string measureValue = "";
        private string testLevel = "";
        private string testFormula = "";
        private string testResult = "";
        private bool isEnabled = true;
        private IFormula testCheckCondition;
        private List<string> formulaParamNames = new List<string>();

        public string Name { get { return name; } set { name = value; OnPropertyChanged("Name"); } }
        public string Comment { get { return comment; } set { comment = value; OnPropertyChanged("Comment"); } }
        public string Unit { get { return unit; } set { unit = value; OnPropertyChanged("Unit"); } }
        public short DeciPos { get { return deciPos; } set { deciPos = value; OnPropertyChanged("DeciPos"); } }
        public string MeasureValue { get { return measureValue; } set { measureValue = value; OnPropertyChanged("MeasureValue"); } }
        public string TestLevel { get { return testLevel; } set { testLevel = value; OnPropertyChanged("TestLevel"); } }
        public string TestFormula { get { return testFormula; } set { testFormula = value; OnPropertyChanged("TestFormula"); } }
        public string TestResult { get { return testResult; } set { testResult = value; OnPropertyChanged("TestResult"); } }
        public bool IsEnabled { get { return isEnabled; } set { isEnabled = value; OnPropertyChanged("IsEnabled"); } }
        /// <summary>Names of the test parameters whose values fill the formula's paramList, in order.</summary>
        public List<string> FormulaParamNames { get { return formulaParamNames; } set { formulaParamNames = value; OnPropertyChanged("FormulaParamNames"); } }
        public IFormula TestCheckCondition { get { return testCheckCondition; } set { testCheckCondition = value; OnPropertyChanged("TestCheckCondition"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>One named input parameter of a test (name, value text and unit).</summary>
    public partial class TestParamItem : INotifyPropertyChanged
    {
        private string paramName = "";
        private string paramValue = "";
        private string paramUnit = "";

        public string ParamName { get { return paramName; } set { paramName = value; OnPropertyChanged("ParamName"); } }
        public string ParamValue { get { return paramValue; } set { paramValue = value; OnPropertyChanged("ParamValue"); } }
        public string ParamUnit { get { return paramUnit; } set { paramUnit = value; OnPropertyChanged("ParamUnit"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
