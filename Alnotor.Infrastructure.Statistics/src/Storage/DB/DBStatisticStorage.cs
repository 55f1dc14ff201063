/*
 * Stores statistic records through an IDBConnection and keeps named string variables as rows of
 * the LocalVars table. Store finds each record's table and any row with the same Id. It then
 * inserts the record, writes the merged fields of an aggregate record, or passes the record on as
 * existing. For that last case the connection decides, from Replace, whether to overwrite.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    /// <summary>
    /// Хранилище статистики в базе данных. Запись определяется по Id в своей таблице: новая добавляется,
    /// существующая обновляется полями записи, если запись агрегируемая (после агрегации с сохраненной) или Replace.
    /// </summary>
    public class DBStatisticStorage : IStatisticStorage
    {
        private const string LOCAL_VARS_TABLE = "LocalVars";
        private const string NAME_FIELD = "Name";
        private const string VALUE_FIELD = "Value";

        private readonly IDBConnection _connection;

        public DBStatisticStorage(IDBConnection connection)
        {
            _connection = connection;
            // Init runs once, here, before any Open.
            _connection.Init();
        }

        public bool Open(bool immediately)
        {
            // An already open connection is reused rather than opened again.
            return _connection.IsOpened || _connection.Open(immediately);
        }

        public void Close()
        {
            _connection.Close();
        }

        public void Store(IEnumerable<IData> lines)
        {
            foreach (var data in lines)
            {
                // Null records and records without an Id cannot be matched to a row, so they are
                // skipped.
                if (data?.Id == null)
                    continue;

                var table = _connection.GetTable(data.Table);
                var stored = _connection.GetByField(table, data.Id.FieldName, data.Id.Value)?.FirstOrDefault();
                if (stored == null)
                    _connection.Add(table, data, false);
                else if (data is IAggregateData aggregate)
                    _connection.Add(table, new DictionaryData(data.Table, true) { Id = data.Id, Fields = aggregate.Aggregate(stored).Fields }, true);
                else
                    _connection.Add(table, data, true);
            }
        }

        public Stream GetStreamToSend()
        {
            return _connection.GetStream();
        }

        public void StoreLocalVar(string name, string value, bool replace)
        {
            // With replace false, an existing variable keeps its first value.
            var data = new DictionaryData(LOCAL_VARS_TABLE, replace) { Id = new IDField(NAME_FIELD, name) };
            data.Add(VALUE_FIELD, value);
            Store(new[] { data });
        }

        public string GetLoacalVar(string name)
        {
            var stored = _connection.GetByField(_connection.GetTable(LOCAL_VARS_TABLE), NAME_FIELD, name)?.FirstOrDefault();
            // Returns the stored Value field as text, or "" when the variable, its table or its
            // Value is absent.
            var value = stored?.Fields.FirstOrDefault(field => field.Key == VALUE_FIELD).Value;
            return value?.ToString() ?? "";
        }
    }
}
