/*
 * Stores permit records one row each and reads them back, holding DBLocker's writer lock for
 * changes and its reader lock for lookups. Unlike the condition and bench accessors, Add and
 * Insert generate no id, so each row keeps what DataConvertor copies from the permit. Export
 * chooses Update when GetItem finds the id and Insert otherwise, and Exits reports whether a row
 * with that id exists.
 */
using MelviRix.Log;
using MelviRix.Test.Base;
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace MelviRix.Test.DBAccess
{
    public class DBPermission
    {
        /// <summary>
        /// Success needs exactly one saved row; addedID is set to the row's id as it stands after
        /// the save, whenever that save does not throw.
        /// </summary>
        public static bool Add(ConfigdataEntities context, Permit setting, out long addedID)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                addedID = -1;

                TBPermit item = new TBPermit();
                DataConvertor.Convert(setting, item);

                context.TBPermit.AddObject(item);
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
        /// Returns true only if the save removed at least one row with this id.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                context.TBPermit.Where(b => b.id == id).ToList().ForEach(context.DeleteObject);

                try { isSucceed = (context.SaveChanges() >= 1); }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
            }
            return isSucceed;
        }

        /// <summary>
        /// Looks the row up by setting.id; when no row with a positive id matches, nothing is saved
        /// and false is returned.
        /// </summary>
        public static bool Update(ConfigdataEntities context, Permit setting)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBPermit item = context.TBPermit.Where(b => b.id == setting.id).SingleOrDefault();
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
        /// Returns a new Permit filled from the row, or false with setting null when no row with a
        /// positive id matches.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out Permit setting)
        {
            bool isSucceed = false;
            setting = null;
            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                Permit item = new Permit();
                TBPermit permit = context.TBPermit.Where(c => c.id == id).SingleOrDefault();
                if ((permit != null) && (permit.id > 0))
                {
                    DataConvertor.Convert(permit, item);
                    setting = item;
                    isSucceed = true;
                }
            }
            return isSucceed;
        }

        /// <summary>
        /// Lists the permits with no ordering applied.
        /// </summary>
        public static void GetItems(ConfigdataEntities context, out ObservableCollection<Permit> settingList)
        {
            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                ObservableCollection<Permit> permits = new ObservableCollection<Permit>();
                context.TBPermit.Select(c => c).ToList().ForEach((b) =>
                {
                    Permit permit = new Permit();
                    DataConvertor.Convert(b, permit);
                    permits.Add(permit);
                });
                settingList = permits;
            }

        }

        /// <summary>
        /// Upserts by permit.id: an existing row is overwritten through Update, and otherwise
        /// Insert adds the permit with its own id.
        /// </summary>
        public static bool Export(ConfigdataEntities context, Permit permit)
        {
            bool isSucceed = false;
            Permit ret = null;
            if ((GetItem(context, permit.id, out ret)) && (ret != null))
            {
                isSucceed = Update(context, permit);
            }
            else
            {
                isSucceed = Insert(context, permit);
            }

            return isSucceed;
        }

        /// <summary>
        /// Adds the permit row as converted and returns true for exactly one saved row.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, Permit permit)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBPermit model = new TBPermit();
                DataConvertor.Convert(permit, model);

                context.TBPermit.AddObject(model);
                try { isSucceed = (context.SaveChanges() == 1); }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
            }

            return isSucceed;
        }

        /// <summary>
        /// Checks with Any, so no row is loaded; it returns true for a row with this id even when
        /// the id is not positive, which GetItem would reject.
        /// </summary>
        public static bool Exits(ConfigdataEntities context, long permitid)
        {
            bool isExits = false;

            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                isExits = context.TBPermit.Where(t => t.id == permitid).Any();
            }

            return isExits;
        }
   }
}
