/*
 * Keeps a SQLite database file next to the executable for the dashboard, mapping rows to classes
 * with Dapper and Dapper.Contrib. The constructor creates the tables once from an embedded script.
 * Each Insert or QueryList call opens its own connection and disposes it, so no connection is
 * shared between calls.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace DAQTestWebServer.Api.Dashborad
{
    class DBHelper
    {
        /// <summary>
        /// Resolved against the application base directory, so the file's location does not depend
        /// on the current working directory.
        /// </summary>
        string dbpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dashborad.db3");
        public DBHelper()
        {
            // A new database file gets the dashboard's tables (dashborad.sql, shipped in the exe).
            if (!File.Exists(dbpath))
            {
                using (var client = CreateClient())
                using (var reader = new StreamReader(typeof(DBHelper).Assembly.GetManifestResourceStream("dashborad.sql")))
                {
                    client.Execute(reader.ReadToEnd());
                }
            }
        }

        SQLiteConnection CreateClient()
        {
            var client = new SQLiteConnection("Data Source=" + dbpath + ";Version=3");
            return client;
        }

        public bool Insert<T>(T data) where T: class,new()
        {
            using (var client =  CreateClient())
            {
                // True when Dapper.Contrib's Insert returns a positive value; the target table
                // comes from the type's Table attribute.
                return client.Insert(data)>0;
            }
        }

        public List<T> QueryList<T>(string sql) where T : class, new()
        {
            using (var client = CreateClient())
            {
                // The sql text is run as given, and columns map onto T's properties by name.
                var data = client.Query<T>(sql);

                return data.ToList();
            }
        }
    }
}
