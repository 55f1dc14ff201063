using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Processor;

namespace Alnotor.Infrastructure.Statistics.StatisticConfigurations
{
    /// <summary>
    /// Конфигурация с дополнительными обработчиками событий
    /// </summary>
    public interface IMultiProcessorsStatisticConfiguration : IStatisticConfiguration
    {
        /// <summary>
        /// Обработчики, получающие события помимо основного
        /// </summary>
        IEnumerable<IEventProcessor> AdditionalProcessors { get; }
    }
}
