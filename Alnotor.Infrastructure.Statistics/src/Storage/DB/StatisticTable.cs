namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    /// <summary>
    /// Таблица базы данных статистики
    /// </summary>
    public class StatisticTable
    {
        public StatisticTable(IDBConnection connection, string table)
        {
            Table = table;
        }

        /// <summary>
        /// Имя таблицы
        /// </summary>
        public string Table { get; }
    }
}
