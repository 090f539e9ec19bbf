/*
 * Numeric input panel that binds to itself and clamps OutputValue into the MinValue to MaxValue
 * range, raising PropertyChanged on every set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    public partial class InputValuePanel : UserControl, INotifyPropertyChanged
    {
        private double outputValue;
        public double OutputValue
        {
            get { return this.outputValue; }
            set
            {
                // Clamping uses the bounds in force at the time of the set, so MinValue and
                // MaxValue must be assigned before OutputValue. With min 0 and max 10, setting 15
                // stores 10 and setting -3 stores 0; with both bounds left at 0, every value
                // except NaN becomes 0.
                if (value > this.MaxValue)
                {
                    this.outputValue = this.MaxValue;
                }
                else if (value < this.MinValue)
                {
                    this.outputValue = this.MinValue;
                }
                else
                {
                    this.outputValue = value;
                }
                // Raised even when the value was clamped or did not change, so a bound view
                // receives the stored value.
                OnPropertyChanged("OutputValue");
            }
        }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }

        public InputValuePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The DataContext is set to the control itself on Load, then the text box gets focus with
        /// all of its text selected.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;
            this.tbOuputValue.Focus();
            this.tbOuputValue.Select(0, this.tbOuputValue.Text.Length);
        }

        #region INotifyPropertyChanged 成员

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
