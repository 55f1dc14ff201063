using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Alnotor
{
    /// <summary>
    /// Идентификатор компьютера
    /// </summary>
    public static class WinMachineHardwareId
    {
        /// <summary>
        /// Возвращает идентификатор компьютера: хэш имени компьютера и физических адресов его сетевых адаптеров.
        /// На одном компьютере значение не меняется от запуска к запуску.
        /// </summary>
        public static string WinPrefixValue()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Trim('0').Length > 0)
                .OrderBy(a => a, StringComparer.Ordinal);
            var source = Environment.MachineName + "|" + string.Join("|", addresses);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    }
}
