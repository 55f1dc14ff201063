namespace Alnotor.Infrastructure.Statistics
{
    using Alnotor.Infrastructure.Statistics.Processor;
    using Alnotor.Infrastructure.Statistics.Sender;
    using Alnotor.Infrastructure.Statistics.Storage;

    /// <summary>
    /// Конфигурация менеджера статистики
    /// </summary>
    public interface IStatisticConfiguration
    {
        /// <summary>
        /// Запуск метрики при инициализации
        /// </summary>
        bool AutoStart { get; }

        /// <summary>
        /// Хранение данных со статистикой
        /// </summary>
        IStatisticStorage Storage { get; }

        /// <summary>
        /// Отправка данных со статистикой
        /// </summary>
        IStatisticSender Sender { get; }

        /// <summary>
        /// Обработчик событий
        /// </summary>
        IEventProcessor EventProcessor { get; }
    }
}
