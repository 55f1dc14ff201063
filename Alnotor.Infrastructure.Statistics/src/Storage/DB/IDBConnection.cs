using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    /// <summary>
    /// Подключение к базе данных статистики
    /// </summary>
    public interface IDBConnection
    {
        bool IsOpened { get; }

        bool Open(bool immediately);

        void Close();

        void Init();

        /// <summary>
        /// Таблица по имени
        /// </summary>
        StatisticTable GetTable(string table);

        /// <summary>
        /// Поток с данными базы
        /// </summary>
        Stream GetStream();

        /// <summary>
        /// Добавляет запись или, если запись существует и data.Replace, обновляет ее
        /// </summary>
        /// <param name="exist">Существует ли запись по IDField (null - не известно)</param>
        void Add(StatisticTable table, IData data, bool? exist);

        /// <summary>
        /// Записи с указанным значением поля
        /// </summary>
        IEnumerable<IData> GetByField(StatisticTable table, string field, object value);
    }
}
