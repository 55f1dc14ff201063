using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Microsoft.Data.Sqlite;

namespace Alnotor.Infrastructure.Statistics.Storage.SQLite
{
    /// <summary>
    /// База статистики в файле SQLite, зашифрованном паролем. Таблицы и столбцы создаются по мере поступления данных,
    /// типы столбцов - по SQLiteTypeHelper; значения прочих типов хранятся текстом.
    /// </summary>
    public class SQLiteFile : IDBConnection
    {
        private readonly string _path;
        private readonly string _password;
        private SqliteConnection _connection;

        public SQLiteFile(string path, string password)
        {
            _path = path;
            _password = password;
        }

        /// <summary>
        /// True only after a successful Open and until Close.
        /// </summary>
        public bool IsOpened => _connection != null;

        /// <summary>
        /// Открывает файл (создает, если его нет); false, если файл не открывается с этим паролем
        /// </summary>
        public bool Open(bool immediately)
        {
            if (IsOpened)
                return true;

            // The builder escapes the path and password into a valid connection string.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Password = _password }.ToString());
            try
            {
                connection.Open();
            }
            catch (SqliteException)
            {
                // A failed connection is disposed and _connection stays null, so a later Open
                // tries again.
                connection.Dispose();
                return false;
            }
            _connection = connection;
            return true;
        }

        public void Close()
        {
            _connection?.Dispose();
            _connection = null;
        }

        /// <summary>
        /// Подготовка не нужна: таблицы создаются при добавлении данных
        /// </summary>
        public void Init()
        {
        }

        public StatisticTable GetTable(string table)
        {
            // A null or empty name yields a null table, which Add ignores and for which GetByField
            // returns an empty list.
            return string.IsNullOrEmpty(table) ? null : new StatisticTable(this, table);
        }

        /// <summary>
        /// Копия файла, удаляемая после закрытия потока
        /// </summary>
        public Stream GetStream()
        {
            if (!File.Exists(_path))
                return null;

            // The database is copied to a temporary file so the open connection keeps its file
            // while the copy is sent; a missing database returns null.
            var copy = Path.GetTempFileName();
            File.Copy(_path, copy, true);
            return new FileDeleteFileStream(copy, FileMode.Open);
        }

        public void Add(StatisticTable table, IData data, bool? exist)
        {
            if (table == null || data?.Id == null)
                return;
            // An unknown state is resolved by querying for a row with the same Id.
            if (exist == null)
                exist = GetByField(table, data.Id.FieldName, data.Id.Value).Any();
            // An existing row is left untouched unless the record asks to replace it.
            if (exist.Value && !data.Replace)
                return;

            var columns = CreateColumns(table.Table, data);
            // The Id column is written through @id, so it is excluded here; fields that still have
            // no column (their value was null before any column existed) are dropped.
            var fields = data.Fields.Where(field => field.Key != data.Id.FieldName && columns.Contains(field.Key)).ToList();
            // Nothing but the Id to write for an existing row, so no UPDATE is issued.
            if (exist.Value && fields.Count == 0)
                return;

            using (var command = _connection.CreateCommand())
            {
                // Values go in as parameters @id, @p0, @p1… in the order of fields; table and
                // column names cannot be parameters, so they are quoted instead.
                command.Parameters.AddWithValue("@id", ToDbValue(data.Id.Value));
                for (int i = 0; i < fields.Count; i++)
                    command.Parameters.AddWithValue("@p" + i, ToDbValue(fields[i].Value));

                // Example: table "ComputerInfo", Id Name = "CPU", one field Value gives UPDATE
                // "ComputerInfo" SET "Value" = @p0 WHERE "Name" = @id.
                if (exist.Value)
                    command.CommandText = $"UPDATE {Quote(table.Table)} SET {string.Join(", ", fields.Select((field, i) => Quote(field.Key) + " = @p" + i))} WHERE {Quote(data.Id.FieldName)} = @id";
                else
                    command.CommandText = $"INSERT INTO {Quote(table.Table)} ({string.Join(", ", new[] { Quote(data.Id.FieldName) }.Concat(fields.Select(field => Quote(field.Key))))}) " +
                                          $"VALUES ({string.Join(", ", new[] { "@id" }.Concat(fields.Select((field, i) => "@p" + i)))})";
                command.ExecuteNonQuery();
            }
        }

        public IEnumerable<IData> GetByField(StatisticTable table, string field, object value)
        {
            var result = new List<IData>();
            // A missing table has no columns, so an unknown table or column returns an empty list
            // instead of failing the SELECT.
            if (table == null || !GetColumns(table.Table).Contains(field))
                return result;

            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $"SELECT * FROM {Quote(table.Table)} WHERE {Quote(field)} = @value";
                command.Parameters.AddWithValue("@value", ToDbValue(value));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The Id is rebuilt from the query arguments, and the matching column,
                        // compared case-insensitively, is left out of Fields.
                        var data = new DictionaryData(table.Table) { Id = new IDField(field, value) };
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (!string.Equals(reader.GetName(i), field, StringComparison.OrdinalIgnoreCase))
                                data.Add(reader.GetName(i), ReadValue(reader, i));
                        }
                        result.Add(data);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Создает таблицу и недостающие столбцы для данных (столбец для значения null - когда придет значение)
        /// </summary>
        private HashSet<string> CreateColumns(string table, IData data)
        {
            var columns = GetColumns(table);
            // No columns means the table does not exist yet; it is created with the Id column
            // alone, typed by the Id value.
            if (columns.Count == 0)
            {
                Execute($"CREATE TABLE {Quote(table)} ({Quote(data.Id.FieldName)} {TypeOf(data.Id.Value)})");
                columns.Add(data.Id.FieldName);
            }
            foreach (var field in data.Fields)
            {
                // HashSet.Add is true only for a name not yet present (ignoring case), so ALTER
                // TABLE runs only for missing columns, and a null value waits until a value
                // arrives.
                if (field.Value != null && columns.Add(field.Key))
                    Execute($"ALTER TABLE {Quote(table)} ADD COLUMN {Quote(field.Key)} {TypeOf(field.Value)}");
            }
            return columns;
        }

        private HashSet<string> GetColumns(string table)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $"PRAGMA table_info({Quote(table)})";
                using (var reader = command.ExecuteReader())
                {
                    // Column 1 of the table_info result is the column name.
                    while (reader.Read())
                        columns.Add(reader.GetString(1));
                }
            }
            return columns;
        }

        private void Execute(string sql)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static string Quote(string name)
        {
            // Wraps a name in double quotes and doubles the quotes inside it: a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string TypeOf(object value)
        {
            // A null value gets a TEXT column.
            return value == null ? "TEXT" : SQLiteTypeHelper.GetSQLiteType(value.GetType());
        }

        private static object ToDbValue(object value)
        {
            if (value == null)
                return DBNull.Value;
            // A non-string value of a type the helper maps to TEXT is stored as its ToString()
            // text.
            if (TypeOf(value) == "TEXT" && !(value is string))
                return value.ToString();
            return value;
        }

        private static object ReadValue(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return null;

            // The declared column type, mapped back to a .NET type, decides the conversion;
            // DateTime columns are read with GetDateTime.
            var type = SQLiteTypeHelper.GetRealType(reader.GetDataTypeName(i));
            if (type == typeof(DateTime))
                return reader.GetDateTime(i);
            var value = reader.GetValue(i);
            if (type == typeof(byte[]))
                return value;
            // Значение, которое объявленный тип столбца не вмещает без потерь (REAL в INT), возвращается как хранится
            var converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            // The value is converted to the declared type and back; only a lossless round trip is
            // accepted. Example: stored 3.0 in a column whose type maps to Int64 returns 3, while
            // 2.5 does not survive and comes back as 2.5.
            return Equals(Convert.ChangeType(converted, value.GetType(), CultureInfo.InvariantCulture), value) ? converted : value;
        }
    }
}
