using System.Collections.Generic;
using System.Linq;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    public partial class DBRole
    {
        /// <summary>
        /// The permits linked to the role through TBRolePermit, in permit id order; an unknown role
        /// id gives an empty list.
        /// </summary>
        public static List<Permit> GetPermissionList(ConfigdataEntities context, long roleId)
        {
            List<Permit> permits = new List<Permit>();
            using (new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                (from rp in context.TBRolePermit
                 join p in context.TBPermit on rp.PermissionID equals p.id
                 where rp.RoleID == roleId
                 orderby p.id
                 select p).ToList().ForEach(p =>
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
