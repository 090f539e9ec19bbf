/*
 * Holds one access grant that ties a project and a user to an AccessType; a new instance starts
 * with UserID -1 and AccessType.None.
 */
using MelviRix.Data.Core;

namespace MelviRix.Test.Base
{
	public enum AccessType
	{
		None,

		DevChannels,

		DevSubChannels,

		BenchTerminals,

		Projects,

		Users,
	}

	public class AccessSetting
	{
		public long ID { get; set; }
		public long ProjectID { get; set; }
		public long UserID { get; set; }
		public AccessType AccessType { get; set; }

		public AccessSetting()
		{
			UserID = -1;
			AccessType = AccessType.None;
		}
	}
}
