using System.Text;

namespace Alnotor.Compact.Common
{
    /// <summary>
    /// Контрольная сумма CRC-8 (полином 0x07, начальное значение 0)
    /// </summary>
    public static class CRC8
    {
        private const byte POLYNOMIAL = 0x07;

        /// <summary>
        /// CRC-8 байтов строки в кодировке UTF-8
        /// </summary>
        public static byte GetCRC(string text)
        {
            byte crc = 0;
            foreach (var b in Encoding.UTF8.GetBytes(text ?? ""))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ POLYNOMIAL) : (byte)(crc << 1);
            }
            return crc;
        }
    }
}
