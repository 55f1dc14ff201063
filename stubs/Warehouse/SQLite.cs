/*
 * Stand-in for the warehouse server's API: its SQLite table files (the common tables under
 * <DocumentsPath>/Tables), on real SQLite files through Microsoft.Data.Sqlite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Alnotor.Warehouse.SQLite
{
    public class SQLiteFile
    {
        public enum OpenType
        {
            ReadWrite,
        }

        private readonly string _path;

        public SQLiteFile(string path, OpenType openType)
        {
            _path = path;
        }

        /// <summary>
        /// A new open connection to the file, which must exist
        /// </summary>
        public SQLiteCustomConnection GetConnection()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadWrite }.ToString());
            connection.Open();
            return new SQLiteCustomConnection(connection);
        }
    }

    public class SQLiteTableFile : SQLiteFile
    {
        public SQLiteTableFile(string path, OpenType openType, DocumentTableInfo tableInfo) : base(path, openType)
        {
        }

        /// <summary>
        /// The file name of an environment table: &lt;table&gt;.db
        /// </summary>
        public static string GetEnvironmentTableFileName(string tableName) => tableName + ".db";
    }

    public class SQLiteCustomConnection : IDisposable
    {
        private readonly SqliteConnection _connection;

        public SQLiteCustomConnection(SqliteConnection connection)
        {
            _connection = connection;
        }

        public SqliteCommand CreateCommand() => _connection.CreateCommand();

        public void Dispose() => _connection.Dispose();
    }

    public class SQLiteFieldValue
    {
        public SQLiteFieldValue(string fieldName, object fieldValue)
        {
            FieldName = fieldName;
            FieldValue = fieldValue;
        }

        public string FieldName { get; }

        public object FieldValue { get; }
    }

    /// <summary>
    /// A table of a table file; each query opens its own connection
    /// </summary>
    public class SQLiteTableCommon : IDisposable
    {
        protected SQLiteTableFile _file;
        private readonly DocumentTableInfo _tableInfo;

        public SQLiteTableCommon(SQLiteTableFile file, DocumentTableInfo tableInfo)
        {
            _file = file;
            _tableInfo = tableInfo;
        }

        /// <summary>
        /// The rows whose fields equal all the filters, each as its list of field values
        /// </summary>
        public List<List<SQLiteFieldValue>> Select(List<SQLiteFieldValue> filters)
        {
            var rows = new List<List<SQLiteFieldValue>>();
            using (var connection = _file.GetConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT * FROM \"{_tableInfo.Name}\"";
                if (filters.Count > 0)
                    command.CommandText += " WHERE " + string.Join(" AND ", filters.Select((filter, i) => $"\"{filter.FieldName}\" = @p{i}"));
                for (int i = 0; i < filters.Count; i++)
                    command.Parameters.AddWithValue("@p" + i, filters[i].FieldValue ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => new SQLiteFieldValue(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i))).ToList());
                }
            }
            return rows;
        }

        public void Dispose()
        {
        }
    }
}
