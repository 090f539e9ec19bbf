/*
 * Stores users as TBUser rows tied to TBNode entries, which hold the user name and ordering, plus
 * TBUserRole rows linking a user to roles. Writes hold DBLocker.rwLock as a writer and lookups
 * hold it as a reader, sharing that lock with the directory access code. Every read converts the
 * row, adds node data through DBNode.GetItem and attaches roles from GetRoleList, so GetAllItem
 * and Export build on GetItem. Add assigns fresh DBGuid ids and rejects duplicate names, while
 * Insert, which Export uses when the ID is unknown, assigns no new id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Test.Base;
using MelviRix.Log;

namespace MelviRix.Test.DBAccess
{
    public partial class DBUser
    {
        #region static functions

        /// <summary>
        /// Adds the user under a new DBGuid id unless GetItem already finds a user with the same
        /// name. In that case it returns false and addedUserId stays -1.
        /// </summary>
        public static bool Add(ConfigdataEntities context, User user, out long addedUserId)
        {
            bool result = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                user.RefID = DBNode.Add(context, user);
                addedUserId = -1;

                User oUser;
                if (!GetItem(context, user.Name, out oUser))
                {
                    TBUser tbData = new TBUser();
                    DataConvertor.Convert(user, tbData);
                    tbData.id = DBGuid.MakeId();
                    context.TBUser.AddObject(tbData);
                    // The first save stores the user row before the role links are built, because
                    // each link points at tbData.id. The second save stores one TBUserRole per
                    // entry in user.Roles, each with its own new id. Neither save sits in a try
                    // block here, so an exception from either one reaches the caller.
                    context.SaveChanges();
                    addedUserId = tbData.id;

                    foreach (Role role in user.Roles)
                    {
                        TBUserRole us = new TBUserRole();
                        us.id = DBGuid.MakeId();
                        us.UserID = tbData.id;
                        us.RoleID = role.ID;
                        context.TBUserRole.AddObject(us);
                    }
                    context.SaveChanges();

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Role links are replaced, not merged: every existing TBUserRole row for user.ID is marked
        /// deleted, and one new row is added per user.Roles entry. The single SaveChanges stores
        /// all of this. For example, roles {1, 2} becoming {2, 3} deletes both old links and adds
        /// two new ones with fresh ids.
        /// </summary>
        public static bool Update(ConfigdataEntities context, User user)
        {
            bool result = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                TBUser tbItem = (from u in context.TBUser
                                 where u.id == user.ID
                                 select u).SingleOrDefault<TBUser>();

                if ( tbItem != null && tbItem.id > 0)
                {
                    DBNode.Update(context, user);
                    
                    DataConvertor.Convert(user, tbItem);

                    (from ur in context.TBUserRole
                     where ur.UserID == user.ID
                     select ur).ToList().ForEach(context.DeleteObject);
                    foreach (Role role in user.Roles)
                    {
                        TBUserRole us = new TBUserRole();
                        us.id = DBGuid.MakeId();
                        us.UserID = user.ID;
                        us.RoleID = role.ID;
                        context.TBUserRole.AddObject(us);
                    }
                    context.SaveChanges();

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// The user is looked up by id first so that its RefID is known, and DBNode.Delete receives
        /// that node id. The user's role links and the user row are then marked deleted and saved
        /// together. Returns false when no user with a positive id matches.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long userId)
        {
            bool result = false;
            User oUser;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                if (GetItem(context, userId, out oUser) && oUser != null &&
                    oUser.ID > 0)
                {
                    DBNode.Delete(context, oUser.RefID);

                    (from ur in context.TBUserRole
                     where ur.UserID == userId
                     select ur).ToList().ForEach(context.DeleteObject);

                    (from u in context.TBUser
                     where u.id == userId
                     select u).ToList().ForEach(context.DeleteObject);
                    context.SaveChanges();

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the user whose node name equals userName, and SingleOrDefault throws if two users
        /// share that name. The out user is a new User object even when nothing is found, so only
        /// the return value tells whether the lookup succeeded. A found user gets its node data and
        /// its sorted roles.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, string userName, out User testUser)
        {
            bool result = false;
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                testUser = new User();
                TBUser tbUser = (from user in context.TBUser
                                 join n in context.TBNode on user.nodeId equals n.id
                                 where n.name == userName
                                 select user).SingleOrDefault<TBUser>();

                if (tbUser != null && tbUser.id > 0)
                {
                    DataConvertor.Convert(tbUser, testUser);
                    DBNode.GetItem(context, tbUser.nodeId, testUser);
                    testUser.Roles = DBUser.GetRoleList(context, tbUser.id);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Performs the same lookup as the name overload but matches on the TBUser id, with the
        /// same non-null out value when nothing is found.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long userId, out User testUser)
        {
            bool result = false;
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                testUser = new User();
                TBUser tbUser = (from user in context.TBUser
                                 where user.id == userId
                                 select user).SingleOrDefault<TBUser>();

                if (tbUser != null && tbUser.id > 0)
                {
                    DataConvertor.Convert(tbUser, testUser);
                    DBNode.GetItem(context, tbUser.nodeId, testUser);
                    testUser.Roles = DBUser.GetRoleList(context, tbUser.id);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// With sysuser true every user is listed; with false, users whose node stringId is -1 are
        /// left out. Both lists are sorted by the node's orderNo, and each user is reloaded through
        /// GetItem(long) for node data and roles. The method always returns true.
        /// </summary>
        public static bool GetAllItem(ConfigdataEntities context, out List<User> users, bool sysuser = true)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                List<TBUser> tbUsers = null;
                users = new List<User>();

                if(sysuser)
                {
                    tbUsers = (from user in context.TBUser
                           join n in context.TBNode on user.nodeId equals n.id
                           orderby n.orderNo
                           select user).ToList<TBUser>();
                }
                else
                {
                    tbUsers = (from user in context.TBUser
                               join n in context.TBNode on user.nodeId equals n.id
                               where n.stringId != -1
                               orderby n.orderNo
                               select user).ToList<TBUser>();
                }

                foreach (TBUser tb in tbUsers)
                {
                    User item;
                    DBUser.GetItem(context, tb.id, out item);
                    users.Add(item);
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves each TBUserRole link of the user through DBRole.GetItem and skips links whose
        /// role comes back null. A user with no links gets an empty list.
        /// </summary>
        public static List<Role> GetRoleList(ConfigdataEntities context, long userID)
        {
            List<Role> roleList = new List<Role>();
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                (from us in context.TBUserRole
                 where us.UserID == userID
                 select us).ToList().ForEach(us =>
                 {
                     Role userRole;
                     DBRole.GetItem(context, us.RoleID, out userRole);
                     if (userRole != null)
                     {
                         roleList.Add(userRole);
                     }
                 });
            }
            // Sorting runs after the reader lock is released, on the local list only. For example,
            // links to roles with OrderNo 3 and 1 come back ordered 1, then 3.
            roleList = roleList.OrderBy(role => role.OrderNo).ToList<Role>();

            return roleList;
        }

        /// <summary>
        /// Resolves the name to a user and passes its ID to the id-based overload. For an unknown
        /// name, GetItem still supplies a new User, and that object's ID is what gets passed on.
        /// </summary>
        public static List<Permit> GetPermissionList(ConfigdataEntities context, string userName)
        {
            User user;
            DBUser.GetItem(context, userName, out user);
            return GetPermissionList(context, user.ID);
        }

        /// <summary>
        /// Works as an upsert keyed on ID: if GetItem finds a user with user.ID, Update replaces
        /// its fields and role links, and otherwise Insert adds the user. Export takes no lock
        /// itself; each method it calls takes its own.
        /// </summary>
        public static bool Export(ConfigdataEntities context, User user)
        {
            bool ret = false;

            User exUser = null;
            if(DBUser.GetItem(context, user.ID, out exUser) && exUser != null)
            {
                ret = DBUser.Update(context, user);
            }
            else
            {
                ret = DBUser.Insert(context, user);
            }

            return ret;
        }

        /// <summary>
        /// Unlike Add, there is no name check and no new id. DBNode.Insert must succeed first, then
        /// the TBUser row is saved with whatever DataConvertor copies from user, and the role links
        /// reference tbData.id.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, User user)
        {
            bool result = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                result = DBNode.Insert(context, user);
                if (result)
                {
                    TBUser tbData = new TBUser();
                    DataConvertor.Convert(user, tbData);
                    context.TBUser.AddObject(tbData);
                    try
                    {
                        result = context.SaveChanges() == 1;
                    }
                    catch (Exception exp)
                    {
                        LogWriter.Instance.WriteToLog(exp);
                        result = false;
                    }

                    // Role links are added only if the user save succeeded. result reflects
                    // both saves.
                    if (result)
                    {
                        foreach (Role role in user.Roles)
                        {
                            TBUserRole us = new TBUserRole();
                            us.id = DBGuid.MakeId();
                            us.UserID = tbData.id;
                            us.RoleID = role.ID;
                            context.TBUserRole.AddObject(us);
                        }
                        
                        try
                        {
                            // An exception from the link save is logged and reported as false
                            // rather than thrown, just as it is for the user save above.
                            context.SaveChanges();
                        }
                        catch (Exception exp)
                        {
                            LogWriter.Instance.WriteToLog(exp);
                            result = false;
                        }
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
