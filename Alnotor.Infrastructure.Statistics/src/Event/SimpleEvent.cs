/*
 * Wraps one storage record as an event that is never important; each enumeration of GetData yields
 * that same record, whatever was passed to the constructor.
 */
using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
    /// <summary>
    /// Событие из одной записи
    /// </summary>
    public class SimpleEvent : IEvent
    {
        private readonly IData _data;

        public SimpleEvent(IData data)
        {
            _data = data;
        }

        public bool Important => false;

        public IEnumerable<IData> GetData()
        {
            yield return _data;
        }
    }
}
