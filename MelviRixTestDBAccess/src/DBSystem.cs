/*
 * Reads and writes the system settings kept in the first row of TBSystemSetting. Values are copied
 * between that row and a SystemSetting through DataConvertor, under the shared reader or writer
 * lock.
 */
using System;
using System.Linq;
using System.Text;
using MelviRix.Test;
using MelviRix.Test.Base;
using MelviRix.Log;

namespace MelviRix.Test.DBAccess
{
    public class DBSystem
    {
        /// <summary>
        /// Overwrites the first settings row with setting. Returns false when no row with a
        /// positive id exists, when SaveChanges reports a count other than one, or when saving
        /// throws; in that last case the exception is logged.
        /// </summary>
        public static bool Update(ConfigdataEntities context, SystemSetting setting)
        {
            bool isSuccessed = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                var tbSetting = context.TBSystemSetting.Select(b => b).FirstOrDefault();
                if (tbSetting != null && tbSetting.id > 0)
                {
                    DataConvertor.Convert(setting, tbSetting);

                    try
                    {
                        isSuccessed = (context.SaveChanges() == 1);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return isSuccessed;
        }

        /// <summary>
        /// setting is always a new SystemSetting. If no row is found it keeps its default values
        /// and false is returned.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, out SystemSetting setting)
        {
            bool isSuccessed = false;
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                setting = new SystemSetting();
                var tbSetting = context.TBSystemSetting.Select(b => b).FirstOrDefault();
                if (tbSetting != null && tbSetting.id > 0)
                {
                    DataConvertor.Convert(tbSetting, setting);
                    isSuccessed = true;
                }
            }
            return isSuccessed;
        }
    }
}
