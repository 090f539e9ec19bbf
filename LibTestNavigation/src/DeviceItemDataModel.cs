/*
 * Tree leaf for one device. Its icon comes from the first merged resource dictionary: the normal
 * device image, or the abnormal one when the node is a DeviceSetting whose ValidTime is earlier
 * than the current local time. A matching reload refetches the device by ID, keeps the old node if
 * none comes back, and raises Name changed.
 */
using System;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    using System.Windows;
    using System.Windows.Media;

    public class DeviceItemDataModel : NavigationItemDataModel
    {
        public DeviceItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, false, 2052)
        {
        }

        public ImageSource NodeImage
        {
            get
            {
                DeviceSetting device = node as DeviceSetting;
                ImageSource img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["device_16"]).ImageSource;
                // For example, a ValidTime one hour ago gives the abnormal icon, while a node that
                // is not a DeviceSetting keeps the normal one.
                if (device != null && device.ValidTime < DateTime.Now)
                    img = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["device_abnormal_16"]).ImageSource;
                return img;
            }
        }

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                DeviceSetting dev = null;
                TestServiceExecutor.Execute((client) =>
                {
                    client.GetDevice(node.ID, out dev);
                });

                if (dev != null)
                    node = dev;

                OnPropertyChanged(nameof(Name));
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }
    }
}
