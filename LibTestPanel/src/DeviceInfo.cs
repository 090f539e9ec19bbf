/*
 * Wraps one DeviceSetting as a grid row that shows whether the device is in use and by which
 * testers, its type name and an icon. The status words load once, in the static constructor, from
 * the panel's resources. SetRefInfo stores a reference count on the node and a list of users, then
 * raises a change notice for DeviceStatus so bound views read it again.
 */
using MelviRix.Test.Base;
using System;
using System.Resources;
using System.Windows;
using System.Windows.Media;

namespace MelviRix.Test.Panel
{
    public class DeviceInfo : System.ComponentModel.INotifyPropertyChanged
    {
        private IServerDataModel serverDataModel;
        public DeviceSetting Node { get; set; }

        /// <summary>
        /// Comma-joined tester names set by SetRefInfo; when it is empty the status has no list in
        /// parentheses.
        /// </summary>
        private string strRefUserList = "";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        public DeviceInfo(DeviceSetting node, IServerDataModel serverDataModel)
        {
            Node = node;
            this.serverDataModel = serverDataModel;
        }

        public void SetRefInfo(int refNum, string refUserList)
        {
            Node.RefNum = refNum;
            strRefUserList = refUserList;
            // Only DeviceStatus is announced, so bindings are not told to read DeviceType or
            // NodeImage again.
            OnPropertyChanged("DeviceStatus");
        }

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        static string strUsed;
        static string strUnused;
        static DeviceInfo()
        {
            ResourceManager resManager = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            strUsed = resManager.GetString("IDS_Used");
            strUnused = resManager.GetString("IDS_Unused");
        }
        
        public string DeviceStatus
        {
            get
            {
                string status = strUnused;

                // Example: RefNum 0 gives the unused text; RefNum 2 with list "A,B" gives the used
                // text followed by "(A,B)"; RefNum 2 with an empty list gives the used text alone.
                if (Node.RefNum > 0)
                {
                    if (!string.IsNullOrEmpty(strRefUserList))
                        status = string.Format("{0}({1})", strUsed, strRefUserList);
                    else
                        status = strUsed;
                }

                return status;
            }
        }        
        public string DeviceType
        {
            get
            {
                int deviceType = 0;
                // TryParse leaves 0 on a non-numeric value, so "12" passes 12 and "abc" passes 0
                // to the helper along with the address.
                int.TryParse(Node.DeviceType, out deviceType);

                return DeviceHelper.GetDeviceTypeName(deviceType, Node.Address);
            }
        }
        public ImageSource NodeImage
        {
            get
            {
                // Both icons are ImageBrush entries in the application's first merged resource
                // dictionary; a device whose ValidTime has already passed gets the abnormal icon.
                ImageSource image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["device_16"]).ImageSource;
                if (Node != null)
                    if (Node.ValidTime < System.DateTime.Now)
                        image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["device_abnormal_16"]).ImageSource;

                return image;
            }
        }
    }
}
