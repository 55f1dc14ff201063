using Alnotor.Infrastructure.Statistics.Event;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    /// <summary>
    /// Обработчик событий
    /// </summary>
    public interface IEventProcessor
    {
        bool Enabled { get; }

        void Init(IStatisticConfiguration configuration);

        void Start();

        void Stop();

        /// <summary>
        /// Принимает событие в обработку
        /// </summary>
        bool ProcessEvent(IEvent evnt);
    }
}
