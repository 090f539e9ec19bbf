/*
 * Links a device, by DevID, to one ChannelInfo and a reference count; the IDs start at -1 and the
 * channel at null.
 */
using MelviRix.Data.Core;

namespace MelviRix.Test.Base
{
	public class DeviceChannelSetting
	{
		public long ID { get; set; }
		public long DevID { get; set; }
		public int RefNum { get; set; }
		public MelviRix.Data.Core.ChannelInfo Channel { get; set; }

		public DeviceChannelSetting()
		{
			ID = -1;
			DevID = -1;
			RefNum = 0;
			Channel = null;
		}
	}
}
