namespace Alnotor.Infrastructure.Statistics.Processor.Regulator
{
    /// <summary>
    /// Регулятор нагрузки обработчика событий
    /// </summary>
    public interface IProcessorEventRegulator
    {
        /// <summary>
        /// Интервал таймера обработчика, мс
        /// </summary>
        int GetTimerInterval();

        int GetMaxCapacity();

        /// <summary>
        /// Можно ли обрабатывать данные сейчас
        /// </summary>
        bool CanProcessData();

        int GetMaxEventPerIteration();
    }
}
