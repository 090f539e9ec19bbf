/*
 * Stores test directories in ConfigdataEntities as TBDirectory rows, each linked to a TBNode
 * through nodeId. Node-side work goes through DBNode, and DataConvertor maps between rows and
 * TestDirectory objects. Each method holds the shared DBLocker.rwLock, passing it 60000: Add,
 * Insert, Update and Delete take it as a writer, and the lookups take it as a reader. Reads build
 * a TestDirectory from the row and then fill in the node data, and GetItems reuses GetItem for
 * each child. Delete walks the tree, removing child directories and tests under the node before
 * the directory itself, and SaveChanges failures are logged and reported as false or
 * DBDeleteResult.Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Test.Base;
using MelviRix.Log;

namespace MelviRix.Test.DBAccess
{
    public class DBDirectory
    {
        #region static functions

        /// <summary>
        /// The value returned by DBNode.Add becomes setting.RefID, and the TBDirectory row built
        /// from setting gets a fresh DBGuid id. The method returns true only when SaveChanges
        /// reports exactly one saved entry. addedID is set only after a save that does not throw,
        /// so a thrown save leaves it at -1.
        /// </summary>
        public static bool Add(ConfigdataEntities context, TestDirectory setting, out long addedID)
        {
            bool result = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                setting.RefID = DBNode.Add(context, setting);
                addedID = -1;
                TBDirectory tbData = new TBDirectory();
                DataConvertor.Convert(setting, tbData);
                tbData.id = DBGuid.MakeId();
                context.TBDirectory.AddObject(tbData);
                try
                {
                    result = context.SaveChanges() == 1;
                    addedID = tbData.id;
                }
                catch (Exception exp)
                {
                    LogWriter.Instance.WriteToLog(exp);
                }
            }

            return result;
        }

        // id is directory id not node id.
        public static DBDeleteResult Delete(ConfigdataEntities context, long id, string dataFolder)
        {
            // Deletion is depth first. result starts as Finished, and each loop runs only while it
            // stays Finished, so the first child that returns anything else stops the walk. For
            // example, if the second subdirectory returns Error, the later subdirectories and
            // every test under this node are left alone, and this directory's row is kept.
            DBDeleteResult result = DBDeleteResult.Finished;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                TBDirectory tbTestItem = (from b in context.TBDirectory
                                          where b.id == id
                                          select b).SingleOrDefault<TBDirectory>();

                if ( tbTestItem != null && tbTestItem.id > 0)
                {
                    List<TestDirectory> dirList;
                    // Children are found through this directory's node id, not its directory id.
                    // Each subdirectory is then deleted by calling Delete recursively with its
                    // directory ID.
                    GetItems(context, tbTestItem.nodeId, out dirList, 2052);
                    for (int i = 0; i < dirList.Count && result == DBDeleteResult.Finished; i++)
                    {
                        result = DBDirectory.Delete(context, dirList[i].ID, dataFolder);
                    }

                    List<TestNode> nodeList;
                    // Tests under the same parent node are removed through DBTest.Delete, and only
                    // after all subdirectories are done.
                    DBTest.GetProjectItems(context, tbTestItem.nodeId, out nodeList);
                    for (int i = 0; i < nodeList.Count && result == DBDeleteResult.Finished; i++)
                    {
                        result = DBTest.Delete(context, nodeList[i].ID, dataFolder);
                    }
                }

                // The node and the row are removed only when every child finished. A missing row,
                // or a row with id zero or less, returns Finished without deleting anything.
                if (tbTestItem != null && tbTestItem.id > 0 && result == DBDeleteResult.Finished)
                {
                    DBNode.Delete(context, tbTestItem.nodeId);
                    context.TBDirectory.DeleteObject(tbTestItem);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        String.Format("Succeed to delete directory in DBDirectory[{0}].", tbTestItem.id));
                    try
                    {
                        // All pending changes in the context are saved here, and a save that
                        // throws turns the result into Error.
                        context.SaveChanges();
                    }
                    catch (Exception e)
                    {
                        result = DBDeleteResult.Error;
                        LogWriter.Instance.WriteToLog(e);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the row by setting.ID, updates the node first, and then copies setting onto the
        /// tracked row. Returns false when no row with a positive id matches.
        /// </summary>
        public static bool Update(ConfigdataEntities context, TestDirectory setting)
        {
            bool result = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                TBDirectory tbItem = (from b in context.TBDirectory
                                      where b.id == setting.ID
                                      select b).SingleOrDefault<TBDirectory>();

                if ( tbItem != null && tbItem.id > 0 )
                {
                    DBNode.Update(context, setting);
                    DataConvertor.Convert(setting, tbItem);
                    try
                    {
                        // SaveChanges saves every pending change in the context, including any
                        // that DBNode.Update left there, so success means one or more saved
                        // entries rather than exactly one.
                        result = context.SaveChanges() >= 1;
                    }
                    catch (Exception exp)
                    {
                        LogWriter.Instance.WriteToLog(exp);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a TestDirectory from the directory row and then from its node's data in the given
        /// lcid. The out value stays null and the result false when the id matches no row, or only
        /// a row with id zero or less. SingleOrDefault throws if more than one row has this id.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out TestDirectory setting, long lcid = 2052)
        {
            bool result = false;
            setting = null;

            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                TestDirectory testDir = new TestDirectory();
                TBDirectory tbDir = (from b in context.TBDirectory
                                     where b.id == id
                                     select b).SingleOrDefault<TBDirectory>();
                if (tbDir != null && tbDir.id > 0)
                {
                    DataConvertor.Convert(tbDir, testDir);
                    DBNode.GetItem(context, tbDir.nodeId, testDir, lcid);
                    setting = testDir;
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Works like GetItem but matches on nodeId and always reads node data with lcid 2052. Two
        /// rows sharing one nodeId make SingleOrDefault throw.
        /// </summary>
        public static bool GetItemByNodeID(ConfigdataEntities context, long id, out TestDirectory setting)
        {
            bool result = false;
            setting = null;

            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                TestDirectory testDir = new TestDirectory();
                TBDirectory tbDir = (from b in context.TBDirectory
                                     where b.nodeId == id
                                     select b).SingleOrDefault<TBDirectory>();
                if (tbDir != null && tbDir.id > 0)
                {
                    DataConvertor.Convert(tbDir, testDir);
                    DBNode.GetItem(context, tbDir.nodeId, testDir, 2052);
                    setting = testDir;
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the directories whose node's parentId equals parentID, sorted by the node's
        /// orderNo. An unknown parent yields an empty list, not null.
        /// </summary>
        public static void GetItems(ConfigdataEntities context, long parentID, out List<TestDirectory> settingList, long lcid = 2052)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                List<TestDirectory> dirs = new List<TestDirectory>();

                var items = (from b in context.TBDirectory
                             join n in context.TBNode on b.nodeId equals n.id
                             where n.parentId == parentID
                             orderby n.orderNo
                             select b).ToList();
                // Each row is reloaded through GetItem, one query per directory, so the node data
                // in lcid is filled in as well.
                items.ForEach(b =>
                {
                    TestDirectory testItem;
                    DBDirectory.GetItem(context, b.id, out testItem, lcid);
                    dirs.Add(testItem);
                });
                settingList = dirs;
            }
        }

        /// <summary>
        /// Unlike Add, this method assigns no new id and sets no RefID. The row is added only after
        /// DBNode.Insert returns true, and it carries whatever DataConvertor copies from setting.
        /// Returns true only if exactly one entry is saved.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, TestDirectory setting)
        {
            bool result = false;
            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                result = DBNode.Insert(context, setting);
                if (result)
                {
                    TBDirectory tbData = new TBDirectory();
                    DataConvertor.Convert(setting, tbData);
                    context.TBDirectory.AddObject(tbData);
                    try
                    {
                        result = context.SaveChanges() == 1;
                    }
                    catch (Exception exp)
                    {
                        result = false;
                        LogWriter.Instance.WriteToLog(exp);
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
