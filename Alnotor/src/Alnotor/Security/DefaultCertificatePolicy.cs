using System.Net;
using System.Net.Security;

namespace Alnotor.Security
{
    /// <summary>
    /// Политика проверки сертификатов по умолчанию
    /// </summary>
    public static class DefaultCertificatePolicy
    {
        /// <summary>
        /// Сертификат принимается только без ошибок политики SSL
        /// </summary>
        public static void SetServicePointManagerCertificateValidation()
        {
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
        }
    }
}
