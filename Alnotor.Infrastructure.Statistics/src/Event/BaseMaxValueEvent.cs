/*
 * Records an integer value under a group name along with its running maximum. Same-named events
 * are merged through Aggregate, and GetData turns the result into one max-counter row for the
 * configured table. SendEvent builds such an event and hands it to the shared Statistic instance.
 */
using Alnotor.Infrastructure.Statistics.Storage;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Event
{
    public class BaseMaxValueEvent : IAggregateEvent
    {
        private string _tableName;
        public int Count { get; set; }
        public int MaxCount { get; set; }

        public string Name { get; }
        public bool Important => false;

        public BaseMaxValueEvent(int count, string group, string tableName)
        {
            Count = count;
            MaxCount = count;
            _tableName = tableName;
            Name = group;
        }

        /// <summary>
        /// Merges only another BaseMaxValueEvent: it takes that event's Count and keeps the larger
        /// MaxCount (own 5 against 8 gives 8). An argument of any other type, or null, leaves this
        /// event unchanged. It always returns this.
        /// </summary>
        public IAggregateEvent Aggregate(IAggregateEvent data)
        {
            var o = data as BaseMaxValueEvent;

            if (o != null)
            {
                Count = o.Count;
                if (o.MaxCount > MaxCount)
                    MaxCount = o.MaxCount;
            }

            return this;
        }

        public IEnumerable<IData> GetData()
        {
            var d = DictionaryAggregateData.CreateIntMaxCounter(_tableName, Name, Count, MaxCount);
            yield return d;
        }

        public static void SendEvent(int count, string group, string tableName)
        {
            Statistic.Instance.SendEvent(new BaseMaxValueEvent(count, group, tableName));
        }
    }
}
