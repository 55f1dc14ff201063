/*
 * Converts bytes to megabytes by dividing by 1024 twice: 1572864 bytes gives 1.5.
 */
namespace Alnotor.Infrastructure.Statistics.Event
{
    /// <summary>
    /// Сведения о производительности
    /// </summary>
    public class PerformanceInfoEvent
    {
        public static double ConvertBytesToMegabytes(long bytes)
        {
            return bytes / 1024d / 1024d;
        }
    }
}
