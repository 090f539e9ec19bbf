using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Projects and tests as settings: both are test rows, a project's node under a folder, its
    /// tests' nodes under the project's node.
    /// </summary>
    public partial class TestService
    {
        /// <summary>
        /// The list stays null when the session check in Run fails, so callers must test the
        /// returned code before using it.
        /// </summary>
        public ErrorCode GetProjectList(Guid sessionID, long parentID, out List<TestNode> projects)
        {
            List<TestNode> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DBTest.GetProjectItems(context, parentID, out result);
                return ErrorCode.Success;
            });
            projects = result;
            return code;
        }

        public ErrorCode GetTestList(Guid sessionID, long parentID, out List<TestNode> tests)
        {
            List<TestNode> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DBTest.GetTestItems(context, parentID, out result);
                return ErrorCode.Success;
            });
            tests = result;
            return code;
        }

        public ErrorCode GetTestNode(Guid sessionID, long id, out TestNode node)
        {
            TestNode result = null;
            ErrorCode code = Run(sessionID, context => Found(DBTest.GetItem(context, id, out result)));
            node = result;
            return code;
        }

        /// <summary>
        /// Takes a test's ID and returns every test under that test's parent, the test itself
        /// included.
        /// </summary>
        public ErrorCode GetTestNodes(Guid sessionID, long testID, out List<TestNode> tests)
        {
            List<TestNode> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                TestNode test;
                if (!DBTest.GetItem(context, testID, out test))
                {
                    // An unknown test gives NodeNotFound, not an empty list, so callers can tell a
                    // missing test from a project with no tests.
                    return ErrorCode.NodeNotFound;
                }
                DBTest.GetTestItems(context, test.ParentID, out result);
                return ErrorCode.Success;
            });
            tests = result;
            return code;
        }

        public ErrorCode GetTest(Guid sessionID, long id, out TestSetting setting)
        {
            TestSetting result = null;
            ErrorCode code = Run(sessionID, context => Found(DBTest.GetItem(context, id, out result)));
            setting = result;
            return code;
        }

        public ErrorCode GetItemByRefID(Guid sessionID, long refID, out TestSetting setting)
        {
            TestSetting result = null;
            ErrorCode code = Run(sessionID, context => Found(DBTest.GetItemByRefID(context, refID, out result)));
            setting = result;
            return code;
        }

        public ErrorCode SetProject(Guid sessionID, TestSetting setting, out long id)
        {
            // The ID stays -1 unless the add or update succeeds.
            long result = -1;
            ErrorCode code = Run(sessionID, context =>
            {
                // An ID of zero or below marks a setting that was never stored, so it is added.
                // Any other ID must already exist, or Update returns NodeNotFound.
                if (setting.ID <= 0)
                {
                    return Added(DBTest.Add(context, setting, out result));
                }
                ErrorCode updated = Update(context, setting);
                if (updated == ErrorCode.Success)
                {
                    // After an update the ID is the setting's own, because DBTest.Update gives
                    // none back.
                    result = setting.ID;
                }
                return updated;
            });
            id = result;
            return code;
        }

        public ErrorCode AddTest(Guid sessionID, TestSetting setting, out long addedID)
        {
            // Stays -1 when the session check or the add fails.
            long id = -1;
            ErrorCode code = Run(sessionID, context => Added(DBTest.Add(context, setting, out id)));
            addedID = id;
            return code;
        }

        public ErrorCode UpdateTest(Guid sessionID, TestSetting setting)
        {
            return Run(sessionID, context => Update(context, setting));
        }

        /// <summary>Only a stored test is updated (DBTest.Update would add a missing one).</summary>
        private static ErrorCode Update(ConfigdataEntities context, TestSetting setting)
        {
            TestNode stored;
            // The stored node is read only to prove the ID exists.
            if (!DBTest.GetItem(context, setting.ID, out stored))
            {
                return ErrorCode.NodeNotFound;
            }
            return Saved(DBTest.Update(context, setting));
        }

        /// <summary>
        /// Deletes a project with its tests, or one test, with their data folders. A running test
        /// is kept, and so is its project: DBSaveFailed (ErrorCode has no code of its own for it).
        /// </summary>
        public ErrorCode DeleteTest(Guid sessionID, long id)
        {
            return Run(sessionID, context =>
            {
                TestNode stored;
                // Checking first lets a missing ID return NodeNotFound instead of the DBSaveFailed
                // that DeleteResult would report.
                if (!DBTest.GetItem(context, id, out stored))
                {
                    return ErrorCode.NodeNotFound;
                }
                return DeleteResult(DBTest.Delete(context, id, config.DataFolder), ErrorCode.DBSaveFailed);
            });
        }

        public ErrorCode SearchTest(Guid sessionID, SearchSetting searchSetting, int startNo, int reqNum, out List<TestNode> tests, out int totalNum)
        {
            List<TestNode> result = null;
            int total = 0;
            ErrorCode code = Run(sessionID, context =>
            {
                DBTest.SearchItems(context, searchSetting, startNo, reqNum, out result, out total);
                return ErrorCode.Success;
            });
            tests = result;
            totalNum = total;
            return code;
        }
    }
}
