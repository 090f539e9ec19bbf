/*
 * Packs the per-channel extension settings into one byte block: version 0, the channel count, then
 * each channel's bytes preceded by their length. ParseSetting reverses this and hands each
 * length-delimited slice to DeviceChannelExtSetting.ParseSetting.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace MelviRix.Test.Base
{
	public class DeviceExtSetting
	{
		public ObservableCollection<DeviceChannelExtSetting> Channels { get; set; }

		public DeviceExtSetting()
		{
			Channels = new ObservableCollection<DeviceChannelExtSetting>();
		}

		public byte[] GetSettingBytes()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(0);	// version 1: 0
			bw.Write(Channels.Count);
			for (int i = 0; i < Channels.Count; i++)
			{
				byte[] childSetting = Channels[i].GetSettingBytes();
				// The length prefix lets the reader cut out each channel without knowing its inner
				// layout.
				bw.Write(childSetting.Length);
				bw.Write(childSetting);
			}

			ms.Close();
			return ms.ToArray();
		}
		public static DeviceExtSetting ParseSetting(byte[] data)
		{
			DeviceExtSetting setting = new DeviceExtSetting();

			// Null or empty data, or an unknown version, yields an empty channel list.
			if (data != null && data.Length != 0)
			{
				BinaryReader br = new BinaryReader(new MemoryStream(data));
				int version = br.ReadInt32();
				if (version == 0)
				{
					setting.Channels.Clear();
					int chNum = br.ReadInt32();
					for (int i = 0; i < chNum; i++)
					{
						int chSettingLen = br.ReadInt32();
						DeviceChannelExtSetting chSetting = DeviceChannelExtSetting.ParseSetting(br.ReadBytes(chSettingLen));
						setting.Channels.Add(chSetting);
					}
				}
			}
			
			return setting;
		}
	}
}
