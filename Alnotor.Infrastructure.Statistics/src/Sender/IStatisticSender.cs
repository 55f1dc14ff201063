using System;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Sender
{
    /// <summary>
    /// Отправитель статистики
    /// </summary>
    public interface IStatisticSender
    {
        bool IsEnabled { get; }

        /// <summary>
        /// Время до следующей отправки
        /// </summary>
        TimeSpan GetNextPeriod(DateTime lastSendTime);

        /// <summary>
        /// Отправляет данные хранилища
        /// </summary>
        bool Send(IStatisticStorage storage);

        void StoreLastSendDate(IStatisticStorage storage, DateTime date);

        DateTime GetLastSendDate(IStatisticStorage storage);
    }
}
