/*
 * Serializes one channel's sensor type and its correction points to bytes and reads them back.
 * GetSettingBytes writes version 0, the channel number, the string, a count and three floats for
 * each CorrectInfo. ParseSetting reads the fields in the same order, so the two methods must
 * change together.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace MelviRix.Test.Base
{
	public class DeviceChannelExtSetting
	{
		public int ChNo { get; set; }
		public string SensorType { get; set; }
		public ObservableCollection<CorrectInfo> Corrections { get; set; }

		public DeviceChannelExtSetting()
		{
			ChNo = 0;
			SensorType = "";
			Corrections = new ObservableCollection<CorrectInfo>();
		}

		public byte[] GetSettingBytes()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			// Writing 0 emits a four-byte int, which ParseSetting reads back with ReadInt32.
			bw.Write(0);	// version
			bw.Write(ChNo);
			// BinaryWriter writes the string with a length prefix, and ReadString depends on that
			// prefix.
			bw.Write(SensorType);
			bw.Write(Corrections.Count);
			for (int k = 0; k < Corrections.Count; k++)
			{
				bw.Write(Corrections[k].OriginValue);
				bw.Write(Corrections[k].InstrumentCorrection);
				bw.Write(Corrections[k].TCCorrection);
			}

			// MemoryStream.ToArray still works after Close, so the written bytes are returned.
			ms.Close();
			return ms.ToArray();
		}

		public static DeviceChannelExtSetting ParseSetting(byte[] data)
		{
			DeviceChannelExtSetting setting = new DeviceChannelExtSetting();
			BinaryReader br = new BinaryReader(new MemoryStream(data));

			int version = br.ReadInt32();
			// Any other version leaves the defaults in place: channel 0, an empty sensor type and
			// no corrections.
			if (version == 0)
			{
				setting.ChNo = br.ReadInt32();
				setting.SensorType = br.ReadString();
				setting.Corrections.Clear();
				int correctCount = br.ReadInt32();
				for (int k = 0; k < correctCount; k++)
				{
					CorrectInfo correct = new CorrectInfo();
					correct.OriginValue = br.ReadSingle();
					correct.InstrumentCorrection = br.ReadSingle();
					correct.TCCorrection = br.ReadSingle();
					setting.Corrections.Add(correct);
				}
			}
			return setting;
		}
	}

	public class CorrectInfo
	{
		public float OriginValue { get; set; }
		public float InstrumentCorrection { get; set; }
		public float TCCorrection { get; set; }

		public CorrectInfo()
		{
			OriginValue = 0;
			InstrumentCorrection = 0;
			TCCorrection = 0;
		}
	}
}
