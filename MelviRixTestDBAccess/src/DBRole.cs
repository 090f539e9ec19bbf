/*
 * Persists roles by pairing each role with a node record through DBNode, a TBRole row, and one
 * TBRolePermit link row per permission. Writes run under the shared DBLocker writer lock and reads
 * under its reader lock, so they coordinate with the other DB classes that use the same lock.
 * Reads build a Role by copying the TBRole row, filling node fields from DBNode by nodeId, then
 * loading the permissions. Export chooses between Update and Insert by whether a role with the
 * same ID can be read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Test;
using MelviRix.Test.Base;
using MelviRix.Log;

namespace MelviRix.Test.DBAccess
{
    public partial class DBRole
    {
        /// <summary>
        /// Adds a role only when no role with the same name exists; otherwise it returns false and
        /// addedId stays -1. The node is created first so its id can be stored in RefID before the
        /// TBRole row is built from role.
        /// </summary>
        public static bool AddRole(ConfigdataEntities context, Role role, out long addedId)
        {
            bool isSuccessed = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                addedId = -1;
                // Step1. Check whether there is any TBRole is exist
                Role reterivedRole;
                // The name lookup goes through the node table, so uniqueness is checked against
                // node names.
                if (!GetItem(context, role.Name, out reterivedRole))
                {
                    // Step2. Add data into node table

                    role.RefID = (long)DBNode.Add(context, role);

                    // Step3. Add data into role table
                    TBRole addedRole = new TBRole();
                    DataConvertor.Convert(role, addedRole);
                    // Set after Convert, so this generated id is the one stored whatever Convert
                    // copied.
                    addedRole.id = DBGuid.MakeId();

                    context.TBRole.AddObject(addedRole);
                    // The role row is committed here on its own; the permission links are
                    // committed by a second SaveChanges below.
                    context.SaveChanges();

                    addedId = addedRole.id;
                    foreach (var p in role.Permissions)
                    {
                        TBRolePermit rp = new TBRolePermit()
                        {
                            id = DBGuid.MakeId(),
                            RoleID = addedRole.id,
                            PermissionID = p.id
                        };
                        context.TBRolePermit.AddObject(rp);
                    }
                    context.SaveChanges();

                    isSuccessed = true;
                }
            }
            return isSuccessed; 
        }

        /// <summary>
        /// Replaces the role's permission links wholesale: every existing TBRolePermit row for the
        /// role is deleted and one new row is added per entry in role.Permissions. The deletes,
        /// inserts, node update and field copy are all committed by the single SaveChanges below.
        /// Returns false without changes when no TBRole row has role.ID.
        /// </summary>
        public static bool Update(ConfigdataEntities context, Role role)
        {
            bool isSuccessed = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                // Step1. Get the relative tables
                TBRole retrivedRole = context.TBRole.Where(r => r.id == role.ID).FirstOrDefault();
                if (retrivedRole != null && retrivedRole.id > 0)
                {
                    context.TBRolePermit.Where(r => r.RoleID == (long)role.ID).ToList().ForEach(context.DeleteObject);

                    foreach (var p in role.Permissions)
                    {
                        TBRolePermit rp = new TBRolePermit()
                        {
                            id = DBGuid.MakeId(),
                            RoleID = (long)role.ID,
                            PermissionID = p.id
                        };
                        context.TBRolePermit.AddObject(rp);
                    }
                    
                    // Step2. Start to update destination record
                    DBNode.Update(context, role);
                    DataConvertor.Convert(role, retrivedRole);
                    context.SaveChanges();

                    isSuccessed = true;
                }
            }
            return isSuccessed; 
        }

        /// <summary>
        /// Removes the role's node, its permission links and its TBRole row, committed together by
        /// one SaveChanges. The node id is the RefID read back by GetItem. Returns false when no
        /// role has roleId.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long roleId)
        {
            bool isSuccessed = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                Role reterivedRole;
                if (GetItem(context, roleId, out reterivedRole) && reterivedRole != null && reterivedRole.ID > 0)
                {
                    DBNode.Delete(context, reterivedRole.RefID);
                    context.TBRolePermit.Where(r => r.RoleID == roleId).ToList().ForEach(context.DeleteObject);
                    context.TBRole.Where(r => r.id == roleId).ToList().ForEach(context.DeleteObject);
                    context.SaveChanges();
                    isSuccessed = true;
                }
            }
            return isSuccessed; ;
        }

        /// <summary>
        /// Always assigns a new Role to the out parameter, so callers get an empty Role rather than
        /// null when the id is not found; the return value tells which case happened. lcid is
        /// passed on to DBNode.GetItem for the node's fields.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out Role role, long lcid = 2052)
        {
            bool isSuccessed = false;
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                role = new Role();
                var retrveRole = context.TBRole.Where(r => r.id == id).FirstOrDefault();
                if (retrveRole != null && retrveRole.id > 0)
                {
                    DataConvertor.Convert(retrveRole, role);
                    DBNode.GetItem(context, retrveRole.nodeId, role, lcid);

                    role.Permissions = GetPermissionList(context, retrveRole.id);
                    isSuccessed = true;
                }
            }
            return isSuccessed;
        }

        /// <summary>
        /// Works like the id overload, but finds the role by joining TBRole to TBNode on nodeId and
        /// matching the node's name; if several nodes share the name, the first match is used.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, string roleName, out Role role, long lcid = 2052)
        {
            bool isSuccessed = false;
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                role = new Role();
                var retrveRole = context.TBRole.Join(context.TBNode,r => r.nodeId, n => n.id, (r, n) => new { r, n }).
                                                Where(h => h.n.name == roleName).Select(r => r.r).FirstOrDefault();
                if (retrveRole != null && retrveRole.id > 0)
                {
                    DataConvertor.Convert(retrveRole, role);
                    DBNode.GetItem(context, retrveRole.nodeId, role, lcid);

                    role.Permissions = GetPermissionList(context, retrveRole.id);
                    isSuccessed = true;
                }
            }
            return isSuccessed;
        }

        /// <summary>
        /// Returns every role ordered by its node's orderNo. Each one is reloaded through GetItem
        /// by id so that its permissions and node fields are filled. Always returns true. Each
        /// GetItem call takes the reader lock again while this method holds it.
        /// </summary>
        public static bool GetAllItem(ConfigdataEntities context, out List<Role> roles, long lcid = 2052)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                var retrveRoles = context.TBRole.Join(context.TBNode, role => role.nodeId, n =>n.id, (role, n) => new { role, n })
                                                .OrderBy(h => h.n.orderNo).Select(h => h.role).ToList();
                roles = new List<Role>();
                foreach (var r in retrveRoles)
                {
                    Role reterivedRole;
                    GetItem(context, r.id, out reterivedRole, lcid);
                    roles.Add(reterivedRole);
                }
            }
            return true;
        }

        /// <summary>
        /// The role is first looked up by name, then its permissions are loaded by that role's ID.
        /// </summary>
        public static List<Permit> GetPermissionList(ConfigdataEntities context, string roleName)
        {
            Role reterivedRole;
            GetItem(context, roleName, out reterivedRole);

            return GetPermissionList(context, reterivedRole.ID);
        }

        /// <summary>
        /// Upserts by ID: if a role with role.ID can be read back, it is updated in place;
        /// otherwise it is added with Insert. Unlike AddRole, Insert neither checks the name nor
        /// generates a role id.
        /// </summary>
        public static bool Export(ConfigdataEntities context, Role role)
        {
            bool isSuccessed = false;
            Role reterivedRole = null;
            if (GetItem(context, role.ID, out reterivedRole) && reterivedRole != null)
            {
                isSuccessed = Update(context, role);
            }
            else
            {
                isSuccessed = Insert(context, role);
            }
            return isSuccessed;
        }

        /// <summary>
        /// Creates the node through DBNode.Insert and goes on only if that succeeds. No id is
        /// generated here for the TBRole row, so it carries whatever Convert copies from role; only
        /// the permission links get ids from DBGuid.MakeId.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, Role role)
        {
            bool isSuccessed = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                isSuccessed = DBNode.Insert(context, role);
                if (isSuccessed)
                {
                    TBRole tbRole = new TBRole();
                    DataConvertor.Convert(role, tbRole);
                    context.TBRole.AddObject(tbRole);

                    try
                    {
                        // Success means exactly one row was written; an exception is logged and
                        // counts as a failure.
                        isSuccessed = (context.SaveChanges() == 1);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                        isSuccessed = false;
                    }

                    foreach (var p in role.Permissions)
                    {
                        TBRolePermit rp = new TBRolePermit()
                        {
                            id = DBGuid.MakeId(),
                            RoleID = tbRole.id,
                            PermissionID = p.id
                        };
                        context.TBRolePermit.AddObject(rp);
                    }
                    // A failure while saving the permission links is logged and counts as a
                    // failure.
                    try
                    {
                        context.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                        isSuccessed = false;
                    }
                }
            }
            return isSuccessed;
        }
    }
}
