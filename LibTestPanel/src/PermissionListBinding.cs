/*
 * Holds one row of the role panel's permission list: the text shown, the Permit stored when the
 * row is chosen, and whether its box is ticked.
 */
using MelviRix.Test.Base;
using System.ComponentModel;

namespace MelviRix.Test.Panel
{
    public class PermissionListBinding : INotifyPropertyChanged
    {
        public string DispName { get; set; }
        public Permit PermissionForStore { get; set; }

        public bool IsSelected { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
    }
}
