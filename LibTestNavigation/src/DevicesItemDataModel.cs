/*
 * Folder of devices. It runs the directory loader first, then fetches the full device list from
 * the test service and appends each device as a device leaf after the directory children.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class DevicesItemDataModel : DirectoryItemDataModel
    {
        public DevicesItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            ObservableCollection<DeviceSetting> deviceList = null;
            TestServiceExecutor.Execute((client) =>
            {
                client.GetDeviceList(out deviceList);
            });

            // The list is set only by the service call, so if the call leaves it null, no devices
            // are added.
            if (deviceList != null && deviceList.Count > 0)
            {
                childNodes.AddRange(deviceList);
                foreach (Node device in deviceList)
                {
                    children.Add(new DeviceItemDataModel(device, this));
                }
            }
        }
    }
}
