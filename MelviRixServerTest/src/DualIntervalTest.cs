using System;
using System.IO;

using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Data.Provider;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;


namespace MelviRix.Server.Test
{
	/// <summary>
	/// Dual-interval test (055 DualIntervalTestSetting, 036's dual runner): the channels are recorded
	/// as RecoverableTest records them and a second time at DualInterval, taken in whole test
	/// intervals (at least one): every dualStep-th scan of the data file goes into the dual file
	/// (MakeDualTrendDataFileName under \temp\ while the test runs, MakeDualTrendDataFilePath at the
	/// end), numbered from 0 at the data file's first scan. The dual file is begun from the data file
	/// with the run's first scans, so a recovered run's dual file holds the interrupted run's scans
	/// too; its newest scans answer GetDualTestData, GetDualTestRawData and GetDualTestAllData.
	/// </summary>
	public class DualIntervalTest : RecoverableTest
	{
		protected FileDataProvider	dualDataProvider;		//the dual file being written, its newest scans in memory
		protected long				dualOriginNo;			//data-file number of dual scan 0
		protected int				dualStep = 1;			//data-file scans per dual scan

		public string DualFileFullPath { get { return DataFolder + @"\temp\" + Setting.MakeDualTrendDataFileName(); } }
		public string DualDataFilePath { get { return DataFolder + Setting.MakeDualTrendDataFilePath(); } }

		public DualIntervalTest(DataEngine engine, string dataFolder, DeviceSetting[] devices = null, bool trialMode = false) : base(engine, dataFolder, devices, trialMode)
		{
		}

		protected override void AppendFileData(long startNo, long endNo, byte[] buffer)
		{
			base.AppendFileData(startNo, endNo, buffer);
			if (dualDataProvider != null || StartDualRecord())
			{
				AppendDualData(fullDataProvider, startNo, endNo, GetRecoveredDataNo());
			}
		}

		protected override bool WriteDataFile()
		{
			bool result = base.WriteDataFile();
			if (dualDataProvider != null)
			{
				FileMutexExecutor.MutexExec(Path.GetFileName(DualFileFullPath), () => result = dualDataProvider.WriteData() && result);
			}
			return result;
		}

		/// <summary>Closes the dual file; it is moved to its final place with the data file, else dropped (made again at recovery).</summary>
		protected override bool StopRecord(bool needFormalize)
		{
			bool result = base.StopRecord(needFormalize);
			if (dualDataProvider != null)
			{
				dualDataProvider.CloseWriter();
				if (needFormalize)
				{
					result = MoveFile(DualFileFullPath, DualDataFilePath) && result;
				}
				else
				{
					File.Delete(DualFileFullPath);
				}
				using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
				{
					dualDataProvider = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Begins the dual file at the data file's first scan with the scans the data file already
		/// holds (an interrupted run's); false while the data file cannot be read.
		/// </summary>
		protected bool StartDualRecord()
		{
			FileDataProvider file = new FileDataProvider();
			int blockNum = DataProviderHelper.CalcMaxDataNum(fullDataProvider.Interval, MemorySeconds);
			if (!file.OpenReader(FileFullPath) || !file.ReadMainInfo(false, blockNum))
			{
				file.CloseReader();
				return false;
			}
			dualOriginNo = file.OriginNo;
			dualStep = Math.Max(1, (int)Math.Round(new DualIntervalTestSetting(Setting).DualInterval / file.Interval));
			FileDataProvider dual = new FileDataProvider(file.Tags, 0, file.OriginTime, file.Interval * dualStep,
				DataProviderHelper.CalcMaxDataNum(file.Interval * dualStep, MemorySeconds)) { StartGuid = file.StartGuid, FileGuid = Guid.NewGuid() };
			File.Delete(DualFileFullPath);
			dual.OpenWriter(DualFileFullPath);
			using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				dualDataProvider = dual;
			}
			long fileNextNo = file.OriginNo + file.FileDataNum;
			for (long no = file.OriginNo; no < fileNextNo; no += blockNum)
			{
				if (file.ReadData(no, Math.Min(no + blockNum, fileNextNo) - 1))
				{
					AppendDualData(file, no, file.NextNo - 1, 0);
					WriteDataFile();
				}
			}
			file.CloseReader();
			return true;
		}

		/// <summary>Takes every dualStep-th of source's scans from startNo to endNo (data-file number: no + offset) into the dual file.</summary>
		protected void AppendDualData(IDataProvider source, long startNo, long endNo, long offset)
		{
			for (long no = startNo; no <= endNo; no++)
			{
				long fileNo = no + offset - dualOriginNo;
				if (fileNo % dualStep == 0)
				{
					dualDataProvider.AppendData(fileNo / dualStep, source.GetScanData(no));
				}
			}
		}

		/// <summary>
		/// The dual scans from startNo to endNo (-1: the oldest, the newest held), at most maxDataNum
		/// of the newest (0: all held), as GetData gives the data file's; startNo and endNo become
		/// the range given. Null when there is none.
		/// </summary>
		public IDataProvider GetDualData(ref long startNo, ref long endNo, int maxDataNum)
		{
			using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				return GetRange(dualDataProvider, 0, ref startNo, ref endNo, maxDataNum);
			}
		}

		/// <summary>The dual scans from startNo on back to back, as GetRawData gives the data file's.</summary>
		public byte[] GetDualRawData(ref long startNo, ref long endNo)
		{
			using (new ReaderLockWrapper(rwLock, GlobalSetting.LockTimeout))
			{
				return GetRawRange(dualDataProvider, 0, ref startNo, ref endNo);
			}
		}
	}
}
