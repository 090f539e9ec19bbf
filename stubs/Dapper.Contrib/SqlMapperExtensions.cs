// Stands in for Dapper.Contrib's TableAttribute and SqlMapperExtensions.Insert: one INSERT of the
// entity's public properties into the table its [Table] names (else the type's name), through
// Dapper, returning the new row's id (SQLite's last_insert_rowid).
using System;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName)
        {
            Name = tableName;
        }

        public string Name { get; set; }
    }

    public static class SqlMapperExtensions
    {
        public static long Insert<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            Type type = typeof(T);
            TableAttribute table = type.GetCustomAttribute<TableAttribute>(false);
            string tableName = table != null ? table.Name : type.Name;
            string[] columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => p.Name).ToArray();
            string sql = string.Format("insert into {0} ({1}) values ({2}); select last_insert_rowid()",
                tableName, string.Join(", ", columns), string.Join(", ", columns.Select(c => "@" + c)));
            return connection.ExecuteScalar<long>(sql, entityToInsert, transaction, commandTimeout);
        }
    }
}
