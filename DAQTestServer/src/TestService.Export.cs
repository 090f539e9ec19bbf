using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.EntityClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Export and import through a database file with the configuration database's tables (008
    /// MainWindow hands the file over with the file service). Rows are written with 033's Export
    /// and Insert, which keep their ids; imported projects and tests get new ids. A node whose
    /// parent folder is not in the database it is written to goes under that database's first
    /// folder of the parent's type.
    /// </summary>
    public partial class TestService
    {
        /// <summary>
        /// Writes each project with its tests, the benches their channels use and the devices of
        /// those channels and bench terminals. An unknown project id returns NodeNotFound before
        /// the file is created, so an old file is left untouched.
        /// </summary>
        public ErrorCode ExportProjects(Guid sessionID, List<long> projectIds, string file)
        {
            return Run(sessionID, context =>
            {
                List<TestSetting> settings = new List<TestSetting>();
                foreach (long id in projectIds)
                {
                    TestSetting project;
                    if (!DBTest.GetItem(context, id, out project))
                    {
                        return ErrorCode.NodeNotFound;
                    }
                    settings.Add(project);
                    List<TestNode> tests;
                    DBTest.GetTestItems(context, project.RefID, out tests);
                    foreach (TestNode test in tests)
                    {
                        TestSetting setting;
                        DBTest.GetItem(context, test.ID, out setting);
                        settings.Add(setting);
                    }
                }

                // Groups with null Channels add no channels.
                List<TestChannelSetting> channels = settings.SelectMany(s => s.Groups).Where(g => g.Channels != null).SelectMany(g => g.Channels).ToList();
                List<BenchSetting> benches = new List<BenchSetting>();
                // Ids of 0 or below mean no bench; Distinct writes each bench once. A bench id not
                // found in the database is left out.
                foreach (long benchID in channels.Select(c => c.BenchID).Where(id => id > 0).Distinct())
                {
                    BenchSetting bench;
                    if (DBBench.GetItem(context, benchID, out bench))
                    {
                        benches.Add(bench);
                    }
                }
                // Enumerated lazily inside the using, after benches has been filled.
                IEnumerable<long> deviceIDs = channels.Select(c => c.DevID)
                    .Concat(benches.SelectMany(b => b.Terminals).Select(t => t.Channel.DevID));

                // CreateFile deletes an existing file first, so a failure after this point leaves
                // a file holding only the rows written so far.
                using (ConfigdataEntities target = CreateFile(file))
                {
                    foreach (long deviceID in deviceIDs.Where(id => id > 0).Distinct())
                    {
                        DeviceSetting device;
                        bool replaced;
                        // A device id not found is skipped rather than failing the export.
                        if (DBDevice.GetItem(context, deviceID, out device) && !DBDevice.Export(target, device, out replaced))
                        {
                            return ErrorCode.DBSaveFailed;
                        }
                    }
                    // Any stops at the first failed write. Benches are written before tests.
                    if (benches.Any(bench => !DBBench.Export(target, bench)) || settings.Any(setting => !DBTest.Export(target, setting)))
                    {
                        return ErrorCode.DBSaveFailed;
                    }
                }
                return ErrorCode.Success;
            });
        }

        /// <summary>
        /// Devices and benches are written with their file ids; projects and tests are added with
        /// new ids under parentRefID. projectIds holds the projects added before any failure.
        /// </summary>
        public ErrorCode ImportProjects(Guid sessionID, string file, long parentRefID, bool overwrite, out List<long> projectIds)
        {
            List<long> added = new List<long>();
            ErrorCode code = Run(sessionID, context =>
            {
                Node parent = new Node();
                if (!DBNode.GetItem(context, parentRefID, parent))
                {
                    return ErrorCode.NodeNotFound;
                }
                // The parent is checked first, so a missing parent gives NodeNotFound even when
                // the file is missing too.
                if (!File.Exists(LocalPath(file)))
                {
                    return ErrorCode.FileNotFound;
                }
                using (ConfigdataEntities source = OpenFile(file))
                {
                    ObservableCollection<DeviceSetting> devices;
                    DBDevice.GetItems(source, out devices);
                    foreach (DeviceSetting device in devices)
                    {
                        bool replaced;
                        // A device whose folder does not exist here goes under this database's
                        // first folder of that type.
                        if (!DBDevice.Export(context, InFolder(context, device), out replaced))
                        {
                            return ErrorCode.DBSaveFailed;
                        }
                    }
                    ObservableCollection<BenchSetting> benches;
                    DBBench.GetItems(source, out benches);
                    if (benches.Any(bench => !DBBench.Export(context, InFolder(context, bench))))
                    {
                        return ErrorCode.DBSaveFailed;
                    }

                    List<TestNode> projects;
                    DBTest.GetProjectItems(source, out projects);
                    // Only projects directly under parentRefID whose name equals an imported
                    // project's name are deleted. Without overwrite, same-named projects are added
                    // beside the existing ones.
                    if (overwrite)
                    {
                        List<TestNode> present;
                        DBTest.GetProjectItems(context, parentRefID, out present);
                        foreach (TestNode old in present.Where(p => projects.Any(project => project.Name == p.Name)))
                        {
                            // A delete that stops reports DBSaveFailed and ends the import.
                            ErrorCode deleted = DeleteResult(DBTest.Delete(context, old.ID, config.DataFolder), ErrorCode.DBSaveFailed);
                            if (deleted != ErrorCode.Success)
                            {
                                return deleted;
                            }
                        }
                    }

                    foreach (TestNode node in projects)
                    {
                        TestSetting project;
                        DBTest.GetItem(source, node.ID, out project);
                        List<TestNode> tests;
                        // Tests are listed before Add, while project.RefID still names the
                        // project's node in the file; they are then placed under project.RefID as
                        // it stands after Add.
                        DBTest.GetTestItems(source, project.RefID, out tests);

                        project.ParentID = parentRefID;
                        project.ParentType = parent.Type;
                        long projectID;
                        if (!DBTest.Add(context, project, out projectID))
                        {
                            return ErrorCode.SERVER_ADD_NODE_FAILED;
                        }
                        added.Add(projectID);
                        foreach (TestNode test in tests)
                        {
                            TestSetting setting;
                            DBTest.GetItem(source, test.ID, out setting);
                            setting.ParentID = project.RefID;
                            setting.ParentType = project.Type;
                            long testID;
                            if (!DBTest.Add(context, setting, out testID))
                            {
                                return ErrorCode.SERVER_ADD_NODE_FAILED;
                            }
                        }
                    }
                }
                return ErrorCode.Success;
            });
            projectIds = added;
            return code;
        }

        /// <summary>
        /// All stops at the first failed write, and Saved reports the result; as with project
        /// export, the file is replaced first.
        /// </summary>
        public ErrorCode ExportPermits(Guid sessionID, string file)
        {
            return Run(sessionID, context =>
            {
                ObservableCollection<Permit> permits;
                DBPermission.GetItems(context, out permits);
                List<Role> roles;
                DBRole.GetAllItem(context, out roles);
                List<User> users;
                DBUser.GetAllItem(context, out users);
                using (ConfigdataEntities target = CreateFile(file))
                {
                    bool saved = permits.All(permit => DBPermission.Export(target, permit))
                        && roles.All(role => DBRole.Export(target, role))
                        && users.All(user => DBUser.Export(target, user));
                    return Saved(saved);
                }
            });
        }

        /// <summary>
        /// Permits are taken by id. A role or user replaces the one with its id, else the one with
        /// its name, else it is added (within the system's user and role limits); a user's roles
        /// follow their roles.
        /// </summary>
        public ErrorCode ImportPermits(Guid sessionID, string file)
        {
            return Run(sessionID, context =>
            {
                if (!File.Exists(LocalPath(file)))
                {
                    return ErrorCode.FileNotFound;
                }
                using (ConfigdataEntities source = OpenFile(file))
                {
                    ObservableCollection<Permit> permits;
                    DBPermission.GetItems(source, out permits);
                    // Permits are written with their file ids.
                    if (!permits.All(permit => DBPermission.Export(context, permit)))
                    {
                        return ErrorCode.DBSaveFailed;
                    }

                    // Maps a role id in the file to the id of the role it became here, so users'
                    // role links follow roles matched by name.
                    Dictionary<long, long> roleIDs = new Dictionary<long, long>();
                    List<Role> roles;
                    DBRole.GetAllItem(source, out roles);
                    foreach (Role role in roles)
                    {
                        Role present;
                        // A match by id wins over a match by name.
                        bool found = DBRole.GetItem(context, role.ID, out present) || DBRole.GetItem(context, role.Name, out present);
                        roleIDs[role.ID] = found ? present.ID : role.ID;
                        // The role-limit check runs first, so at the limit nothing is inserted.
                        ErrorCode code = found ? Saved(DBRole.Update(context, Replacing(role, present)))
                            : Added(PermissionManager.CheckRoleNum(context) && DBRole.Insert(context, InFolder(context, role)));
                        if (code != ErrorCode.Success)
                        {
                            return code;
                        }
                    }

                    List<User> users;
                    DBUser.GetAllItem(source, out users);
                    foreach (User user in users)
                    {
                        // Only each role's id is kept, mapped through roleIDs; a role id not in
                        // the file stays as it is.
                        user.Roles = user.Roles.Select(role => new Role { ID = roleIDs.ContainsKey(role.ID) ? roleIDs[role.ID] : role.ID }).ToList();
                        User present;
                        bool found = DBUser.GetItem(context, user.ID, out present) || DBUser.GetItem(context, user.Name, out present);
                        ErrorCode code = found ? Saved(DBUser.Update(context, Replacing(user, present)))
                            : Added(PermissionManager.CheckUserNum(context) && DBUser.Insert(context, InFolder(context, user)));
                        if (code != ErrorCode.Success)
                        {
                            return code;
                        }
                    }
                }
                return ErrorCode.Success;
            });
        }

        /// <summary>item takes the place of present: its ids and its place in the tree.</summary>
        private static T Replacing<T>(T item, T present) where T : Node
        {
            // item is changed in place and also returned.
            item.ID = present.ID;
            item.RefID = present.RefID;
            item.ParentID = present.ParentID;
            item.ParentType = present.ParentType;
            item.OrderNo = present.OrderNo;
            return item;
        }

        private static T InFolder<T>(ConfigdataEntities context, T node) where T : Node
        {
            // Only when ParentID is not a node in this database. "First" means the lowest orderNo
            // of ParentType; with no such folder, ParentID is left as it is.
            if (!context.TBNode.Any(n => n.id == node.ParentID))
            {
                TBNode folder = context.TBNode.Where(n => n.type == node.ParentType).OrderBy(n => n.orderNo).FirstOrDefault();
                if (folder != null)
                {
                    node.ParentID = folder.id;
                }
            }
            return node;
        }

        /// <summary>The client names the file as a Windows path under the data folder.</summary>
        private static string LocalPath(string file)
        {
            // No change on Windows; elsewhere "Exp\a.db" becomes "Exp/a.db".
            return file.Replace('\\', Path.DirectorySeparatorChar);
        }

        private ConfigdataEntities OpenFile(string file)
        {
            return new ConfigdataEntities(FileConnectionString(file));
        }

        private string FileConnectionString(string file)
        {
            // Keeps the server connection's model metadata and points the SQLite provider at the
            // file.
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(connectionString);
            builder.ProviderConnectionString = new SQLiteConnectionStringBuilder { DataSource = LocalPath(file) }.ToString();
            return builder.ToString();
        }

        /// <summary>A new file (an old one is replaced) with the tables and no rows.</summary>
        private ConfigdataEntities CreateFile(string file)
        {
            string path = LocalPath(file);
            // The folder is made before the tables. File.Delete does not throw for a missing file,
            // so the first export works.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Delete(path);
            ConfigdataDatabase.CreateTables(FileConnectionString(file));
            return OpenFile(file);
        }
    }
}
