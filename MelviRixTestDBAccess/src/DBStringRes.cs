/*
 * Serves localized strings by id and language code from an in-memory copy of the TBStringRes
 * table. GetString loads the whole table through GetItems on its first call with a positive id. It
 * keeps the copy in a static field and filters that list by ID and LCID on later calls.
 */
using System.Linq;
using MelviRix.Test;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using System.Collections.ObjectModel;

namespace MelviRix.Test.DBAccess
{
    public class DBStringRes
    {
        /// <summary>
        /// Shared by all callers. It is null until the first lookup, and GetString does not reload
        /// it once it is filled.
        /// </summary>
        static ObservableCollection<StringRes> strings;
        public static string GetString(ConfigdataEntities context, long id, long lcid = 2052)
        {
            string ret = "";
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                if (id > 0)
                {
                    if (strings == null)
                    {
                        GetItems(context, out strings);
                    }

                    // SingleOrDefault throws if more than one entry has the same ID and LCID. When
                    // nothing matches it gives null, and the empty string is returned.
                    var @string = strings.Where(s => s.ID == id && s.LCID==lcid).SingleOrDefault();
                    if (@string != null && @string.ID > 0)
                    {
                        ret = @string.Text;
                    }
                }
            }
            return ret;
        }

        public static void GetItems(ConfigdataEntities context, out ObservableCollection<StringRes> settingList)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                ObservableCollection<StringRes> stringList = new ObservableCollection<StringRes>();
                context.TBStringRes.Select(b => b).ToList().ForEach(delegate(TBStringRes b)
                {
                    StringRes _string = new StringRes() { ID = b.id, LCID = b.lcid, Text = b.text };
                    stringList.Add(_string);
                }
                );
                settingList = stringList;
            }
        }
    }
}
