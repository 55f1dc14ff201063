using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Event;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    /// <summary>
    /// Накопитель событий между итерациями обработчика
    /// </summary>
    public interface IEventCollector
    {
        /// <summary>
        /// Наибольшее число накопленных событий
        /// </summary>
        int MaxCapacity { get; set; }

        /// <summary>
        /// Добавляет событие; false, если событие отклонено
        /// </summary>
        bool AddEvent(IEvent evnt);

        /// <summary>
        /// Забирает до maxCount накопленных событий
        /// </summary>
        IEnumerable<IEvent> GetDataToStore(int maxCount);

        /// <summary>
        /// Число отклоненных событий
        /// </summary>
        int GetRejectedCount();
    }
}
