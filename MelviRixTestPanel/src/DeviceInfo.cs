/*
 * Wraps a DeviceSetting for display, giving a status text from its reference count and a type name
 * from its numeric type code and address; SetRefNum writes straight into the wrapped node, so
 * DeviceStatus follows it.
 */
using System.ComponentModel;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public class DeviceInfo : INotifyPropertyChanged
    {
        private static string strUsed = "Used";
        private static string strUnused = "Idle";
        public DeviceSetting Node { get; set; }
        

        /// <summary>
        /// Used when Node.RefNum is above zero; zero or negative counts give Idle.
        /// </summary>
        public string DeviceStatus
        {
            get
            {
                string australia= strUnused;
                if (Node.RefNum > 0)
                {
                    australia = strUsed;
                }
                return australia;
            }
        }

        public string DeviceType
        {
            get
            {
                int value = 0;
                // A type string that does not parse leaves value at 0, so "abc" is looked up as
                // type 0 together with the node's address.
                int.TryParse(Node.DeviceType, out value);
                return DeviceHelper.GetDeviceTypeName(value, Node.Address);
            }
        }

        public bool CommError { get; set; }

        public DeviceInfo(DeviceSetting node)
        {
            Node = node;
        }


        public void SetRefNum(int refNum)
        {
            Node.RefNum = refNum;
        }

        #region INotifyPropertyChanged 成员
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
