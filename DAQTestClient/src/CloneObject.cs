/*
 * Holds one copied item for copy and paste on a node tree and later adds it back to the test
 * server as a new entry. The Clone methods fetch or copy one of four items: a test directory, a
 * project, the active panel's test setting with its display settings, or a generic node. Each
 * Clone method keeps at most one of the four by clearing the others. CanCopyExecute and
 * CanPasteExecute decide from node types and handlers whether the commands apply. ExecutePaste
 * renames the held copy with GenerateName, places it next to or under the target node, and adds it
 * through the service or a node handler. LoadDisplaySetting and SaveDisplaySetting move display
 * settings to a .pts file beside the test's trend data, either in the local data folder or through
 * the file service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using MelviRix.TestServer;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.FileService;
using MelviRix.Monitor;
using MelviRix.Test.Panel;

namespace IxvoTro
{
    /// <summary>
    /// State lives in the fields below between a Clone call and ExecutePaste; a paste does not
    /// clear the held copy, so the same copy can be pasted again.
    /// </summary>
    public class CloneObject
    {
        /// <summary>
        /// Test setting copied from the active work panel; within this class only CloneTestSetting
        /// sets it, and every other Clone method clears it.
        /// </summary>
        public TestSetting cloneTestSetting;
        /// <summary>
        /// Display settings cloned together with cloneTestSetting; only CloneTestSetting changes
        /// it, and ExecutePaste reads it only in the test-setting branch.
        /// </summary>
        private DisplaySetting cloneDispSetting;
        /// <summary>
        /// Project fetched by CloneProject; although typed TestSetting, ExecutePaste adds it with
        /// AddTest and reports it as a Project node.
        /// </summary>
        private TestSetting cloneProject;
        /// <summary>
        /// Directory copy made by CloneTestDirectory; ExecutePaste checks it before any other held
        /// item.
        /// </summary>
        private TestDirectory cloneTestDirectory;
        /// <summary>
        /// Generic node copied through the handler for its type by CloneNode; ExecutePaste checks
        /// it last.
        /// </summary>
        public Node cloneNode;

        /// <summary>
        /// Fetches the directory for the node's ID from the server and keeps a CloneDirectory copy
        /// of it rather than the fetched object.
        /// </summary>
        public void CloneTestDirectory(Node activeNode)
        {
            TestDirectory dir = null;

            // Execute runs the delegate against a service client; dir is filled through the
            // captured out variable, and the returned status is checked together with it.
            ErrorCode error = TestServiceExecutor.Execute(delegate(TestServiceClient client)
            {
                client.GetDirectory(activeNode.ID, out dir, 2052L);
            });

            // A failed call or a null result clears all four held items, so CanPasteExecute then
            // returns false for every target; cloneDispSetting is left as it was in both branches.
            if (error == ErrorCode.SUCCESS && dir != null)
            {
                this.cloneTestDirectory = dir.CloneDirectory();
                this.cloneProject = null;
                this.cloneTestSetting = null;
                this.cloneNode = null;
            }
            else
            {
                this.cloneTestDirectory = null;
                this.cloneProject = null;
                this.cloneTestSetting = null;
                this.cloneNode = null;
            }
        }

        /// <summary>
        /// Same pattern as CloneTestDirectory, but fetches the project with GetProject and keeps a
        /// CloneProject copy; on failure all four items are cleared.
        /// </summary>
        public void CloneProject(Node activeNode)
        {
            TestSetting prj = null;

            ErrorCode error = TestServiceExecutor.Execute(delegate(TestServiceClient client)
            {
                client.GetProject(activeNode.ID, out prj);
            });

            if (error == ErrorCode.SUCCESS && prj != null)
            {
                this.cloneTestDirectory = null;
                this.cloneProject = prj.CloneProject();
                this.cloneTestSetting = null;
                this.cloneNode = null;
            }
            else
            {
                this.cloneTestDirectory = null;
                this.cloneProject = null;
                this.cloneTestSetting = null;
                this.cloneNode = null;
            }
        }

        /// <summary>
        /// Copies the test and display settings of the active work panel, but only when that panel
        /// implements ITestRunner; any other panel, or none, counts as a failed copy.
        /// </summary>
        public void CloneTestSetting(WorkPanelSelector workPanelSelector)
        {
            TestSetting testSetting = null;
            DisplaySetting dispSetting = null;

            if (workPanelSelector.ActivePanel != null && workPanelSelector.ActivePanel is ITestRunner)
            {
                ITestRunner panel = workPanelSelector.ActivePanel as ITestRunner;
                testSetting = panel.GetTestSetting();
                dispSetting = panel.GetDispSetting();
            }

            // Only the test setting decides success; a missing display setting still keeps the
            // test copy, with cloneDispSetting set to null so one from an earlier copy is not
            // pasted with it.
            if (testSetting != null)
            {
                this.cloneTestDirectory = null;
                this.cloneProject = null;
                this.cloneTestSetting = testSetting.CloneTest();

                if (dispSetting != null)
                {
                    this.cloneDispSetting = DisplaySettingHelper.Clone(dispSetting);
                }
                else
                {
                    this.cloneDispSetting = null;
                }
                this.cloneNode = null;
            }
            else
            {
                this.cloneTestDirectory = null;
                this.cloneProject = null;
                this.cloneTestSetting = null;
                this.cloneDispSetting = null;
                this.cloneNode = null;
            }
        }

        /// <summary>
        /// Asks the handler for the node's type to copy it by ID; with no handler, or when CopyNode
        /// returns false, cloneNode becomes null. The other three items are cleared in either case.
        /// </summary>
        public void CloneNode(Node activeNode)
        {
            INodeHandler handler = GetNodeHandler(activeNode.Type);
            Node cloneNode = null;

            bool visited = false;
            if (handler != null)
            {
                visited = handler.CopyNode(activeNode.ID, out cloneNode);
            }

            if (visited)
            {
                this.cloneNode = cloneNode;
            }
            else
            {
                this.cloneNode = null;
            }

            this.cloneTestSetting = null;
            this.cloneTestDirectory = null;
            this.cloneProject = null;

        }

        /// <summary>
        /// Copy is allowed outright for project subfolders and projects, for tests only when
        /// ParentID is non-zero, and for any other node only if a handler exists and permits
        /// NodeActionType.Copy. Example: a Test with ParentID 0 passes only if its handler allows
        /// Copy.
        /// </summary>
        public bool CanCopyExecute(Node activeNode)
        {
            bool canCopy = false;
            
            INodeHandler nodeHandler = GetNodeHandler(activeNode.Type);

            // && binds tighter than ||, so the handler check forms one alternative on its own.
            if (activeNode.Type == (long)NodeType.ProjectSubFolder
                || activeNode.Type == (long)NodeType.Project
                || ((activeNode.Type == (long)NodeType.Test)
                 && (activeNode.ParentID != 0))
                || nodeHandler != null && nodeHandler.CanDoAction(activeNode, NodeActionType.Copy, null))
            {
                canCopy = true;
            }

            return canCopy;
        }

        /// <summary>
        /// Tests each held item against the target and returns true if any test passes. A directory
        /// or project pastes where the target's parent is a project subfolder or the root; a test
        /// setting pastes onto a project, or onto a node whose parent is a project.
        /// </summary>
        public bool CanPasteExecute(Node activeNode)
        {
            bool canPaste = false;

            if (this.cloneProject != null)
            {
                if (activeNode.ParentType == (long)NodeType.ProjectSubFolder || activeNode.ParentType == (long)NodeType.Root)
                {
                    canPaste = true;
                }
            }

            if (this.cloneTestDirectory != null)
            {
                if (activeNode.ParentType == (long)NodeType.ProjectSubFolder || activeNode.ParentType == (long)NodeType.Root)
                {
                    canPaste = true;
                }
            }

            if (this.cloneTestSetting != null)
            {
                if (activeNode.ParentType == (long)NodeType.Project || activeNode.Type == (long)NodeType.Project)
                {
                    canPaste = true;
                }
            }

            INodeHandler nodeHandler = GetNodeHandler(activeNode.Type);

            // A held node pastes as a sibling when the target has the same type and its handler
            // allows PasteSiblingNode. It pastes as a child when the handler's sub-node type
            // matches and PasteSubNode is allowed. Both checks use the target's handler, not the
            // copy's.
            if (this.cloneNode != null)
            {
                if (activeNode.Type == this.cloneNode.Type
                    && nodeHandler != null && nodeHandler.CanDoAction(activeNode, NodeActionType.PasteSiblingNode, cloneNode))
                {
                    canPaste = true;
                }
                else if ((nodeHandler != null && nodeHandler.GetSubNodeType() == this.cloneNode.Type)
                    && nodeHandler.CanDoAction(activeNode, NodeActionType.PasteSubNode, cloneNode))
                {
                    canPaste = true;
                }
            }

            return canPaste;
        }

        /// <summary>
        /// Adds the first held item, in the order directory, project, test setting, node, and
        /// returns the service status. The new ID comes back through pastedID and the added node's
        /// type through pastedNodeType. With nothing held it returns SUCCESS, pastedID -1 and the
        /// default NodeType.
        /// </summary>
        public ErrorCode ExecutePaste(Node activeNode, List<Node> nodes, out NodeType pastedNodeType, out long pastedID)
        {
            // -1 stays in pastedID whenever no add succeeds in setting an ID.
            long id = -1;
            pastedNodeType = default(NodeType);

            ErrorCode error = ErrorCode.SUCCESS;

            // Directories and projects always become siblings of the target: they take its
            // ParentID and ParentType, the current user as owner, and fresh create and update
            // times.
            if (this.cloneTestDirectory != null)
            {
                // The held copy is changed in place, so a later paste of the same copy starts from
                // the name and parent set here; nodes is the list of existing names to avoid.
                this.cloneTestDirectory.Name = GenerateName(this.cloneTestDirectory, nodes);
                this.cloneTestDirectory.ParentID = activeNode.ParentID;
                this.cloneTestDirectory.ParentType = activeNode.ParentType;
                this.cloneTestDirectory.OwnerID = TestServerDataModel.DataModel.CurrentUser.ID;
                this.cloneTestDirectory.CreateTime = DateTime.Now;
                this.cloneTestDirectory.UpdateTime = DateTime.Now;

                error = TestServiceExecutor.Execute(delegate(TestServiceClient client)
                {
                    client.AddDirectory(this.cloneTestDirectory, out id);
                });

                if (error == ErrorCode.SUCCESS)
                {
                    pastedNodeType = NodeType.ProjectSubFolder;
                }
            }
            else if (this.cloneProject != null)
            {
                this.cloneProject.Name = GenerateName(this.cloneProject, nodes);
                this.cloneProject.ParentID = activeNode.ParentID;
                this.cloneProject.ParentType = activeNode.ParentType;
                this.cloneProject.OwnerID = TestServerDataModel.DataModel.CurrentUser.ID;
                this.cloneProject.CreateTime = DateTime.Now;
                this.cloneProject.UpdateTime = DateTime.Now;

                error = TestServiceExecutor.Execute(delegate(TestServiceClient client)
                {
                    client.AddTest(this.cloneProject, out id);
                });

                if (error == ErrorCode.SUCCESS)
                {
                    pastedNodeType = NodeType.Project;
                }
            }
            else if (this.cloneTestSetting != null)
            {
                this.cloneTestSetting.Name = GenerateName(this.cloneTestSetting, nodes);

                this.cloneTestSetting.OwnerID = TestServerDataModel.DataModel.CurrentUser.ID;
                // A Test target makes the copy its sibling, while a Project target makes it a
                // child with the project's RefID as ParentID; any other target leaves the parent
                // the copy already had.
                if (activeNode.Type == (long)NodeType.Test)
                {
                    this.cloneTestSetting.ParentID = activeNode.ParentID;
                    this.cloneTestSetting.ParentType = activeNode.ParentType;
                }
                else if (activeNode.Type == (long)NodeType.Project)
                {
                    this.cloneTestSetting.ParentID = activeNode.RefID;
                    this.cloneTestSetting.ParentType = activeNode.Type;
                }

                // The setting is wrapped by the factory so ResetStatusInfo runs on it before
                // GetCompleteSetting builds the record that is sent to AddTest.
                ITestExtendable test = TestSettingFactory.CreateTestSetting(this.cloneTestSetting);
                if (test != null)
                {
                    test.ResetStatusInfo();

                    error = TestServiceExecutor.Execute(delegate(TestServiceClient client)
                    {
                        TestSetting project = null;
                        // The project is the one the setting goes under: ParentID names its node.
                        if (client.GetItemByRefID(this.cloneTestSetting.ParentID, out project) == ErrorCode.SUCCESS)
                        {
                            TestSetting cloneTestSetting = test.GetCompleteSetting();
                            // The new test's Ext05 is built from the parent project's Ext05 and
                            // the test's name with JoinSettingParam.
                            cloneTestSetting.Ext05 = TestSetting.JoinSettingParam(project.Ext05, cloneTestSetting.Name);

                            error = client.AddTest(cloneTestSetting, out id);
                            // Display settings are saved only after AddTest gives an ID above 0;
                            // the test is read back by that ID and the .pts file is written for
                            // the record as the server returned it.
                            if (cloneDispSetting != null)
                            {
                                if (error == ErrorCode.SUCCESS && id > 0)
                                {
                                    error = client.GetProject(id, out cloneTestSetting);
                                }
                                
                                if (error == ErrorCode.SUCCESS)
                                {
                                    CloneObject.SaveDisplaySetting(cloneTestSetting, this.cloneDispSetting);
                                }
                            }
                        }

                    });
                }

                if (error == ErrorCode.SUCCESS)
                {
                    // The reported type is taken from the held setting's own Type field.
                    pastedNodeType = (NodeType)this.cloneTestSetting.Type;
                }
            }
            else if (this.cloneNode != null)
            {
                // The handler is chosen by the copy's type here, whereas CanPasteExecute uses the
                // target's handler.
                INodeHandler nodeHandler = GetNodeHandler(this.cloneNode.Type);

                this.cloneNode.Name = GenerateName(this.cloneNode, nodes);

                // A target of the same type makes the copy a sibling under the target's parent;
                // otherwise it becomes a child with the target's RefID as ParentID, matching the
                // PasteSubNode case in CanPasteExecute.
                if (this.cloneNode.Type == activeNode.Type)
                {
                    this.cloneNode.ParentID = activeNode.ParentID;
                    this.cloneNode.ParentType = activeNode.ParentType;
                }
                else
                {
                    this.cloneNode.ParentID = activeNode.RefID;
                    this.cloneNode.ParentType = activeNode.Type;
                }

                this.cloneNode.OwnerID = TestServerDataModel.DataModel.CurrentUser.ID;
                this.cloneNode.CreateTime = DateTime.Now;
                this.cloneNode.UpdateTime = DateTime.Now;

                // PasteNode is tried first and AddNode only if it returns false;
                // SERVER_ADD_NODE_FAILED is returned only when both fail.
                if (nodeHandler != null)
                {
                    if (nodeHandler.PasteNode(this.cloneNode, out id))
                    {
                        pastedNodeType = (NodeType)this.cloneNode.Type;
                    }
                    else if (nodeHandler.AddNode(this.cloneNode, out id))
                    {
                        pastedNodeType = (NodeType)this.cloneNode.Type;
                    }
                    else
                    {
                        error = ErrorCode.SERVER_ADD_NODE_FAILED;
                    }
                }
            }

            pastedID = id;
            return error;
        }

        /// <summary>
        /// Reads display settings from the .pts file whose path is MakeTrendDataFilePath with its
        /// extension changed. Returns true, with dispSetting set, only when the load succeeds; any
        /// exception is swallowed and gives false.
        /// </summary>
        public static bool LoadDisplaySetting(TestSetting testSetting, out DisplaySetting dispSetting)
        {
            bool result = false;
            dispSetting = null;
            try
            {
                String tmpFile = "";
                // With local access the file is read straight from the data folder; otherwise it
                // is downloaded to a temp path, loaded from there, then deleted.
                if (TestServerDataModel.DataModel.IsLocalAccess)
                {
                    tmpFile = TestServerDataModel.DataModel.SystemSetting.DataFolder + testSetting.MakeTrendDataFilePath();
                    tmpFile = Path.ChangeExtension(tmpFile, ".pts");

                    dispSetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
                    if (dispSetting.Load(tmpFile))
                    {
                        // ResetMarks is applied to every loaded setting before it is returned.
                        dispSetting.ResetMarks();
                        result = true;
                    }
                    else
                    {
                        dispSetting = null;
                    }
                }
                else
                {
                    tmpFile = Path.GetTempFileName();
                    tmpFile = Path.ChangeExtension(tmpFile, ".pts");
                    if (FileServiceHelper.DownloadFile(Path.ChangeExtension(testSetting.MakeTrendDataFilePath(), ".pts"), tmpFile) == FileErrorCode.None)
                    {
                        dispSetting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
                        if (dispSetting.Load(tmpFile))
                        {
                            dispSetting.ResetMarks();
                            result = true;
                        }
                        else
                        {
                            dispSetting = null;
                        }
                        // Runs only after a successful download, and whether or not Load
                        // succeeded.
                        File.Delete(tmpFile);
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Writes dispSetting to the same .pts path LoadDisplaySetting reads from, returning true
        /// only when the save succeeds and, for remote access, the upload too. Nothing is written
        /// when ProductMode is "UL"; a null dispSetting or any exception gives false.
        /// </summary>
        public static bool SaveDisplaySetting(TestSetting testSetting, DisplaySetting dispSetting)
        {
            bool ret = false;
            try
            {
                if (TestServerDataModel.DataModel.ProductMode != "UL")
                {
                    String tmpFile = "";
                    if (TestServerDataModel.DataModel.IsLocalAccess)
                    {
                        tmpFile = TestServerDataModel.DataModel.SystemSetting.DataFolder + testSetting.MakeTrendDataFilePath();
                        tmpFile = Path.ChangeExtension(tmpFile, ".pts");
                        String dirName = Path.GetDirectoryName(tmpFile);
                        // The folder is created first because Save writes to a path whose
                        // directory may not exist.
                        if (!Directory.Exists(dirName))
                        { 
                            Directory.CreateDirectory(dirName);
                        }
                        if (dispSetting != null
                            && dispSetting.Save(tmpFile))
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        // Remote access saves to a temp file and uploads it to the relative .pts
                        // path; the temp file is deleted after the upload attempt, whether or not
                        // the upload succeeded.
                        tmpFile = Path.GetTempFileName();
                        tmpFile = Path.ChangeExtension(tmpFile, ".pts");

                        String destFile = testSetting.MakeTrendDataFilePath();
                        destFile = Path.ChangeExtension(destFile, ".pts");

                        if (dispSetting != null
                            && dispSetting.Save(tmpFile))
                        {
                            if (FileServiceHelper.UploadFile(tmpFile, destFile) == FileErrorCode.None)
                            {
                                ret = true;
                            }
                            File.Delete(tmpFile);
                        }
                    }
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Sets dataPerLine to 1 in every group of the given display setting.
        /// </summary>
        private static void ResetDisplaySetting(DisplaySetting displaySetting)
        {
            for (int i = 0; i < displaySetting.groups.Length; i++ )
            {
                displaySetting.groups[i].dataPerLine = 1;
            }
        }

        /// <summary>
        /// Builds a name for a pasted copy that avoids names of same-type nodes in nodes. A
        /// trailing "_N" with N non-zero counts as a counter and is stripped to give the base name.
        /// If a same-type node is named base + "_" + three digits, or has exactly the copy's name,
        /// the result is base plus the lowest unused number from 001; otherwise it is the base
        /// unchanged.
        /// </summary>
        private string GenerateName(Node activeNode, List<Node> nodes)
        {
            string name = "";
            int num = 0;
            string preName = "";

            // Example: "Test_002" splits into "Test" and "002", so num is 2 and preName is "Test";
            // "Run_000" or "Run_x" gives num 0, and the full name is kept as preName.
            string[] tmp = activeNode.Name.Split(new Char[] { '_' });
            num = ToInt(tmp[tmp.Length - 1]);

            List<int> nums = new List<int>();

            if (tmp.Count() == 1 || num == 0)
            {
                preName = activeNode.Name;
            }
            else
            {
                preName = activeNode.Name.Substring(0, activeNode.Name.Length - tmp[tmp.Length - 1].Length - 1);
            }

            nodes.ForEach(delegate(Node node)
            {
                if (node.Type == activeNode.Type)
                {
                    // Only names ending in "_" plus exactly three characters that parse to a
                    // non-zero number count: "Test_001" adds 1, while "Test_01" or "Test_000" adds
                    // nothing.
                    if (node.Name.Length > 4 && node.Name.Substring(0, node.Name.Length - 4) == preName
                        && node.Name[node.Name.Length - 4] == '_'
                        && ToInt(node.Name.Substring(node.Name.Length - 3)) != 0)
                    {
                        nums.Add(ToInt(node.Name.Substring(node.Name.Length - 3)));
                    }
                }
            });

            // Example: copying "Alpha" when an "Alpha" already exists leaves nums empty, but this
            // match still forces numbering, so the result is "Alpha_001".
            Node equalNameNode = (from node in nodes
                                    where node.Type == activeNode.Type && node.Name == activeNode.Name
                                    select node).FirstOrDefault();

            if (nums.Count > 0 || equalNameNode != null)
            {
                // Takes the smallest i from 1 that is not in nums: with nums {1, 3} it picks 2,
                // giving "Test_002".
                for (int i = 1; i <= 999; i++)
                {
                    num = i;

                    if (!nums.Contains(i))
                    {
                        break;
                    }
                }
                // {0:000} pads to three digits, matching the three-character suffix the scan above
                // recognises.
                name = preName + "_" + string.Format("{0:000}", num);
            }
            else
            {
                name = preName;
            }

            return name;
        }

        /// <summary>
        /// Returns the string's int value, or 0 when Convert.ToInt32 throws, as for non-digits or
        /// values outside the int range; a null string also gives 0. GenerateName treats 0 as "no
        /// counter".
        /// </summary>
        private int ToInt(String no)
        {
            int i = 0;

            try
            {
                i = Convert.ToInt32(no);
            }
            catch { }

            return i;

        }

        /// <summary>
        /// Looks up the handler for a node type through NodeHandlerFactory; every caller in this
        /// class checks the result for null before using it.
        /// </summary>
        protected INodeHandler GetNodeHandler(long type)
        {
            return NodeHandlerFactory.GetHandler(type);
        }

    }
}
