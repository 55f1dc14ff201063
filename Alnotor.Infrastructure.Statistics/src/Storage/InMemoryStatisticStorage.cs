using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage.DB;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Хранилище в памяти
    /// </summary>
    public class InMemoryStatisticStorage : IDBConnection
    {
        /// <summary>
        /// Данные
        /// </summary>
        public Dictionary<string, InMemoryTable> Data { get; }

        /// <summary>
        /// Подключен ли к источнику данных
        /// </summary>
        public bool IsOpened { get; private set; }

        /// <summary>
        /// Создает объект для работы в памяти
        /// </summary>
        public InMemoryStatisticStorage()
        {
            Data = new Dictionary<string, InMemoryTable>();
        }

        /// <summary>
        /// Подключается к памяти
        /// </summary>
        public bool Open(bool immediately)
        {
            IsOpened = true;
            return true;
        }

        /// <summary>
        /// Возвращает таблицу с данными
        /// </summary>
        /// <param name="table">Название таблицы</param>
        /// <returns>Таблица с данными</returns>
        public StatisticTable GetTable(string table)
        {
            if (string.IsNullOrEmpty(table))
                return null;
            InMemoryTable result = null;
            lock (Data)
            {
                if (Data.ContainsKey(table))
                    result = Data[table];
                else
                {
                    result = new InMemoryTable(this, table);
                    Data.Add(table, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Данные потока для чтения данных. Не поддерживается этим хранилищем.
        /// </summary>
        public System.IO.Stream GetStream()
        {
            return null;
        }

        /// <summary>
        /// Добавляет данные в таблицу
        /// </summary>
        /// <param name="table">Таблица</param>
        /// <param name="data">Данные</param>
        /// <param name="exist">Существует ли запись по IDFIeld</param>
        public void Add(StatisticTable table, IData data, bool? exist)
        {
            var dbtable = table as InMemoryTable;
            if (dbtable == null || data==null)
                return;
            var newData = new DictionaryData(table.Table);
            newData.Id = data.Id;
            newData.Replace = data.Replace;
            foreach(var field in data.Fields)
            {
                newData.Add(field.Key, field.Value);
            }
            data.Id = dbtable.AddData(newData, exist);
        }

        /// <summary>
        /// Возвращает значения по полю
        /// </summary>
        /// <param name="table">Таблица</param>
        /// <param name="field">Поле</param>
        /// <param name="value">Значение</param>
        /// <returns>Запись</returns>
        public IEnumerable<IData> GetByField(StatisticTable table, string field, object value)
        {
            var dbtable = table as InMemoryTable;
            if (dbtable == null)
                return null;

            return dbtable.GetData(field, value);
        }

        /// <summary>
        /// Закрывает соединение с памятью
        /// </summary>
        public void Close()
        {
            IsOpened = false;
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        public void Init()
        {
        }

        /// <summary>
        /// Таблица
        /// </summary>
        public class InMemoryTable : StatisticTable
        {
            private int incrementCount;

            /// <summary>
            /// Создает таблицу
            /// </summary>
            /// <param name="connection">Подключение</param>
            /// <param name="strTableName">Таблица</param>
            public InMemoryTable(IDBConnection connection, string strTableName) : base(connection, strTableName)
            {
                Rows = new Dictionary<IDField, IData>();
                incrementCount = 1;
            }
            private Dictionary<IDField,IData> Rows { get; set; }

            /// <summary>
            /// Добавление данных в память
            /// </summary>
            /// <param name="last">Данные</param>
            /// <param name="exist">Флаг существования</param>
            /// <returns>Идентификатор</returns>
            public IDField AddData(IData last, bool? exist)
            {
                IDField id = last.Id;
                if (id == null || id.Value==null)
                    return id;
                lock (Rows)
                {
                    if (id.Value is int && (int)id.Value == 0)
                        id.Value = incrementCount++;
                    if (exist != null)
                    {
                        if (exist.Value)
                        {
                            if (last.Replace)
                            {
                                Rows[last.Id] = last;
                            }
                            return id;
                        }
                        else
                        {
                            Rows.Add(last.Id, last);
                            return id;
                        }
                    }
                    if (Rows.ContainsKey(last.Id))
                    {
                        if (last.Replace)
                        {
                            Rows[last.Id] = last;
                            return id;
                        }
                    }
                    else
                    {
                        Rows.Add(last.Id, last);
                        return id;
                    }
                }
                return null;
            }

            /// <summary>
            /// Получение данных
            /// </summary>
            /// <param name="field">Поле</param>
            /// <param name="value">Значение</param>
            /// <returns>Найденные элементы</returns>
            public IEnumerable<IData> GetData(string field, object value)
            {
                if (string.IsNullOrEmpty(field))
                    yield break;
                lock (Rows)
                {
                    var id = new IDField(field, value);
                    if (Rows.ContainsKey(id))
                        yield return Rows[id];
                }
            }
        }
    }
}
