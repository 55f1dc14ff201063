namespace Alnotor
{
    /// <summary>
    /// Аналогичный интерфейс. Можно заполнять дополнительные поля в лог.
    /// </summary>
    public interface IAdvancedInfoLogProvider
    {
        string CurrentAdditionalInfo { get; }
    }
}
