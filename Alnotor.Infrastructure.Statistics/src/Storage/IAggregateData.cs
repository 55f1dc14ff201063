namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Запись, которая объединяется с сохраненной записью
    /// </summary>
    public interface IAggregateData : IData
    {
        /// <summary>
        /// Объединяет запись с сохраненной
        /// </summary>
        /// <returns>Запись с полями для обновления</returns>
        IData Aggregate(IData lastData);
    }
}
