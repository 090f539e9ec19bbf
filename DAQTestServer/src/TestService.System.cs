using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.EntityClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    public partial class TestService
    {
        /// <summary>The stored system setting with the server's data folder.</summary>
        public ErrorCode GetSystemSetting(Guid sessionID, out SystemSetting setting)
        {
            SystemSetting result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                if (!DBSystem.GetItem(context, out result))
                {
                    return ErrorCode.LoadFailed;
                }
                result.DataFolder = config.DataFolder;
                return ErrorCode.Success;
            });
            setting = result;
            return code;
        }

        /// <summary>Stores the setting; a new data folder is kept in the server's settings.</summary>
        public ErrorCode SetSystemSetting(Guid sessionID, SystemSetting setting)
        {
            return Run(sessionID, context =>
            {
                if (!DBSystem.Update(context, setting))
                {
                    return ErrorCode.DBSaveFailed;
                }
                if (!string.IsNullOrEmpty(setting.DataFolder) && setting.DataFolder != config.DataFolder)
                {
                    config.SetDataFolder(setting.DataFolder);
                }
                return ErrorCode.Success;
            });
        }

        public ErrorCode GetBackupSetting(Guid sessionID, out BackupSetting setting)
        {
            BackupSetting result = null;
            ErrorCode code = RunSession(sessionID, session =>
            {
                result = config.Backup.Clone();
                return ErrorCode.Success;
            });
            setting = result;
            return code;
        }

        public ErrorCode SetBackupSetting(Guid sessionID, BackupSetting setting)
        {
            return RunSession(sessionID, session =>
            {
                config.SetBackup(setting);
                return ErrorCode.Success;
            });
        }

        /// <summary>How often the backup timer looks whether a backup of the database is due.</summary>
        public const int BackupTimerPeriod = 60000;

        private Timer backupTimer;

        /// <summary>Starts the backup timer (at the program's start; Close ends it).</summary>
        public void StartBackup()
        {
            backupTimer = new Timer(state => Backup(DateTime.Now), null, 0, BackupTimerPeriod);
        }

        /// <summary>
        /// While AutoBackup is set and a folder is given: copies the database into the folder as
        /// Configdata_&lt;yyyyMMddHHmmss&gt;.db3, stamped with the last StartTime + n Interval days
        /// before now, unless that copy is there, and deletes all but the newest MaxDBBackupFileNum
        /// copies. A failure is logged.
        /// </summary>
        public void Backup(DateTime now)
        {
            BackupSetting setting = config.Backup;
            if (!setting.AutoBackup || string.IsNullOrEmpty(setting.BackupFolder) || setting.Interval < 1 || now < setting.StartTime)
            {
                return;
            }
            try
            {
                string folder = LocalPath(setting.BackupFolder);
                DateTime due = setting.StartTime.AddDays(Math.Floor((now - setting.StartTime).TotalDays / setting.Interval) * setting.Interval);
                string copy = Path.Combine(folder, string.Format("Configdata_{0:yyyyMMddHHmmss}.db3", due));
                if (File.Exists(copy))
                {
                    return;
                }
                Directory.CreateDirectory(folder);
                using (SQLiteConnection source = new SQLiteConnection(new EntityConnectionStringBuilder(connectionString).ProviderConnectionString))
                using (SQLiteConnection target = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = copy }.ToString()))
                {
                    source.Open();
                    target.Open();
                    source.BackupDatabase(target, "main", "main", -1, null, 100);
                }
                string[] copies = Directory.GetFiles(folder, "Configdata_*.db3").OrderBy(f => f, StringComparer.Ordinal).ToArray();
                foreach (string old in copies.Take(copies.Length - BackupSetting.MaxDBBackupFileNum))
                {
                    File.Delete(old);
                }
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("The database was backed up to {0}.", copy));
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        /// <summary>PathNotFound unless the folder exists on the server.</summary>
        public ErrorCode CheckDirExistance(Guid sessionID, string path)
        {
            return RunSession(sessionID, session =>
                !string.IsNullOrEmpty(path) && Directory.Exists(path) ? ErrorCode.Success : ErrorCode.PathNotFound);
        }

        /// <summary>A new database context for the session, so it reads what others have changed.</summary>
        public ErrorCode RefreshDBContext(Guid sessionID)
        {
            return RunSession(sessionID, session =>
            {
                session.RefreshContext();
                return ErrorCode.Success;
            });
        }

        public ErrorCode GetStringRes(Guid sessionID, out List<StringRes> list)
        {
            List<StringRes> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                ObservableCollection<StringRes> items;
                DBStringRes.GetItems(context, out items);
                result = items.ToList();
                return ErrorCode.Success;
            });
            list = result;
            return code;
        }
    }
}
