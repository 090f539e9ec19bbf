/*
 * Wraps a replaceable Variable for binding; notifications are raised only when a caller invokes
 * Changed.
 */
using System;
using System.ComponentModel;


namespace MelviRix.Math
{
    public class VariableViewItem:INotifyPropertyChanged
    {
        public Variable Value { get; set; }

        public VariableViewItem(Variable value)
        {
            this.Value=value;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

    }
}
