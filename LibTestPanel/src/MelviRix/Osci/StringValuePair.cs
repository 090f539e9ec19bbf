/*
 * Pairs an integer value with a display label for list choices. Its setters raise no change event,
 * so code that edits a label afterwards must call OnPropertyChanged itself, as
 * UpdateRecordLengthDisplayLabel does.
 */
using System;
using System.ComponentModel;

namespace MelviRix.Osci
{
    public class StringValuePair : INotifyPropertyChanged
    {
        //----------------------------------------------------
        #region Member Variables
        private Int32 val;
        private string str;
        #endregion

        //----------------------------------------------------
        #region Properties
        public Int32 DataValue
        {
            get
            {
                return this.val;
            }
            set
            {
                this.val = value;
            }
        }

        public string DisplayString
        {
            get
            {
                return this.str;
            }
            // Assigning a label here doesn't notify bindings; follow it with
            // OnPropertyChanged("DisplayString").
            set
            {
                this.str = value;
            }
        }
        #endregion

        //----------------------------------------------------
        #region Constructor
        public StringValuePair(Int32 dataValue, string displayString)
        {
            this.val = dataValue;
            this.str = displayString;
        }
        #endregion

        #region  INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
