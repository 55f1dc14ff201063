/*
 * Buffers events in a collector and writes them to storage in batches on a one-shot timer,
 * uploading the stored data through a sender when its period is due. ProcessEvent only queues.
 * OnTime disarms the timer, then on a thread-pool thread pulls up to a regulated number of events
 * through ProcessList, which merges same-named aggregate events and appends bookkeeping counters.
 * Each result is stored, and the timer is re-armed when the batch ends. _lockObject guards Enabled
 * and _timeStarted, which together decide whether the timer may be armed.
 */
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor.Regulator;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class TimerEventProcessor : IEventProcessor, IDisposable
    {
        public event EventHandler OnBeforeProcess = null;
        public event EventHandler OnAfterStart = null;

        private IStatisticConfiguration _configuration = null;

        /// <summary>
        /// True while the one-shot timer is armed; cleared when it fires or is stopped.
        /// ProcessEvent and StartTimer check it so a pending timer is not armed again.
        /// </summary>
        private bool _timeStarted;
        /// <summary>
        /// Last rejected total reported by the collector, so a RejectedEvent counter is emitted
        /// only when that total has changed since it was last reported.
        /// </summary>
        private int _rejected = 0;
        /// <summary>
        /// Set while a timer callback and its queued batch run, so ProcessEvent does not arm the
        /// timer in the middle of a batch.
        /// </summary>
        private volatile bool _inProcess = false;

        private readonly IEventCollector _collector;
        private readonly IProcessorEventRegulator _regulator;

        private readonly Timer _timer;
        private readonly object _lockObject = new object();

        /// <summary>
        /// Used when there is no regulator: the timer waits at most 10000 ms, and a batch takes up
        /// to 100000 events from the collector.
        /// </summary>
        private const int DEFAULT_TIMER_INTERVAL = 10000;
        private const int MAX_EVENT_PER_ITERATION = 100000;


        public TimerEventProcessor(IEventCollector collector, IProcessorEventRegulator regulator)
        {
            _collector = collector;
            _regulator = regulator;

            // Created unarmed, with no due time; StartTimer arms it as a one-shot through
            // Change(interval, Infinite).
            _timer = new Timer(OnTime);
        }

        #region Properties
        private IStatisticSender Sender => _configuration?.Sender;

        private IStatisticStorage Storage => _configuration?.Storage;

        public bool Enabled { get; private set; }
        #endregion

        public void Init(IStatisticConfiguration configuration)
        {

            _configuration = configuration;
        }

        public void Start()
        {
            // Nothing starts until Init has supplied a configuration. OnAfterStart runs outside
            // the lock, and any exception it throws is ignored.
            if (_configuration == null) return;
            lock (_lockObject)
            {
                this.Enabled = true;
                StartTimer();
            }


            try
            {
                OnAfterStart?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        public void Stop()
        {
            lock (_lockObject)
            {
                this.Enabled = false;
                StopTimer();
            }
        }

        public bool ProcessEvent(IEvent evnt)
        {
            if (!this.Enabled || _collector == null) return false;

            // Only queues the event; storing happens later on the timer. If no timer is pending
            // and no batch is running, the timer is armed so the new event gets picked up.
            bool added = _collector.AddEvent(evnt);
            if (!this._timeStarted && !_inProcess) StartTimer();
            return added;
        }

        /// <summary>
        /// Takes the regulator's interval, or the 10000 ms default, and shortens it to the time
        /// until the sender's next upload when that comes sooner. Negative results become 0. For
        /// example, a 10000 ms interval with an upload due in 3000 ms gives 3000, and an overdue
        /// upload (TimeSpan.Zero) gives 0, so the timer fires at once.
        /// </summary>
        private int GetNextTime()
        {
            int interval = (_regulator == null ? DEFAULT_TIMER_INTERVAL : _regulator.GetTimerInterval());
            if (this.Sender != null)
            {
                int intervalSend = Convert.ToInt32((this.Sender.GetNextPeriod(LastSendDateTime()).TotalMilliseconds));
                if (intervalSend < interval) interval = intervalSend;
            }
            if (interval < 0) interval = 0;
            return interval;
        }

        /// <summary>
        /// Computes the interval outside the lock, then arms the timer only if it is not already
        /// armed and the processor is enabled, first refreshing the collector's capacity from the
        /// regulator. Any exception leaves _timeStarted false, so a later ProcessEvent or the end
        /// of a batch tries again.
        /// </summary>
        private void StartTimer()
        {
            try
            {

                var interval = GetNextTime();
                lock (_lockObject)
                {
                    if (!_timeStarted && this.Enabled && interval >= 0)
                    {
                        if (_regulator != null && _collector != null)
                        {
                            _collector.MaxCapacity = _regulator.GetMaxCapacity();
                        }
                        var started = _timer.Change(interval, Timeout.Infinite);
                        _timeStarted = started;
                    }
                }
            }
            catch
            {
                lock (_lockObject)
                {
                    _timeStarted = false;
                }
            }
        }

        private void StopTimer()
        {
            lock (_lockObject)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timeStarted = false;
            }
        }

        /// <summary>
        /// Runs on the timer thread: disarms the timer, returns if the processor is disabled, and
        /// otherwise queues the batch work onto the thread pool.
        /// </summary>
        private void OnTime(object state)
        {
            try
            {
                _inProcess = true;
                StopTimer();
                lock (_lockObject)
                {
                    if (!this.Enabled)
                    {
                        return;
                    }
                }

                ThreadPool.QueueUserWorkItem(
                    p =>
                    {
                        try
                        {
                            Thread.CurrentThread.IsBackground = true;
                            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                            Thread.CurrentThread.Name = "Statistic Data Processor";
                            if (OnBeforeProcess != null)
                            {
                                try
                                {
                                    OnBeforeProcess.Invoke(this, EventArgs.Empty);
                                }
                                catch { }
                            }

                            // The regulator can refuse the batch. Returning here still runs the
                            // finally, which re-arms the timer, so queued events wait for the next
                            // tick. Exceptions from the regulator are ignored and processing
                            // carries on.
                            if (_regulator != null && _collector != null)
                            {
                                try
                                {
                                    _collector.MaxCapacity = _regulator.GetMaxCapacity();
                                    if (!_regulator.CanProcessData())
                                        return;
                                }
                                catch { }
                            }

                            var maxEventPerIteration = (_regulator == null ? MAX_EVENT_PER_ITERATION : _regulator.GetMaxEventPerIteration());

                            if (this.Storage != null)
                            {
                                bool open = false;
                                try
                                {
                                    // Storage is opened lazily on the first item the list yields.
                                    // If it cannot be opened, that item and every later one are
                                    // put back into the collector. The cancel flag then makes
                                    // ProcessList stop after the current plain event, yield only
                                    // the held aggregates, and skip its bookkeeping counters.
                                    var first = true;
                                    var cp = new CancelationProcess();
                                    foreach (var evnt in ProcessList(maxEventPerIteration, cp))
                                    {
                                        if (first)
                                        {
                                            if (cp.Cancel || !(open = this.Storage.Open(true)))
                                            {
                                                _collector.AddEvent(evnt);
                                                cp.Cancel = true;
                                                continue;
                                            }
                                            first = false;
                                        }

                                        // A failure to store or dispose one event is swallowed, so
                                        // the rest of the batch continues.
                                        try
                                        {
                                            this.Storage.Store(evnt.GetData());
                                        }
                                        catch
                                        {
                                        }

                                        try
                                        {
                                            if (evnt is IDisposable)
                                                (evnt as IDisposable).Dispose();
                                        }
                                        catch
                                        {
                                        }
                                    }


                                    // The upload check runs after every batch, whether or not any
                                    // events were stored. When the period is due (zero or less),
                                    // Send is called and the send time is recorded, whatever Send
                                    // returns.
                                    if (this.Sender != null)
                                    {
                                        var period = this.Sender.GetNextPeriod(LastSendDateTime());
                                        if (period <= TimeSpan.Zero)
                                        {
                                            this.Sender.Send(this.Storage);
                                            StoreLastSendTime();
                                        }
                                    }
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    // Closes the storage only when this batch opened it.
                                    if (open) this.Storage.Close();
                                }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {

                            // Re-arms the timer before clearing _inProcess, so a ProcessEvent call
                            // in between does not try to arm it.
                            StartTimer();
                            _inProcess = false;
                        }


                    });
            }
            catch
            {
                lock (_lockObject)
                {
                    _inProcess = false;
                }
            }
        }


        /// <summary>
        /// Lazily yields the collector's next batch. Plain events pass through one by one and are
        /// counted. Named aggregate events are merged per name and held back until the plain events
        /// run out or the loop breaks, then yielded once per name. Unless cancelled, it then adds a
        /// RejectedEvent counter when the collector's rejected total has changed, and a Processed
        /// counter. For example, plain A with aggregates X, X and Y yields A, the merged X and Y,
        /// then Processed with 3.
        /// </summary>
        IEnumerable<IEvent> ProcessList(int maxCount, CancelationProcess cancelation)
        {
            int count = 0;
            Dictionary<string, IAggregateEvent> aggr = new Dictionary<string, IAggregateEvent>();
            if (_collector == null)
                yield break;

            var lines = _collector.GetDataToStore(maxCount);
            foreach (var evnt in lines)
            {
                if (evnt == null) continue;

                //агрегирование однотипных событий в режиме async (кэширование и пачками отсылка)
                if (evnt is IAggregateEvent agr)
                {
                    if (!string.IsNullOrEmpty(agr.Name))
                    {
                        //агрегируем
                        if (aggr.ContainsKey(agr.Name))
                        {
                            try
                            {
                                // The newer event merges in the held one and replaces it. A null
                                // result drops that name, so the next event with that name starts
                                // a new entry. If Aggregate throws, the held entry stays unchanged
                                // and the newer event is discarded.
                                var c = agr.Aggregate(aggr[agr.Name]);
                                if (c == null)
                                    aggr.Remove(agr.Name);
                                else
                                    aggr[agr.Name] = c;
                            }
                            catch { }
                            continue;
                        }
                        else
                        {
                            aggr.Add(agr.Name, agr);

                            continue;
                        }
                    }
                }

                //отдаем в обработку
                yield return evnt;
                count++;

                if (!this.Enabled || cancelation.Cancel)
                {
                    break;
                }
            }


            foreach (var line in aggr)
            {
                yield return line.Value;
                count++;
            }

            if (!cancelation.Cancel)
            {
                //проверяем количество событий
                var rejected = _collector.GetRejectedCount();
                if (_rejected != rejected)
                {
                    yield return new SimpleEvent(DictionaryAggregateData.CreateIntAVGCounter("StatInfo", "RejectedEvent", rejected, rejected));
                    _rejected = rejected;
                }

                if (count > 0)
                    yield return new SimpleEvent(DictionaryAggregateData.CreateIntAVGCounter("StatInfo", "Processed", count, count));
            }
        }


        public void Dispose()
        {
            if (_timer != null)
                _timer.Dispose();
        }

        /// <summary>
        /// Falls back to now when the sender or the storage throws. With PeriodicSender this puts
        /// the next upload one full period ahead.
        /// </summary>
        private DateTime LastSendDateTime()
        {
            try
            {
                return this.Sender.GetLastSendDate(this.Storage);
            }
            catch
            {
                return DateTime.Now;
            }
        }

        private void StoreLastSendTime()
        {
            try
            {
                this.Sender.StoreLastSendDate(this.Storage, DateTime.Now);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mutable flag shared by the batch loop and ProcessList's iterator, so the consumer can
        /// make the producer stop in the middle of enumeration.
        /// </summary>
        class CancelationProcess
        {
            public bool Cancel { get; set; }
        }
    }
}
