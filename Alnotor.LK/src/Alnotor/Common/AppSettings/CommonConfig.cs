namespace Alnotor.Common.AppSettings
{
    /// <summary>
    /// Общие настройки платформы (common.config)
    /// </summary>
    public class CommonConfig
    {
        /// <summary>
        /// Адрес API Личного кабинета; пустой - рабочий адрес
        /// </summary>
        public string LKAddress { get; set; }
    }
}
