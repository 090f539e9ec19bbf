using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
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
