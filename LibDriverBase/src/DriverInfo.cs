/*
 * Describes one registered driver as LoadDrivers fills it; every property defaults to a non-null
 * value except Type, which stays null until set.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Driver
{
	public class DriverInfo
	{
		public string Name { get; set; }
		public Type Type { get; set; }
		public List<string> SupportedDeviceTypeList { get; set; }
		public List<UInt16> SupportedDevicePortNoList { get; set; }
		public string Url { get; set; }

		public DriverInfo()
		{
			Name = "";
			Type = null;
			SupportedDeviceTypeList = new List<string>();
			SupportedDevicePortNoList = new List<UInt16>();
			Url = "";
		}
	}
}
