using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Запись для хранилища
    /// </summary>
    public interface IData
    {
        /// <summary>
        /// Поле и значение, по которым запись уникальна в таблице
        /// </summary>
        IDField Id { get; set; }

        /// <summary>
        /// Поля и значения записи
        /// </summary>
        IEnumerable<KeyValuePair<string, object>> Fields { get; }

        /// <summary>
        /// Таблица
        /// </summary>
        string Table { get; }

        /// <summary>
        /// Существующая запись перезаписывается
        /// </summary>
        bool Replace { get; }
    }
}
