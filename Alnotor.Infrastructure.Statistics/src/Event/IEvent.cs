using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
    /// <summary>
    /// Событие статистики
    /// </summary>
    public interface IEvent
    {
        /// <summary>
        /// Важное событие сохраняется сразу, минуя основной обработчик
        /// </summary>
        bool Important { get; }

        /// <summary>
        /// Данные события для хранилища
        /// </summary>
        IEnumerable<IData> GetData();
    }
}
