namespace Alnotor.Infrastructure.Statistics.Event
{
    /// <summary>
    /// Событие, которое объединяется с однотипными событиями по имени
    /// </summary>
    public interface IAggregateEvent : IEvent
    {
        string Name { get; }

        /// <summary>
        /// Объединяет событие с предыдущим событием того же имени
        /// </summary>
        /// <returns>Объединенное событие или null, если событие нужно отбросить</returns>
        IAggregateEvent Aggregate(IAggregateEvent data);
    }
}
