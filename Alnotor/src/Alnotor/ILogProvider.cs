using System;

namespace Alnotor
{
    /// <summary>
    /// Интерфейс поставщика для класса <c>Alnotor.Log</c>.
    /// </summary>
    public interface ILogProvider
    {
        void Write(string additionText, Exception ex, Log.LogType logType);
        void Shutdown();
        void ProcessMessage(string message, bool stackTrace);
    }
}
