/*
 * Manages node rows, the common part on which bench settings are stored, and resolves each node's
 * display name. Add generates an id and places the node after all others in the order, while
 * Insert stores the setting's values as converted. GetItem and GetItems fill Node objects and,
 * when a string id is set, look up the name for an lcid through DBStringRes. Writers take
 * DBLocker's writer lock and readers its reader lock, so callers such as DBBench that already hold
 * the lock ask for it again on the same thread.
 */
using MelviRix.Log;
using MelviRix.Test.Base;
using System.Collections.Generic;
using System.Linq;
using System;

namespace MelviRix.Test.DBAccess
{
    public class DBNode
    {
        /// <summary>
        /// Returns the new node's id, or -1 when the save throws or counts anything other than one
        /// row.
        /// </summary>
        public static long Add(ConfigdataEntities context, Node setting)
        {
            long retCode = -1;

            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBNode model = new TBNode();
                DataConvertor.Convert(setting, model);
                model.id = DBGuid.MakeId();
                // Places the node after all others: with a highest orderNo of 7, the new node gets
                // 8. On an empty table Max has no value and throws, and that exception is not
                // caught, since the try below starts later.
                model.orderNo = context.TBNode.Select(c => c).Max<TBNode>(n => n.orderNo) + 1;

                context.TBNode.AddObject(model);
                try { if (context.SaveChanges() == 1) { retCode = model.id; } }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
            }

            return retCode;
        }

        /// <summary>
        /// Deletes the node only if it exists with a positive id; the information entry is written
        /// whenever SaveChanges does not throw.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBNode model = context.TBNode.Where(c => c.id == id).SingleOrDefault();
                if ((model != null) && (model.id > 0))
                {
                    context.TBNode.Where(c => c.id == id).ToList().ForEach(context.DeleteObject);

                    try 
                    {
                        isSucceed = (context.SaveChanges() >= 1);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete node in DBNode[{0}, {1}].", id, model.name));
                    }
                    catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
                }
            }
            return isSucceed;
        }

        /// <summary>
        /// Finds the node by setting.RefID, so the setting must already carry its node's id.
        /// </summary>
        public static bool Update(ConfigdataEntities context, Node setting)
        {
            bool isSucceed = false;
            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBNode item = context.TBNode.Where(c => c.id == setting.RefID).SingleOrDefault();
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
        /// Fills the caller's setting in place rather than creating one. DisplayName comes from the
        /// string resource for lcid when stringId is positive, and otherwise from Name.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, Node setting, long lcid = 2052)
        {
            bool isSucceed = false;

            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBNode node = context.TBNode.Where(c => c.id == id).SingleOrDefault();
                if ((node != null) && (node.id > 0))
                {
                    DataConvertor.Convert(node, setting);
                    if (node.stringId > 0)
                    {
                        setting.DisplayName = DBStringRes.GetString(context, node.stringId, lcid);
                    }
                    else
                    {
                        setting.DisplayName = setting.Name;
                    }
                    isSucceed = true;
                }
            }
            return isSucceed;
        }

        /// <summary>
        /// Returns the children of parentID sorted by orderNo, naming each one as GetItem does,
        /// always with lcid 2052.
        /// </summary>
        public static void GetItems(ConfigdataEntities context, long parentID, out List<Node> settingList)
        {
            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                List<Node> nodes = new List<Node>();
                context.TBNode.Where(c => c.parentId == parentID).OrderBy(c => c.orderNo).ToList().ForEach((b) =>
                {
                    Node node = new Node();
                    DataConvertor.Convert(b, node);
                    if (b.stringId > 0)
                    {
                        node.DisplayName = DBStringRes.GetString(context, b.stringId, 2052);
                    }
                    else
                    {
                        node.DisplayName = node.Name;
                    }
                    nodes.Add(node);
                });
                settingList = nodes;
            }
        }

        /// <summary>
        /// Unlike Add, no id or order number is generated; whatever DataConvertor copies from the
        /// setting is stored as is.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, Node setting)
        {
            bool isSucceed = false;

            using (WriterLockWrapper writerLock = new WriterLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                TBNode model = new TBNode();
                DataConvertor.Convert(setting, model);
                context.TBNode.AddObject(model);

                try { isSucceed = (context.SaveChanges() == 1); }
                catch (Exception e) { LogWriter.Instance.WriteToLog(e); }
            }

            return isSucceed;
        }

        /// <summary>
        /// Gives one more than the highest orderNo, the same value Add would assign.
        /// </summary>
        public static long GetNextOrderNo(ConfigdataEntities context)
        {
            long nextOrderNo = -1;

            using (ReaderLockWrapper readerLock = new ReaderLockWrapper(DBLocker.rwLock, DBLocker.timeout))
            {
                nextOrderNo = context.TBNode.Select(c => c).Max<TBNode>(n => n.orderNo) + 1;
            }

            return nextOrderNo;
        }
   }
}
