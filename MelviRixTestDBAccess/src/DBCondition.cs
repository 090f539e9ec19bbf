/*
 * Reads and writes condition settings as single rows, mapped one to one through DataConvertor,
 * with no related rows. Add, Delete and Update hold DBLocker's writer lock, and GetItem and
 * GetItems its reader lock. Each write ends in at most one SaveChanges; an exception from it is
 * logged and reported as false.
 */
using MelviRix.Log;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace MelviRix.Test.DBAccess
{
    public class DBCondition
    {
        /// <summary>
        /// Assigns a new id from DBGuid.MakeId in place of any id the setting had. It reports that
        /// id through addedID when the save does not throw, and success needs exactly one saved
        /// row.
        /// </summary>
        public static bool Add(ConfigdataEntities context, ConditionSetting setting, out long addedID)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                addedID = -1;

                TBCondition item = new TBCondition();
                DataConvertor.Convert(setting, item);
                item.id = DBGuid.MakeId();

                context.TBCondition.AddObject(item);
                try
                {
                    isSucceed = (context.SaveChanges() == 1);
                    addedID = item.id;
                }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
            }

            return isSucceed;
        }

        /// <summary>
        /// Deletes each row with this id; when none exists, the save counts zero and the method
        /// returns false.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                context.TBCondition.Where(c => c.id == id).ToList().ForEach(context.DeleteObject);

                try { isSucceed = (context.SaveChanges() >= 1); }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
            }
            return isSucceed;
        }

        /// <summary>
        /// Copies the setting onto the row found by setting.ID; when no row with a positive id
        /// matches, nothing is saved and false is returned.
        /// </summary>
        public static bool Update(ConfigdataEntities context, ConditionSetting setting)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBCondition item = context.TBCondition.Where(c => c.id == setting.ID).SingleOrDefault();
                if ((item != null) && (item.id > 0))
                {
                    DataConvertor.Convert(setting, item);
                    try { isSucceed = (context.SaveChanges() >= 1); }
                    catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
                }
            }
            return isSucceed;
        }

        /// <summary>
        /// Returns a new ConditionSetting filled from the row, or false with setting null when no
        /// row with a positive id matches.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out ConditionSetting setting)
        {
            bool isSucceed = false;
            setting = null;
            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                ConditionSetting item = new ConditionSetting();
                TBCondition condition = context.TBCondition.Where(c => c.id == id).SingleOrDefault();
                if ((condition != null) && (condition.id > 0))
                {
                    DataConvertor.Convert(condition, item);
                    setting = item;
                    isSucceed = true;
                }
            }
            return isSucceed;
        }

        /// <summary>
        /// Returns the conditions in whatever order the query yields, as no ordering is applied.
        /// </summary>
        public static void GetItems(ConfigdataEntities context, out ObservableCollection<ConditionSetting> settingList)
        {
            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                ObservableCollection<ConditionSetting> conditions = new ObservableCollection<ConditionSetting>();
                context.TBCondition.Select(c => c).ToList().ForEach((b) =>
                {
                    ConditionSetting condition = new ConditionSetting();
                    DataConvertor.Convert(b, condition);
                    conditions.Add(condition);
                });
                settingList = conditions;
            }

        }
   }
}
