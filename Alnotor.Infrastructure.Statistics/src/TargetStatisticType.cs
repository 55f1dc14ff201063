namespace Alnotor.Infrastructure.Statistics
{
    /// <summary>
    /// Тип обработчика статистики
    /// </summary>
    public enum TargetStatisticType
    {
        YandexMetricaJson,
    }
}
