/*
 * Keeps one process-wide statistics manager that holds a configuration and an
 * EventProcessorFactory built from it, and passes events, start and stop requests and send
 * requests to them. Init must succeed before Start, Stop, SendEvent or RequestSend do anything;
 * each checks IsInitialized and otherwise returns early or false. Init, Start and Stop take one
 * static lock, while SendEvent and RequestSend read the state without it. Exceptions from the
 * factory, sender or storage are swallowed and become false or a silent no-op. Dispose releases
 * the processor, sender and storage that implement IDisposable and clears the state so Init can
 * run again.
 */
using Alnotor.Infrastructure.Statistics.Event;

namespace Alnotor.Infrastructure.Statistics
{
    using System;
    using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
    using Processor;

    /// <summary>
    /// Менеджер статистики
    /// </summary>
    public class Statistic : IDisposable
    {
        private static readonly object _lockObject = new object();
        private Statistic()
        {
            IsInitialized = false;
        }

        private static Statistic _instance;

        /// <summary>
        /// Возвращает экземляр менеджера статистики
        /// </summary>
        public static Statistic Instance
        {
            get
            {               
                // The outer null check skips the lock once the instance exists; the inner one
                // stops two threads that both saw null from each creating a manager.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                            _instance = new Statistic();
                    }
                }
                return _instance;
            }
        }

        private IStatisticConfiguration _config;
        private EventProcessorFactory _factory;

        /// <summary>
        /// Инициализирован ли менеджер
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Инициализирует менеджер
        /// </summary>
        /// <param name="config">Конфигурация</param>
        public void Init(IStatisticConfiguration config)
        {
            if (config == null)
                return;
            try
            {
                lock(_lockObject)
                {
                    // A repeated Init is ignored until Dispose clears the flag, so the first
                    // configuration stays in use.
                    if (IsInitialized)
                    {
                        return;
                    }

                    _config = config;

                    _factory = new EventProcessorFactory(_config);
                    // The flag is set before Start because Start returns at once while it is
                    // false; Start takes the same lock again, which works because a Monitor lock
                    // is re-entrant on the thread that holds it.
                    IsInitialized = true;

                    if (_config.AutoStart)
                        Start();
                }
            }
            catch
            {
                // If the factory constructor or Start throws, the flag is cleared so a later Init
                // can retry.
                IsInitialized = false;
            }
        }

        /// <summary>
        /// Инициализирует менеджер
        /// </summary>
        /// <param name="config">Конфигурация</param>
        public void Init(IMultiProcessorsStatisticConfiguration config)
        {
            if (config == null)
                return;
            try
            {
                lock (_lockObject)
                {
                    if (IsInitialized)
                    {
                        return;
                    }
                    _config = config;

                    // The factory gets the multi-processor configuration type, while _config keeps
                    // it through the base configuration interface it converts to.
                    _factory = new EventProcessorFactory(config);
                    IsInitialized = true;

                    if (_config.AutoStart)
                        Start();
                }
            }
            catch
            {
                IsInitialized = false;
            }
        }

        /// <summary>
        /// Запускает менеджер
        /// </summary>
        /// <notes>В момент запуска менеджер начитает анализировать все события</notes>
        public void Start()
        {
            lock(_lockObject)
            { 
                if (!IsInitialized)
                    return;

                try
                {
                    // Errors from starting the processors are swallowed, so Start gives no sign of
                    // failure.
                    _factory.StartAll();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Останавливает менеджер
        /// </summary>
        /// <notes>В момент остановки менеджер перестает анализировать любые события</notes>
        public void Stop()
        {
            lock (_lockObject)
            {
                if (!IsInitialized)
                    return;

                try
                {
                    _factory.StopAll();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Передает структурированные данные анализаторам событий
        /// </summary>
        /// <param name="evnt">Событие</param>
        /// <returns>True, если событие отправлено на обработку анализатору</returns>
        public bool SendEvent(IEvent evnt)
        {
            // Returns false without touching the factory when Init has not succeeded or the event
            // is null.
            if (!IsInitialized || evnt == null)
                return false;
            try
            {               
                return _factory.SendEventToProcessor(evnt);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Отправляет статистику в сервис, если отправитель включен
        /// </summary>
        /// <returns>True, если отправка начась</returns>
        public bool RequestSend()
        {
            try
            {
                // Sending needs an initialized manager with an enabled sender; the sender receives
                // the configured storage as it is.
                if (IsInitialized && _config != null && _config.Sender != null && _config.Sender.IsEnabled)
                    return _config.Sender.Send(_config.Storage);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Закрывает соединение в отправителе и хранилище
        /// </summary>
        public void Dispose()
        {
            if(_config != null)
            {
                // Each component is disposed only if it implements IDisposable; the singleton
                // itself remains, so Init may later be called with a new configuration.
                if (_config.EventProcessor != null && _config.EventProcessor is IDisposable)
                {
                    ((IDisposable)_config.EventProcessor).Dispose();
                }
                if (_config.Sender != null && _config.Sender is IDisposable)
                {
                    ((IDisposable)_config.Sender).Dispose();
                }
                if (_config.Storage != null && _config.Storage is IDisposable)
                {
                    ((IDisposable)_config.Storage).Dispose();
                }
            }
            _config = null;
            IsInitialized = false;
        }
    }
}
