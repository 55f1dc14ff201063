using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Хранилище статистики
    /// </summary>
    public interface IStatisticStorage
    {
        bool Open(bool immediately);

        void Close();

        /// <summary>
        /// Сохраняет записи
        /// </summary>
        void Store(IEnumerable<IData> lines);

        /// <summary>
        /// Поток с данными для отправки
        /// </summary>
        Stream GetStreamToSend();

        /// <summary>
        /// Сохраняет локальную переменную
        /// </summary>
        /// <param name="replace">Перезаписать существующее значение</param>
        void StoreLocalVar(string name, string value, bool replace);

        /// <summary>
        /// Значение локальной переменной, пустая строка, если переменной нет
        /// </summary>
        string GetLoacalVar(string name);
    }
}
