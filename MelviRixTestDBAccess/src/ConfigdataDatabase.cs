using System;
using System.Configuration;
using System.Data.EntityClient;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Creates the configuration database that ConfigdataEntities opens: the tables of
    /// ConfigdataSchema.sql and the first data the system reads before anyone can add any.
    /// </summary>
    public static class ConfigdataDatabase
    {
        /// <summary>
        /// The node ids that the client itself names: 008 MainWindow expands the permit folder by
        /// 5117951380561823377 and opens the search folder by 5394084392306783923; 017 FuncHandler
        /// gives every device the parent 5420138352118230159.
        /// </summary>
        const long PermitFolderNodeID = 5117951380561823377;
        const long SearchFolderNodeID = 5394084392306783923;
        const long DeviceFolderNodeID = 5420138352118230159;

        /// <summary>
        /// Creates the tables and the first data in the database of the "ConfigdataEntities"
        /// connection string of the application's config file. See the overload.
        /// </summary>
        public static bool CreateIfMissing()
        {
            return CreateIfMissing(ConfigurationManager.ConnectionStrings["ConfigdataEntities"].ConnectionString);
        }

        /// <summary>
        /// Opens the SQLite database of an entity connection string (the file is made when it is
        /// missing) and, when it has no tables yet, creates them and the first data in one
        /// transaction. Returns true when it created them, false when they were there already.
        /// </summary>
        public static bool CreateIfMissing(string entityConnectionString)
        {
            string storeConnectionString = new EntityConnectionStringBuilder(entityConnectionString).ProviderConnectionString;
            using (SQLiteConnection connection = new SQLiteConnection(storeConnectionString))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    using (SQLiteCommand query = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @name", connection, transaction))
                    {
                        query.Parameters.AddWithValue("@name", "TBNode");
                        if (Convert.ToInt64(query.ExecuteScalar()) > 0)
                        {
                            return false;
                        }
                    }

                    using (SQLiteCommand schema = new SQLiteCommand(ReadSchema(), connection, transaction))
                    {
                        schema.ExecuteNonQuery();
                    }
                    AddFirstData(new Writer(connection, transaction));
                    transaction.Commit();
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the tables alone, without the first data, in the new SQLite file of an entity
        /// connection string: the files that export and import hand over.
        /// </summary>
        public static void CreateTables(string entityConnectionString)
        {
            string storeConnectionString = new EntityConnectionStringBuilder(entityConnectionString).ProviderConnectionString;
            using (SQLiteConnection connection = new SQLiteConnection(storeConnectionString))
            using (SQLiteCommand schema = new SQLiteCommand(ReadSchema(), connection))
            {
                connection.Open();
                schema.ExecuteNonQuery();
            }
        }

        private static string ReadSchema()
        {
            using (Stream stream = typeof(ConfigdataDatabase).Assembly.GetManifestResourceStream("ConfigdataSchema.sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The folders that the client's navigator asks for under the root (GetDirectoryList(0)) and
        /// under the permit folder, the system setting, one permit per PermissionType, an
        /// administrator role holding them all, the "all users" entry (User.AllUserID) that the
        /// user lists expect, and the "admin" user that the login panel offers.
        /// </summary>
        private static void AddFirstData(Writer db)
        {
            SystemSetting setting = new SystemSetting();
            db.Insert("TBSystemSetting",
                "id", DBGuid.MakeId(),
                "identifier", (long)setting.ChIdentifier,
                "baseTemp", setting.DefaultBaseTemperature,
                "interval", setting.DefaultInterval,
                "timeMode", (long)setting.TimeMode);

            db.AddFolder(DBGuid.MakeId(), 0, NodeType.Root, NodeType.ProjectFolder, "Projects");
            db.AddFolder(DBGuid.MakeId(), 0, NodeType.Root, NodeType.BenchFolder, "Benches");
            db.AddFolder(DeviceFolderNodeID, 0, NodeType.Root, NodeType.DeviceFolder, "Devices");
            db.AddFolder(PermitFolderNodeID, 0, NodeType.Root, NodeType.PermitFolder, "Access");
            long userFolder = db.AddFolder(DBGuid.MakeId(), PermitFolderNodeID, NodeType.PermitFolder, NodeType.UserFolder, "Users");
            long roleFolder = db.AddFolder(DBGuid.MakeId(), PermitFolderNodeID, NodeType.PermitFolder, NodeType.RoleFolder, "Roles");
            db.AddFolder(SearchFolderNodeID, 0, NodeType.Root, NodeType.SearchFolder, "Search");
            db.AddFolder(DBGuid.MakeId(), 0, NodeType.Root, NodeType.OfflineData, "Offline data");

            // Permit ids are not made by DBGuid (DBPermission keeps the id it is given); User.IsPermitted
            // matches PermissionConstantName with the PermissionType name and needs an id above 0.
            long roleID = DBGuid.MakeId();
            db.Insert("TBRole", "id", roleID, "nodeId", db.AddNode(roleFolder, NodeType.RoleFolder, NodeType.Role, "Administrator", 0));
            foreach (PermissionType permission in Enum.GetValues(typeof(PermissionType)))
            {
                long permitID = (long)permission + 1;
                db.Insert("TBPermit", "id", permitID, "PermissionTitle", permission.ToString(), "PermissionConstantName", permission.ToString());
                db.Insert("TBRolePermit", "id", DBGuid.MakeId(), "RoleID", roleID, "PermissionID", permitID);
            }

            // The entry that stands for every user in the access lists. It is not a person: a stringId
            // of -1 keeps it out of the user count (DBUser.GetAllItem with sysuser false), and its
            // password is 16 random bytes, so no typed text logs in as it.
            byte[] noPassword = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(noPassword);
            }
            db.AddUser(User.AllUserID, db.AddNode(userFolder, NodeType.UserFolder, NodeType.User, "AllUsers", -1), noPassword, false);

            // The password as 008 TestServerDataModel.Login sends it and PermissionManager.Authenticate
            // compares it: the MD5 of the typed text in Encoding.Default. The first one is the empty
            // text, the same as the client's Reset Password.
            long adminID = DBGuid.MakeId();
            db.AddUser(adminID, db.AddNode(userFolder, NodeType.UserFolder, NodeType.User, "admin", 0),
                MD5.Create().ComputeHash(Encoding.Default.GetBytes("")), true);
            db.Insert("TBUserRole", "id", DBGuid.MakeId(), "UserID", adminID, "RoleID", roleID);
        }

        /// <summary>
        /// Writes rows with parameterised INSERTs inside the creating transaction; nodes get the
        /// next order number in the order they are added.
        /// </summary>
        private class Writer
        {
            private readonly SQLiteConnection connection;
            private readonly SQLiteTransaction transaction;
            private readonly DateTime now = DateTime.Now;
            private long orderNo = 0;

            public Writer(SQLiteConnection connection, SQLiteTransaction transaction)
            {
                this.connection = connection;
                this.transaction = transaction;
            }

            /// <summary>Takes column names and values in turn: "id", 1, "name", "x", ...</summary>
            public void Insert(string table, params object[] columnsAndValues)
            {
                StringBuilder columns = new StringBuilder();
                StringBuilder values = new StringBuilder();
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.Transaction = transaction;
                    for (int i = 0; i < columnsAndValues.Length; i += 2)
                    {
                        string column = (string)columnsAndValues[i];
                        columns.Append(i == 0 ? "" : ", ").Append('"').Append(column).Append('"');
                        values.Append(i == 0 ? "" : ", ").Append('@').Append(column);
                        command.Parameters.AddWithValue("@" + column, columnsAndValues[i + 1]);
                    }
                    command.CommandText = string.Format("INSERT INTO \"{0}\" ({1}) VALUES ({2})", table, columns, values);
                    command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// A node visible to all users (no visibility list, as DataConvertor reads it). Returns
            /// its id.
            /// </summary>
            public long AddNode(long parentID, NodeType parentType, NodeType type, string name, long stringId)
            {
                return AddNode(DBGuid.MakeId(), parentID, parentType, type, name, stringId);
            }

            private long AddNode(long id, long parentID, NodeType parentType, NodeType type, string name, long stringId)
            {
                Insert("TBNode",
                    "id", id,
                    "type", (long)type,
                    "parentId", parentID,
                    "parentType", (long)parentType,
                    "name", name,
                    "createTime", now,
                    "updateTime", now,
                    "ownerId", 0L,
                    "orderNo", ++orderNo,
                    "stringId", stringId);
                return id;
            }

            /// <summary>A folder node with its TBDirectory row. Returns the node id.</summary>
            public long AddFolder(long nodeID, long parentID, NodeType parentType, NodeType type, string name)
            {
                AddNode(nodeID, parentID, parentType, type, name, 0);
                Insert("TBDirectory", "id", DBGuid.MakeId(), "nodeId", nodeID, "comment", "");
                return nodeID;
            }

            public void AddUser(long id, long nodeID, byte[] password, bool isSuperAdmin)
            {
                Insert("TBUser", "id", id, "nodeId", nodeID, "FullName", "", "Password", password, "Email", "", "IsSuperAdmin", isSuperAdmin);
            }
        }
    }
}
