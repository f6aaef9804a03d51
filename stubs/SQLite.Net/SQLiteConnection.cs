// Stand-in for SQLite.Net-PCL (not served by NuGet): the members Db.cs calls, handing the work on
// to sqlite-net-pcl. Keys come from this library's own attributes, so the tables are declared and
// written here while sqlite-net-pcl runs the SQL and reads the rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite.Net.Interop;
using Orm = SQLite.Orm;
using TableMapping = SQLite.TableMapping;

namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform { }
}

namespace SQLite.Net.Platform.Win32
{
    public class SQLitePlatformWin32 : ISQLitePlatform { }
}

namespace SQLite.Net
{
    public class SQLiteConnection
    {
        private readonly SQLite.SQLiteConnection conn;

        /// <summary>
        /// The platform argument is ignored here, while the real SQLite.Net-PCL connection makes
        /// its native SQLite calls through that platform object.
        /// </summary>
        public SQLiteConnection(ISQLitePlatform platform, string databasePath, bool storeDateTimeAsTicks = true)
        {
            conn = new SQLite.SQLiteConnection(databasePath, storeDateTimeAsTicks);
        }

        public int CreateTable<T>()
        {
            TableMapping map = conn.GetMapping<T>();
            var columns = map.Columns.Select(c => Orm.SqlDecl(c, conn.StoreDateTimeAsTicks, conn.StoreTimeSpanAsTicks)
                + (IsKey(map, c) ? " primary key" + (IsAutoIncrement(map, c) ? " autoincrement" : "") : ""));
            return conn.Execute($"create table if not exists \"{map.TableName}\" ({string.Join(", ", columns)})");
        }

        public TableQuery<T> Table<T>() where T : new()
        {
            return new TableQuery<T>(conn);
        }

        public int Insert(object obj)
        {
            TableMapping map = conn.GetMapping(obj.GetType());
            var columns = map.Columns.Where(c => !IsAutoIncrement(map, c)).ToList();
            int count = Write("insert", map, columns, obj);
            TableMapping.Column auto = map.Columns.FirstOrDefault(c => IsAutoIncrement(map, c));
            auto?.SetValue(obj, Convert.ChangeType(conn.ExecuteScalar<long>("select last_insert_rowid()"), auto.ColumnType));
            return count;
        }

        public int InsertOrReplace(object obj)
        {
            TableMapping map = conn.GetMapping(obj.GetType());
            return Write("insert or replace", map, map.Columns.ToList(), obj);
        }

        public int Update(object obj)
        {
            TableMapping map = conn.GetMapping(obj.GetType());
            TableMapping.Column key = Key(map);
            var columns = map.Columns.Where(c => c != key).ToList();
            var values = columns.Select(c => c.GetValue(obj)).Concat(new[] { key.GetValue(obj) }).ToArray();
            return conn.Execute($"update \"{map.TableName}\" set {string.Join(", ", columns.Select(c => $"\"{c.Name}\" = ?"))} where \"{key.Name}\" = ?", values);
        }

        public int Delete<T>(object primaryKey)
        {
            TableMapping map = conn.GetMapping<T>();
            return conn.Execute($"delete from \"{map.TableName}\" where \"{Key(map).Name}\" = ?", primaryKey);
        }

        public void Close()
        {
            conn.Close();
        }

        private int Write(string verb, TableMapping map, List<TableMapping.Column> columns, object obj)
        {
            return conn.Execute($"{verb} into \"{map.TableName}\" ({string.Join(", ", columns.Select(c => $"\"{c.Name}\""))}) values ({string.Join(", ", columns.Select(c => "?"))})",
                columns.Select(c => c.GetValue(obj)).ToArray());
        }

        private static TableMapping.Column Key(TableMapping map)
        {
            return map.Columns.First(c => IsKey(map, c));
        }

        private static bool IsKey(TableMapping map, TableMapping.Column column)
        {
            return Property(map, column).IsDefined(typeof(Attributes.PrimaryKeyAttribute));
        }

        private static bool IsAutoIncrement(TableMapping map, TableMapping.Column column)
        {
            return Property(map, column).IsDefined(typeof(Attributes.AutoIncrementAttribute));
        }

        private static PropertyInfo Property(TableMapping map, TableMapping.Column column)
        {
            return map.MappedType.GetProperty(column.PropertyName);
        }
    }

    /// <summary>
    /// The library's TableQuery can turn Where, OrderBy and Take into SQL, but this one only runs
    /// one select of every row, so any LINQ filtering over it happens in memory.
    /// </summary>
    public class TableQuery<T> : IEnumerable<T> where T : new()
    {
        private readonly SQLite.SQLiteConnection conn;

        internal TableQuery(SQLite.SQLiteConnection conn)
        {
            this.conn = conn;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return conn.Query<T>($"select * from \"{conn.GetMapping<T>().TableName}\"").GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute { }

    /// <summary>Derives from sqlite-net-pcl's own, which it recognises, so the member is no column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : SQLite.IgnoreAttribute { }
}
