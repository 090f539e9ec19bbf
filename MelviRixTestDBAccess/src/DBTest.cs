/*
 * Stores and reads test and project records, each a TBTest row linked through nodeId to a TBNode
 * row, inside a ConfigdataEntities context. Writers hold DBLocker.rwLock through WriterLockWrapper
 * and readers through ReaderLockWrapper; they stage changes and commit them with SaveChanges,
 * logging any exception and reporting failure as a bool or DBDeleteResult instead of throwing it.
 * Reads convert a TBTest into a TestSetting or TestNode and then pass that object to
 * DBNode.GetItem, which fills it from the node row. Delete removes a project's test children
 * before the item itself, DeleteTest refuses running tests and removes each deleted item's data
 * folder, and Export picks Update or Insert by whether the id already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Test.Base;
using MelviRix.Log;
using System.IO;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Static data-access methods for the TBTest table; every method takes the caller's context, so
    /// staged changes are shared with anything else already pending in it.
    /// </summary>
    public class DBTest
    {
        /// <summary>
        /// Creates the node row first, then the test row that points to it; returns true only when
        /// SaveChanges reports exactly one written entry, and addedID stays -1 if SaveChanges
        /// throws.
        /// </summary>
        public static bool Add(ConfigdataEntities context, TestSetting setting, out long addedID)
        {
            bool ret = false;
            addedID = -1;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                // The node must exist before conversion, because the RefID returned here is set on
                // the setting before it is copied into the new test row.
                setting.RefID = DBNode.Add(context, setting);

                TBTest tbtest = new TBTest();
                DataConvertor.Convert(setting, tbtest);
                // The id comes from DBGuid.MakeId and is assigned after conversion, so any id
                // carried by the setting is overwritten.
                tbtest.id = DBGuid.MakeId();
                context.TBTest.AddObject(tbtest);

                try
                {
                    ret = (context.SaveChanges() == 1);
                    // Set even when the count is not 1, so a false return can still come with a
                    // real id.
                    addedID = tbtest.id;
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return ret;
        }
        
        /// <summary>
        /// Deletes one test or project by id. The project's Test-type children go first, then the
        /// row itself. Each DeleteTest call only stages the removal, and one SaveChanges at the end
        /// commits everything staged.
        /// </summary>
        public static DBDeleteResult Delete(ConfigdataEntities context, long id, string dataFolder)
        {
            DBDeleteResult ret = DBDeleteResult.Finished;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                TestNode node;
                // GetItem leaves node null for an unknown id, so Error is returned at once.
                if (!GetItem(context, id, out node))
                {
                    return DBDeleteResult.Error;
                }
                // Child tests are found through their nodes: a node whose parentId equals this
                // item's RefID and whose type is Test.
                var queryList =
                    from t in context.TBTest
                    join n in context.TBNode on t.nodeId equals n.id
                    where n.parentId == node.RefID && n.type == (long)TestItemType.Test
                    select t;
                List<TBTest> TestList = queryList.ToList();
                // The loop stops at the first result other than Finished, for example Stopped from
                // a running child, and the later deletions are skipped.
                for (int i = 0; i < TestList.Count && ret == DBDeleteResult.Finished; i++)
                {
                    ret = DeleteTest(context, TestList[i], dataFolder);
                }

                // The item itself is looked up again as a TBTest row, so DeleteTest receives the
                // entity that the context tracks.
                var queryList2 =
                    from t in context.TBTest
                    where t.id == id
                    select t;
                List<TBTest> TestList2 = queryList2.ToList();
                for (int i = 0; i < TestList2.Count && ret == DBDeleteResult.Finished; i++)
                {
                    ret = DeleteTest(context, TestList2[i], dataFolder);
                }
                
                // SaveChanges runs even after a Stopped result, so deletions staged before the
                // stop are still committed; a failure here turns any result into Error.
                try
                {
                    context.SaveChanges();
                }
                catch (Exception e)
                {
                    ret = DBDeleteResult.Error;
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Removes one test row and its node unless the low four bits of its status say Running, in
        /// which case nothing is touched and Stopped is returned.
        /// </summary>
        private static DBDeleteResult DeleteTest(ConfigdataEntities context, TBTest test, string dataFolder)
        {
            DBDeleteResult ret = DBDeleteResult.Finished;
            // Status is read before anything is deleted; only its low nibble is checked, so a
            // status of 0x23 is compared as 0x3 and the upper bits are ignored.
            int runStatus = (int)test.status;
            TestSetting setting = new TestSetting();
            DataConvertor.Convert(test, setting);

            // Completes the setting from its node row before MakeRelativeFilePath builds the data
            // folder path from it.
            DBNode.GetItem(
                context,
                test.nodeId,
                setting,
                2052L);

            // check test status
            if ((runStatus & 0x0F) != (int)TestRunStatus.Running)
            {
                // A separate Node is loaded only to read the Type and Name used in the log
                // messages and the folder decision; it is read before DBNode.Delete removes the
                // node.
                Node node = new Node();
                DBNode.GetItem(context, test.nodeId, node, 2052L);

                DBNode.Delete(context, test.nodeId);
                using (new WriterLockWrapper(DBLocker.rwLock, 60000))
                {
                    // DeleteObject only marks the row; the deletion reaches the database when
                    // Delete calls SaveChanges.
                    context.DeleteObject(test);
                }

                if (node.Type == (long)TestItemType.Project)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete project in DBTest[{0}, {1}].", test.id, node.Name));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete test in DBTest[{0}, {1}].", test.id, node.Name));
                }
                
                // The folder is dataFolder, a backslash, then the setting's relative path;
                // dataFolder is expected without a trailing separator.
                string testFolder = dataFolder + "\\" + setting.MakeRelativeFilePath();
                // Folders are removed only for Test and Project nodes that exist on disk; a failed
                // directory delete is logged and the result stays Finished.
                if (node.Type == (long)TestItemType.Test || node.Type == (long)TestItemType.Project)
                {
                    if (Directory.Exists(testFolder))
                    {
                        try
                        {
                            Directory.Delete(testFolder, true);
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete directory[{0}].", testFolder));
                        }
                        catch (System.Exception e)
                        {
                            LogWriter.Instance.WriteToLog(e);
                        }
                    }
                }
                ret = DBDeleteResult.Finished;
            }
            else
            {
                ret = DBDeleteResult.Stopped;
            }

            return ret;
        }

        /// <summary>
        /// Updates the node, then updates the matching test row or adds a new one when none exists,
        /// so it also acts as an insert.
        /// </summary>
        public static bool Update(ConfigdataEntities context, TestSetting setting)
        {
            // Starts as false, so a SaveChanges exception is logged and returns false.
            bool ret = false;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                DBNode.Update(context, setting);

                var queryList =
                    from t in context.TBTest
                    where t.id == setting.ID
                    select t;
                // SingleOrDefault gives null when no row matches and throws if more than one does;
                // rows with id 0 or below are handled as not found.
                TBTest test = queryList.SingleOrDefault();

                if (test != null && test.id > 0)
                {
                    DataConvertor.Convert(setting, test);
                }
                else
                {
                    test = new TBTest();
                    DataConvertor.Convert(setting, test);
                    context.TBTest.AddObject(test);
                }

                try
                {
                    // True when any entry was written, which includes a change to the node row
                    // alone.
                    ret = (context.SaveChanges() >= 1);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Overwrites status, startTime and endTime of an existing row. For an unknown id nothing
        /// is changed, and the result depends only on whatever else is pending in the context.
        /// </summary>
        public static bool UpdateTestStatus(ConfigdataEntities context,
            long id, TestRunStatus status, DateTime startTime, DateTime endTime)
        {
            bool ret = false;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                var queryList =
                    from t in context.TBTest
                    where t.id == id
                    select t;
                TBTest test = queryList.SingleOrDefault();

                if (test != null && test.id > 0)
                {
                    // The whole status value is replaced, including the bits above the low nibble
                    // that the running checks mask away.
                    test.status = (int)status;
                    test.startTime = startTime;
                    test.endTime = endTime;
                }

                try
                {
                    ret = (context.SaveChanges() >= 1);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets only the extension fields given a non-empty value; an empty string keeps the stored
        /// value, so this method cannot clear a field.
        /// </summary>
        public static bool UpdateTestExtInfo(ConfigdataEntities context,
            long id, string ext01 = "", string ext02 = "", string ext03 = "", string ext04 = "", string ext05 = "")
        {
            bool ret = false;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                var queryList =
                    from t in context.TBTest
                    where t.id == id
                    select t;
                TBTest test = queryList.SingleOrDefault();

                if (test != null && test.id > 0)
                {
                    if (ext01.Length > 0) test.ext01 = ext01;
                    if (ext02.Length > 0) test.ext02 = ext02;
                    if (ext03.Length > 0) test.ext03 = ext03;
                    if (ext04.Length > 0) test.ext04 = ext04;
                    if (ext05.Length > 0) test.ext05 = ext05;
                }

                try
                {
                    ret = (context.SaveChanges() >= 1);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Records who confirmed the test; returns false for an unknown id unless other pending
        /// changes are saved.
        /// </summary>
        public static bool ConfirmTest(ConfigdataEntities context, long id, string confirmor)
        {
            bool ret = false;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                var queryList =
                    from t in context.TBTest
                    where t.id == id
                    select t;
                TBTest test = queryList.SingleOrDefault();

                if (test != null && test.id > 0)
                {
                    test.confirmor = confirmor;
                }

                try
                {
                    ret = (context.SaveChanges() >= 1);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads a TestSetting by test id; setting is null and the result false when no row with a
        /// positive id matches.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out TestSetting setting)
        {
            bool ret = false;

            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                setting = null;
                var queryList =
                    from t in context.TBTest
                    where t.id == id
                    select t;
                TBTest test = queryList.SingleOrDefault();
                if (test != null && test.id > 0)
                {
                    setting = new TestSetting();
                    DataConvertor.Convert(test, setting);
                    DBNode.GetItem(
                        context,
                        test.nodeId,
                        setting,
                        2052L);

                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Same lookup as the TestSetting overload but fills a TestNode; Delete and Export use it
        /// to test whether an id exists.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out TestNode node)
        {
            bool ret = false;
            node = null;

            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                var queryList =
                    from t in context.TBTest
                    where t.id == id
                    select t;
                TBTest test = queryList.SingleOrDefault();
                if (test != null && test.id > 0)
                {
                    node = new TestNode();
                    DataConvertor.Convert(test, node);
                    DBNode.GetItem(
                        context,
                        test.nodeId,
                        node,
                        2052L);

                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the Project-type children of parentID ordered by the node's orderNo, each filled
        /// from its node row; no matches give an empty list.
        /// </summary>
        public static void GetProjectItems(ConfigdataEntities context, long parentID, out List<TestNode> settingList)
        {
            List<TestNode> tests = new List<TestNode>();
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                var queryFirst =
                    from t in context.TBTest
                    join n in context.TBNode on t.nodeId equals n.id
                    where n.parentId == parentID && n.type == (long)TestItemType.Project
                    orderby n.orderNo
                    select t;
                // The query is run once with ToList before the loop, so DBNode.GetItem does not
                // run while that query is still being read.
                queryFirst.ToList().ForEach(t =>
                {
                    TestNode info = new TestNode();
                    DataConvertor.Convert(t, info);
                    DBNode.GetItem(
                        context,
                        t.nodeId,
                        info,
                        2052L);

                    tests.Add(info);
                });
                settingList = tests;
            }
        }

        /// <summary>
        /// Returns every Project-type item whatever its parent, ordered by orderNo.
        /// </summary>
        public static void GetProjectItems(ConfigdataEntities context, out List<TestNode> settingList)
        {
            List<TestNode> tests = new List<TestNode>();
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                var queryFirst =
                    from t in context.TBTest
                    join n in context.TBNode on t.nodeId equals n.id
                    where n.type == (long)TestItemType.Project
                    orderby n.orderNo
                    select t;
                queryFirst.ToList().ForEach(t =>
                {
                    TestNode info = new TestNode();
                    DataConvertor.Convert(t, info);
                    DBNode.GetItem(
                        context,
                        t.nodeId,
                        info,
                        2052L);

                    tests.Add(info);
                });
                settingList = tests;
            }
        }

        /// <summary>
        /// Returns the Test-type children of parentID ordered by orderNo; Delete finds the same
        /// child set through RefID.
        /// </summary>
        public static void GetTestItems(ConfigdataEntities context, long parentID, out List<TestNode> settingList)
        {
            List<TestNode> tests = new List<TestNode>();
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                var queryFirst =
                    from t in context.TBTest
                    join n in context.TBNode on t.nodeId equals n.id
                    where n.parentId == parentID && n.type == (long)TestItemType.Test
                    orderby n.orderNo
                    select t;
                queryFirst.ToList().ForEach(t =>
                {
                    TestNode info = new TestNode();
                    DataConvertor.Convert(t, info);
                    DBNode.GetItem(
                        context,
                        t.nodeId,
                        info,
                        2052L);

                    tests.Add(info);
                });
                settingList = tests;
            }
        }

        /// <summary>
        /// Returns every test whose status has Running in its low nibble, the same check DeleteTest
        /// uses to refuse a delete; results are not ordered.
        /// </summary>
        public static void GetRunningTestItems(ConfigdataEntities context, out List<TestNode> settingList)
        {
            List<TestNode> tests = new List<TestNode>();
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                List<TBTest> runningTests =
                    context.TBTest.Where(t => (t.status & 0x0F) == (int)TestRunStatus.Running).ToList();
                runningTests.ForEach(t =>
                {
                    TestNode info = new TestNode();
                    DataConvertor.Convert(t, info);
                    DBNode.GetItem(
                        context,
                        t.nodeId,
                        info,
                        2052L);

                    tests.Add(info);
                });
                settingList = tests;
            }
        }

        /// <summary>
        /// Filters non-project tests by the search fields, orders them by node createTime, and
        /// returns one page. totalNum is the count of all matches before paging. An empty text
        /// field disables its filter.
        /// </summary>
        public static void SearchItems(ConfigdataEntities context, SearchSetting searchSetting,
            int startNo, int reqNum, out List<TestNode> testList, out int totalNum)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                // Wrapped as a space, the number and a comma, so DeviceID 7 searches for " 7," and
                // cannot match inside " 17," or " 70,".
                string deviceIDStr = " " + searchSetting.DeviceID + ",";
                DateTime startDate = searchSetting.StartTime.Date;
                // The end bound is midnight after EndTime's date, so a test ending at any moment
                // on that day passes the endTime check.
                DateTime endDate = searchSetting.EndTime.AddDays(1).Date;

                List<long> projectIdList = null;
                // With a project name, only tests whose node parent is among the matching projects
                // are kept; without one, projectIdList stays null and the parent filter passes
                // everything.
                if (searchSetting.ProjectName.Length > 0)
                {
                    // The inner length check is always false here because this branch runs only
                    // for a non-empty name.
                    var projectFilter =
                        from pjt in context.TBTest
                        join pn in context.TBNode on pjt.nodeId equals pn.id
                        where (pn.type == (int)TestItemType.Project && (searchSetting.ProjectName.Length <= 0 || pn.name.Contains(searchSetting.ProjectName)))
                        select pjt.nodeId;
                    projectIdList = projectFilter.ToList();
                }

                // Any node type except Project passes. A start or end time equal to
                // DateTime.MinValue counts as unset and always passes its date check.
                var testFilter =
                    from t in context.TBTest
                    join tn in context.TBNode on t.nodeId equals tn.id
                    where (tn.type != (int)TestItemType.Project &&
                    (searchSetting.TestName.Length <= 0 || tn.name.Contains(searchSetting.TestName)) &&
                    (searchSetting.SampleNo.Length <= 0 || t.sampleNo.Contains(searchSetting.SampleNo)) &&
                    (searchSetting.FileNo.Length <= 0 || t.fileNo.Contains(searchSetting.FileNo)) &&
                    (searchSetting.ProductName.Length <= 0 || t.productName.Contains(searchSetting.ProductName)) &&
                    (searchSetting.ProductType.Length <= 0 || t.productType.Contains(searchSetting.ProductType)) &&
                    (searchSetting.ProductCategory.Length <= 0 || t.productCategory.Contains(searchSetting.ProductCategory)) &&
                    (searchSetting.ProjectNo.Length <= 0 || t.projectNo.Contains(searchSetting.ProjectNo)) &&
                    (searchSetting.Tester.Length <= 0 || t.tester == searchSetting.Tester) &&
                    (t.startTime >= startDate || t.startTime == DateTime.MinValue) &&
                    (t.endTime <= endDate || t.endTime == DateTime.MinValue) &&
                    (searchSetting.DeviceID == -1 || t.DeviceIDs.Contains(deviceIDStr)))
                    orderby tn.createTime
                    select new
                    {
                        t,
                        tn
                    };

                List<TBTest> queryList = new List<TBTest>();
                // The query is read into memory first, and the project parent filter is then
                // applied to the list.
                testFilter.ToList().Where(i => projectIdList == null || projectIdList.Contains<long>(i.tn.parentId))
                    .ToList().ForEach(i =>
                    {
                        queryList.Add(i.t);
                    });

                // The kept rows are joined with TBNode again in memory, the same conditions are
                // checked again, and the rows are ordered by createTime. The query is deferred, so
                // Count and Skip/Take each run the join.
                var queryPaging =
                    queryList.Join(context.TBNode, t => t.nodeId, tn => tn.id, (t, tn) => new { t, tn }).Where(
                    b => (
                     (searchSetting.TestName.Length <= 0 || b.tn.name.Contains(searchSetting.TestName)) &&
                     (searchSetting.SampleNo.Length <= 0 || b.t.sampleNo.Contains(searchSetting.SampleNo)) &&
                     (searchSetting.FileNo.Length <= 0 || b.t.fileNo.Contains(searchSetting.FileNo)) &&
                     (searchSetting.ProductName.Length <= 0 || b.t.productName.Contains(searchSetting.ProductName)) &&
                     (searchSetting.ProductType.Length <= 0 || b.t.productType.Contains(searchSetting.ProductType)) &&
                     (searchSetting.ProductCategory.Length <= 0 || b.t.productCategory.Contains(searchSetting.ProductCategory)) &&
                     (searchSetting.ProjectNo.Length <= 0 || b.t.projectNo.Contains(searchSetting.ProjectNo)) &&
                     (searchSetting.Tester.Length <= 0 || b.t.tester == searchSetting.Tester) &&
                     (b.t.startTime >= startDate || b.t.startTime == DateTime.MinValue) &&
                     (b.t.endTime <= endDate || b.t.endTime == DateTime.MinValue) &&
                     (searchSetting.DeviceID == -1 || b.t.DeviceIDs.Contains(deviceIDStr))
                     )).OrderBy(b => b.tn.createTime).Select(b => b.t);

                
                List<TBTest> tests = new List<TBTest>();

                totalNum = queryPaging.Count();

                // startNo is zero-based: startNo 20 with reqNum 10 returns the 21st to 30th
                // matches, and fewer near the end.
                tests = queryPaging.Skip(startNo).Take(reqNum).ToList();

                List<TestNode> nodes = new List<TestNode>();

                if (tests != null && tests.Count > 0)
                {
                    tests.ForEach(t =>
                    {
                        TestNode info = new TestNode();
                        DataConvertor.Convert(t, info);
                        DBNode.GetItem(
                            context,
                            t.nodeId,
                            info,
                            2052L);

                        nodes.Add(info);
                    });
                }
                testList = nodes;

            }
        }

        /// <summary>
        /// Updates the item when GetItem finds setting.ID and inserts it otherwise; the lookup and
        /// the write each take the lock separately.
        /// </summary>
        public static bool Export(ConfigdataEntities context, TestSetting setting)
        {
            bool ret = false;

            TestNode node = null;
            if (GetItem(context, setting.ID, out node) && node != null)
            {
                ret = Update(context, setting);
            }
            else
            {
                ret = Insert(context, setting);
            }

            return ret;
        }

        /// <summary>
        /// Adds a node and a test row from the setting. Unlike Add, no DBGuid id is assigned and no
        /// new id is returned.
        /// </summary>
        public static bool Insert(ConfigdataEntities context, TestSetting setting)
        {
            bool ret = false;

            using (new WriterLockWrapper(DBLocker.rwLock, 60000))
            {
                ret = DBNode.Insert(context, setting);
                TBTest test = new TBTest();
                DataConvertor.Convert(setting, test);
                context.TBTest.AddObject(test);

                try
                {
                    // The result of DBNode.Insert is overwritten here, so the return value
                    // reflects only whether SaveChanges wrote exactly one entry.
                    ret = (context.SaveChanges() == 1);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(e);
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks the test up by its node id instead of its own id; SingleOrDefault throws if two
        /// test rows point at the same node.
        /// </summary>
        public static bool GetItemByRefID(ConfigdataEntities context, long refId, out TestSetting setting)
        {
            bool ret = false;

            using (new ReaderLockWrapper(DBLocker.rwLock, 60000))
            {
                setting = null;
                var queryList =
                    from t in context.TBTest
                    where t.nodeId == refId
                    select t;
                TBTest test = queryList.SingleOrDefault();
                if (test != null && test.id > 0)
                {
                    setting = new TestSetting();
                    DataConvertor.Convert(test, setting);
                    DBNode.GetItem(
                        context,
                        test.nodeId,
                        setting,
                        2052L);

                    ret = true;
                }
            }

            return ret;
        }
    }
}
