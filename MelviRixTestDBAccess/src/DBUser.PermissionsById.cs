using System.Collections.Generic;
using System.Linq;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    public partial class DBUser
    {
        /// <summary>
        /// The permits of all the user's roles (TBUserRole, then TBRolePermit), each once, in permit
        /// id order; an unknown user id gives an empty list.
        /// </summary>
        public static List<Permit> GetPermissionList(ConfigdataEntities context, long userId)
        {
            List<Permit> permits = new List<Permit>();
            using (new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                // The context hands back one object per permit row, so Distinct drops the permits
                // that several roles share.
                (from ur in context.TBUserRole
                 join rp in context.TBRolePermit on ur.RoleID equals rp.RoleID
                 join p in context.TBPermit on rp.PermissionID equals p.id
                 where ur.UserID == userId
                 select p).ToList().Distinct().OrderBy(p => p.id).ToList().ForEach(p =>
                 {
                     Permit permit = new Permit();
                     DataConvertor.Convert(p, permit);
                     permits.Add(permit);
                 });
            }
            return permits;
        }
    }
}
