/*
 * Writes an event's data to the configured storage synchronously, with one open and close of the
 * storage per event. Init must supply a configuration that has a storage, and Start must be called
 * first; otherwise ProcessEvent returns false.
 */
using System;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class ImmediatelyEventProcessor : IEventProcessor
    {
        IStatisticConfiguration _configuration = null;

        
        public bool Enabled { get; private set; }

        private IStatisticStorage StatisticStorage => _configuration?.Storage;

        public void Init(IStatisticConfiguration configuration)
        {
            _configuration = configuration;

        }

        public void Start()
        {
            Enabled = true;
        }

        public void Stop()
        {
            Enabled = false;
        }

        public bool ProcessEvent(IEvent evnt)
        {
            if (!this.Enabled || evnt == null) return false;
            if (StatisticStorage != null)
            {
                try
                {
                    // Store and disposal run only after Open(true) succeeds. The finally block
                    // closes the storage even when Open fails or Store throws, and a Store
                    // exception reaches the caller after that close. A throwing Dispose is
                    // swallowed, so the event still counts as processed.
                    if (StatisticStorage.Open(true))
                    {
                        var lines = evnt.GetData();
                        if (lines != null)
                            StatisticStorage.Store(lines);
                        if (evnt is IDisposable)
                        {
                            try
                            {
                                (evnt as IDisposable).Dispose();
                            }
                            catch { }
                        }
                        return true;
                    }
                }
                finally
                {
                    StatisticStorage.Close();
                }
            }
            return false;
        }
    }
}
