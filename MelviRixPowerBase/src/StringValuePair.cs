/*
 * Pairs an integer value with the text shown for it; the constructor sets both.
 */
using System.ComponentModel;

namespace MelviRix.Power.Base
{
    public class StringValuePair : INotifyPropertyChanged
    {
        private int val;
        /// <summary>
        /// The setters only store. Neither property raises PropertyChanged, so a bound display
        /// won't refresh after a change unless OnPropertyChanged is called.
        /// </summary>
        public int DataValue
        {
            get
            {
                return val;
            }
            set
            {
                val = value;
            }
        }


        private string str;
        public string DisplayString
        {
            get
            {
                return str;
            }
            set
            {
                str = value;
            }
        }
        public StringValuePair(int dataValue, string displayString)
        {
            this.val = dataValue;
            this.str = displayString;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                //raising PropertyChanged event with the sender as this class object and latest value of MyProperty.
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
