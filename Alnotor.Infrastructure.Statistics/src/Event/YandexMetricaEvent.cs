using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
    /// <summary>
    /// Событие для Яндекс Метрики
    /// </summary>
    public class YandexMetricaEvent : IEvent
    {
        private readonly YandexMetricaData _data;

        /// <param name="data">Данные события</param>
        /// <param name="forYandexProcessorOnly">Событие получает только обработчик Яндекс Метрики</param>
        public YandexMetricaEvent(YandexMetricaData data, bool forYandexProcessorOnly = false)
        {
            _data = data;
            ForYandexProcessorOnly = forYandexProcessorOnly;
        }

        public bool ForYandexProcessorOnly { get; }

        public bool Important => false;

        public IEnumerable<IData> GetData()
        {
            yield return _data;
        }
    }
}
