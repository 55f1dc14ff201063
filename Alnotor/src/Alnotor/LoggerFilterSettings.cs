namespace Alnotor
{
    /// <summary>
    /// Настройки фильтра журнала (см. ILoggerDebugSettings)
    /// </summary>
    public class LoggerFilterSettings
    {
    }
}
