/*
 * Plain field bag for one CSV export request; its defaults write a file header, skip no data and
 * use a step of one.
 */
namespace MelviRix.Test.Base
{
	public class CSVExportSetting
	{
		public string exportPath;
		public bool exportFileHeader;
		public bool exportAlarm;
		public bool isCursorData;
		public int skipDataNum;
		public int stepDataNum;
		public bool silent;
		public bool finished;

		public CSVExportSetting()
		{
			exportPath = "";
			exportFileHeader = true;
			exportAlarm = false;
			isCursorData = false;
			skipDataNum = 0;
			stepDataNum = 1;
			silent = false;
			finished = false;
		}
	}
}
