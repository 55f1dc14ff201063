/*
 * Buffers events in a first-in, first-out queue bounded by MaxCapacity, with every queue access
 * under a lock on the queue so producers and the consumer can run on different threads. Adds past
 * capacity are refused and counted. Lowering MaxCapacity drops nothing already queued; it only
 * refuses adds until the count falls below the new limit.
 */
using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Event;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    /// <summary>
    /// Очередь событий ограниченной емкости: события сверх MaxCapacity отклоняются и считаются
    /// </summary>
    public class QueueEventCollector : IEventCollector
    {
        private readonly Queue<IEvent> _events = new Queue<IEvent>();
        /// <summary>
        /// Total refused adds; it is never reset.
        /// </summary>
        private int _rejected;

        public QueueEventCollector(int maxCapacity)
        {
            MaxCapacity = maxCapacity;
        }

        public int MaxCapacity { get; set; }

        public bool AddEvent(IEvent evnt)
        {
            lock (_events)
            {
                // With MaxCapacity 100 and 100 events queued, the 101st is refused and _rejected
                // grows by one.
                if (_events.Count >= MaxCapacity)
                {
                    _rejected++;
                    return false;
                }
                _events.Enqueue(evnt);
                return true;
            }
        }

        /// <summary>
        /// Забирает события по одному по мере перебора: не перебранные остаются в очереди
        /// </summary>
        public IEnumerable<IEvent> GetDataToStore(int maxCount)
        {
            for (int i = 0; i < maxCount; i++)
            {
                IEvent evnt;
                // The lock is taken per event and released before yielding, so AddEvent is not
                // blocked while the caller processes an event.
                lock (_events)
                {
                    if (_events.Count == 0)
                        yield break;
                    evnt = _events.Dequeue();
                }
                yield return evnt;
            }
        }

        public int GetRejectedCount()
        {
            // Read under the same lock as the increments it counts.
            lock (_events)
                return _rejected;
        }
    }
}
