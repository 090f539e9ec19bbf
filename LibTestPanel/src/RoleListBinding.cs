/*
 * Holds one row of a role list: the text shown, the Role to store when saved, whether it is
 * checked, and a Status string that UserRoleControlTemplateSelector compares with "0" and "1" to
 * choose the row's template.
 */
using System.ComponentModel;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public class RoleListBinding : INotifyPropertyChanged
    {
        public string DispName { get; set; }
        public Role RoleForStore { get; set; }
        public bool IsSelected { get; set; }
        public string Status { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
    }
}
