/*
 * Stand-in for the Yandex Metrica SDK (no package of it is served here). It sends nothing: each
 * report is appended as one line to reports.log in the folder given to YandexMetricaFolder.SetCurrent,
 * so a run can be checked.
 */
using System;
using System.IO;

namespace Yandex.Metrica
{
    public static class YandexMetrica
    {
        public static YandexMetricaConfig Config { get; } = new YandexMetricaConfig();

        public static void Activate(string apiKey)
        {
        }

        public static void ReportEvent(string name, string json)
        {
            YandexMetricaFolder.Append("Event", name + " " + json);
        }

        public static void ReportError(string name, Exception exception)
        {
            YandexMetricaFolder.Append("Error", name + " " + exception.Message);
        }

        public static void ReportUnhandledException(Exception exception)
        {
            YandexMetricaFolder.Append("Crash", exception.Message);
        }
    }

    public class YandexMetricaConfig
    {
        public Version CustomAppVersion { get; set; }

        public bool CrashTracking { get; set; }
    }

    public static class YandexMetricaFolder
    {
        private static readonly object _lock = new object();
        private static string _folder = Path.GetTempPath();

        public static void SetCurrent(string path)
        {
            _folder = path;
        }

        internal static void Append(string kind, string text)
        {
            lock (_lock)
                File.AppendAllText(Path.Combine(_folder, "reports.log"), kind + " " + text + Environment.NewLine);
        }
    }
}
