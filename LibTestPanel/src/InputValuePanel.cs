/*
 * Edits one number exposed as OutputValue. On load, the control becomes its own DataContext, then
 * focuses the text box and selects all of its text. Each assignment to OutputValue is clamped into
 * MinValue..MaxValue before PropertyChanged is raised.
 */
using MelviRix.Test.Panel.Common;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Interaction logic for InputValuePanel.xaml
    /// </summary>
    public partial class InputValuePanel : UserControl, INotifyPropertyChanged
    {
        public InputValuePanel()
        {
            InitializeComponent();


        }


        private double outputValue;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;
            tbOuputValue.Focus();
            tbOuputValue.Select(0, tbOuputValue.Text.Length);
        }

        public double OutputValue
        {
            get
            {
                return outputValue;
            }
            set
            {
                // With MinValue 0 and MaxValue 10, setting 12 stores 10 and setting -3 stores 0.
                // MaxValue is checked first, so if MinValue exceeds MaxValue, a large value ends
                // up at MaxValue.
                if(value>this.MaxValue)
                {
                    outputValue = MaxValue;
                }
                else if(value<this.MinValue)
                {
                    outputValue = MinValue;
                }
                else
                {
                    outputValue = value;
                }

                // This is raised even when the stored value is unchanged, so a binding re-reads
                // the clamped value rather than keeping what was typed.
                this.OnPropertyChanged("OutputValue");


            }
        }
        /// <summary>
        /// Both bounds default to 0, so every value clamps to 0 until they are set. Changing a
        /// bound does not re-clamp the current value.
        /// </summary>
        public double MinValue { get; set; }
        public double MaxValue { get; set; }


        #region INotifyPropertyChanged Members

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
