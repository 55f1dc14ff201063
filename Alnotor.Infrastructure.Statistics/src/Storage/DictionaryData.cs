using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Данные для обработки
    /// </summary>
    public class DictionaryData : IData
    {
        /// <summary>
        /// Создать данные для обновления записи
        /// </summary>
        /// <param name="table">Таблица</param>
        /// <param name="replace">Значения должны быть перезаписаны</param>
        public DictionaryData(string table, bool replace) :this(table)
        {
            Replace = replace;
        }

        /// <summary>
        /// Создать данные для обновления записи
        /// </summary>
        /// <param name="table">Таблица</param>
        public DictionaryData(string table)
        {
            Table = table;           
            Fields = new Dictionary<string, object>();
        }

        /// <summary>
        /// Данные для определения записи
        /// </summary>
        public IDField Id { get; set; }

        /// <summary>
        /// Новые поля и данные для сохранения
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> Fields { get; set; }

        /// <summary>
        /// Имя таблицы, в которой нужно обновить данные
        /// </summary>
        public string Table { get; private set; }

        /// <summary>
        /// Указывает, что поля должны быть перезаписаны
        /// </summary>
        public virtual bool Replace { get; set; }

        /// <summary>
        /// Добавляет поле и значение для обновления, внимание, что будут обновлены только поля, которые указаны в таблице
        /// </summary>
        /// <param name="key">Имя поля</param>
        /// <param name="value">Значение</param>
        public void Add(string key, object value)
        {
            ((Dictionary<string, object>)Fields).Add(key, value);
        }
    }
}
