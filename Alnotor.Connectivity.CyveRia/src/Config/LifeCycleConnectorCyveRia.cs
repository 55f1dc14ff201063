/*
 * A lock-guarded set of flags that the connector consults before starting, stopping or running a
 * method. Each request method returns null to grant the request, or else the message constant of
 * the first state that blocks it. Granting Initializing sets the initializing flag and granting
 * Disposing sets the disposing flag, so a second request of the same kind is refused. The caller
 * must then report completion through Initialized or Disposed, which clear these flags; until
 * Disposed is called, every later start or invoke request stays refused.
 */
namespace Alnotor.Connectivity.CyveRia.Config
{
    public class LifeCycleConnectorCyveRia
    {
        /// <summary>
        /// The disposing flag is set only by a granted Disposing request and cleared only by
        /// Disposed.
        /// </summary>
        private bool _disposing;
        private bool _initialized;
        private bool _stoped;

        /// <summary>
        /// This flag is set only from outside. Disposed does not clear it, so once it is true,
        /// Initializing refuses until a caller sets it back to false.
        /// </summary>
        public bool Stoped
        {
            get
            {
                lock (_lock)
                {
                    return _stoped;
                }
            }
            set
            {
                lock (_lock)
                {
                    _stoped = value;
                }
            }
        }
        private bool _isInitializating;
        /// <summary>
        /// The setter writes the flag directly and bypasses the checks that Initializing performs.
        /// </summary>
        public bool IsInitialization
        {
            get
            {
                lock (_lock)
                {
                    return _isInitializating;
                }
            }
            set
            {
                lock (_lock)
                {
                    _isInitializating = value;
                }
            }
        }
        /// <summary>
        /// This property is read-only. The flag changes only through Initialized and Disposed.
        /// </summary>
        public bool IsInitilized
        {
            get
            {
                lock (_lock)
                {
                    return _initialized;
                }
            }
        }
        #region Константы
        public const string REQUEST_INIT_FAIL_INITED = "Запрос инициализации отклонен, т.к.коннектор инициализирован";
        public const string REQUEST_INIT_FAIL_DISPOSING = "Запрос инициализации отклонен, т.к.происходит останов коннектора";
        public const string REQUEST_DISP_FAIL_DISPOSING = "Запрос на останов отклонен, т.к.происходит останов коннектора";
        public const string REQUEST_INVOKE_FAIL_NOT_INITED = "Запрос выполнения метода отклонен, т.к.коннектор не инициализирован";
        public const string REQUEST_INVOKE_FAIL_DISPOSING = "Запрос выполнения метода отклонен, т.к.происходит останов коннектора";
        public const string REQUEST_INIT_FAIL_INITIALIZATION = "Запрос инициализации отклонен, т.к.коннектор инициализируется";
        public const string REQUEST_INVOKE_FAIL_STOPED = "Запрос выполнения метода отклонен, т.к. вызываемый модуль выгружен";
        #endregion
        /// <summary>
        /// The lock is declared after the properties that use it, but field initializers run before
        /// any member can be called, so it is never null when locked.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Запрос инициализации
        /// </summary>
        /// <returns>NULL если разрешено, иначе строка с сообщением чем обусловлена невозможность</returns>
        public string Initializing()
        {
            // The checks run in a fixed order and the first match wins. For example, if both the
            // initializing and disposing flags are true, the caller gets
            // REQUEST_INIT_FAIL_INITIALIZATION. The stopped state returns the invoke-stopped
            // message.
            lock (_lock)
            {
                if (this._isInitializating)
                {
                    return REQUEST_INIT_FAIL_INITIALIZATION;
                }

                if (this._initialized)
                {
                    return REQUEST_INIT_FAIL_INITED;
                }

                if (this._disposing)
                {
                    return REQUEST_INIT_FAIL_DISPOSING;
                }

                if (_stoped)
                {
                    return REQUEST_INVOKE_FAIL_STOPED;
                }

                // The flag is set under the same lock as the checks, so two threads cannot both
                // receive null.
                this._isInitializating = true;
                return null;
            }
        }

        /// <summary>
        /// Запрос останова
        /// </summary>
        /// <returns>NULL если разрешено, иначе строка с сообщением чем обусловлена невозможность</returns>
        public string Disposing()
        {
            // Only a dispose already in progress blocks this request; it is granted even while the
            // connector is uninitialized or initializing.
            lock (_lock)
            {
                if (this._disposing)
                {
                    return REQUEST_DISP_FAIL_DISPOSING;
                }

                this._disposing = true;
                return null;
            }
        }

        /// <summary>
        /// Запрос выполнения метода
        /// </summary>
        /// <returns>NULL если разрешено, иначе строка с сообщением чем обусловлена невозможность</returns>
        public string CanInvoke()
        {
            lock (_lock)
            {
                // Returns null only when the connector is initialized, not initializing and not
                // disposing. For example, a call after a granted Disposing gets
                // REQUEST_INVOKE_FAIL_DISPOSING.
                if (this._isInitializating)
                {
                    return REQUEST_INIT_FAIL_INITIALIZATION;
                }

                if (!this._initialized)
                {
                    return REQUEST_INVOKE_FAIL_NOT_INITED;
                }

                if (this._disposing)
                {
                    return REQUEST_INVOKE_FAIL_DISPOSING;
                }

                return null;
            }
        }

        /// <summary>
        /// Уведомляет о состоявшемся освобождении ресурсов
        /// </summary>
        public void Disposed()
        {
            // Clears the three lifecycle flags but leaves Stoped as it is, so Initializing can be
            // granted again if the connector is not stopped.
            lock (_lock)
            {
                this._disposing = false;
                this._initialized = false;
                this._isInitializating = false;
            }
        }

        /// <summary>
        /// Уведомляет о состоявшейся инициализации ресурсов
        /// </summary>
        public void Initialized()
        {
            // Sets the flags without checking the current state, so it should follow a granted
            // Initializing.
            lock (_lock)
            {
                this._isInitializating = false;
                this._initialized = true;
            }
        }
    }
}
