/*
 * Stores the database backup options, with defaults set in the constructor and a Clone that copies
 * all four properties into a new instance.
 */
using System;

namespace MelviRix.Test.Base
{
	public class BackupSetting
	{
		public const int MaxDBBackupFileNum = 10;

		public string BackupFolder { get; set; }
		public bool AutoBackup { get; set; }
		public DateTime StartTime { get; set; }
		public short Interval { get; set; }

		public BackupSetting()
		{
			BackupFolder = "";
			AutoBackup = true;
			StartTime = DateTime.MinValue;
			Interval = 1;
		}

		/// <summary>
		/// The copy shares no mutable state, because string and DateTime values cannot be changed
		/// in place.
		/// </summary>
		public BackupSetting Clone()
		{
			return new BackupSetting { BackupFolder = BackupFolder, AutoBackup = AutoBackup, StartTime = StartTime, Interval = Interval };
		}
	}
}
