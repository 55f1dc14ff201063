namespace Alnotor.Infrastructure.Statistics
{
    using Alnotor.Infrastructure.Statistics.Processor;
    using Alnotor.Infrastructure.Statistics.Storage;
    using Alnotor.Infrastructure.Statistics.Sender;

    /// <summary>
    /// Уставка обработчика статистики
    /// </summary>
    public class PocoStatisticConfiguration : IStatisticConfiguration
    {
        /// <summary>
        /// Создает обработчик
        /// </summary>
        /// <param name="type">Тип обработчика</param>
        public PocoStatisticConfiguration(TargetStatisticType type)
        {
            TargetType = type;
            AutoStart = true;
        }

        /// <summary>
        /// Тип обработчика
        /// </summary>
        public TargetStatisticType TargetType { get; }

        /// <summary>
        /// Запуск метрики при инициализации
        /// </summary>
        public bool AutoStart { get; set; }

        /// <summary>
        /// Хранение данных со статистикой
        /// </summary>
        public IStatisticStorage Storage { get; set; }

        /// <summary>
        /// Отправка данных со статистикой
        /// </summary>
        public IStatisticSender Sender { get; set; }

        /// <summary>
        /// Обработчик событий
        /// </summary>
        public virtual IEventProcessor EventProcessor { get; set; }
    }
}
