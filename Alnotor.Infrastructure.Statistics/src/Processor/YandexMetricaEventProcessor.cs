/*
 * Forwards events to the Yandex Metrica library as named events with JSON payloads. Init prepares
 * a local folder for the library's data, applies the optional custom version, turns on crash
 * tracking and activates the library with the API key. Start and Stop only toggle Enabled. By
 * default only YandexMetricaEvent instances are forwarded, but the three-argument constructor
 * defaults to forwarding any event.
 */
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;
using Yandex.Metrica;
using System;
using System.Linq;
using Newtonsoft.Json;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class YandexMetricaEventProcessor : IEventProcessor
    {
        private readonly string _apiKey;
        private readonly string _customVersion;
        public bool Enabled { get; private set; }
        /// <summary>
        /// True by default, and left true by the one-argument constructor. The other constructors
        /// set it from their parameter, which in the three-argument one defaults to false.
        /// </summary>
        public bool ProcessOnlyYandexMetricaEvent { get; set; } = true;

        public YandexMetricaEventProcessor(string API_KEY)
        {
            _apiKey = API_KEY;
        }
        public YandexMetricaEventProcessor(string API_KEY, bool processOnlyYandexMetricaEvent)
        {
            _apiKey = API_KEY;
            ProcessOnlyYandexMetricaEvent = processOnlyYandexMetricaEvent;
        }
        public YandexMetricaEventProcessor(string API_KEY, string customVersion, bool processOnlyYandexMetricaEvent = false)
        {
            _apiKey = API_KEY;
            ProcessOnlyYandexMetricaEvent = processOnlyYandexMetricaEvent;
            _customVersion = customVersion;
        }

        public void Init(IStatisticConfiguration configuration)
        {
            ConfigureYandexMetricaModule();
            Yandex.Metrica.YandexMetrica.Activate(_apiKey);
        }

        /// <summary>
        /// Uses a Statistic\YandexMetrica subfolder when the application's own folder already
        /// exists under common application data, and otherwise a folder in the temp path; the
        /// chosen folder is created if needed. Version.Parse throws on a malformed custom version,
        /// so Init then fails before activation.
        /// </summary>
        private void ConfigureYandexMetricaModule()
        {
            var appDataLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var appPath = Path.Combine(appDataLocalPath, "Alnotor");
            if (Directory.Exists(appPath))
                appPath = Path.Combine(appPath, "Statistic\\YandexMetrica");
            else
                appPath = Path.Combine(Path.GetTempPath(), "YandexMetricaTemp");
            if (!Directory.Exists(appPath))
                Directory.CreateDirectory(appPath);

            Yandex.Metrica.YandexMetricaFolder.SetCurrent(appPath);
            if (!string.IsNullOrEmpty(_customVersion))
                Yandex.Metrica.YandexMetrica.Config.CustomAppVersion = Version.Parse(_customVersion);
            Yandex.Metrica.YandexMetrica.Config.CrashTracking = true;
        }

        public bool ProcessEvent(IEvent evnt)
        {
            try
            {
                if (!Enabled || evnt == null)
                    return false;
                if (ProcessOnlyYandexMetricaEvent && !(evnt is YandexMetricaEvent))
                    return false;

                string name;
                var success = true;

                // Each data row is reported under its Table name. A YandexMetricaData row first
                // sends each of its JSON payloads as they are. It then also sends its fields as
                // one JSON object, as any row with fields does.
                foreach (var data in evnt.GetData())
                {
                    name = data.Table;

                    if (data is YandexMetricaData ymEvent)
                    {
                        var jsonDataList = ymEvent.GetJsonData();

                        if(jsonDataList.Any())
                            success = true;
                        foreach (var jsonData in jsonDataList)
                            Yandex.Metrica.YandexMetrica.ReportEvent(name, jsonData);
                    }

                    if (!data.Fields.Any())
                        continue;

                    // Null field values become empty strings, and the Id, when present, is added
                    // as a string. Dictionary.Add throws if a field already has the Id's name,
                    // which ends in the catch below.
                    var param = data.Fields.ToDictionary(pair => pair.Key, pair => (pair.Value != null ? pair.Value : ""));
                    if (data.Id != null)
                        param.Add(data.Id.FieldName, data.Id.Value.ToString());

                    var jsonStr = JsonConvert.SerializeObject(param);
                    Yandex.Metrica.YandexMetrica.ReportEvent(name, jsonStr);
                }
                return success;

            }
            catch (Exception ex)
            {
                // Any exception is reported to Metrica as an error, and the remaining rows of this
                // event are skipped.
                Yandex.Metrica.YandexMetrica.ReportError("Exception", ex);
                return false;
            }
        }

        public void Start()
        {
            this.Enabled = true;
        }

        public void Stop()
        {
            this.Enabled = false;
        }

        public static void SendCrashReport(Exception exception)
        {
            Yandex.Metrica.YandexMetrica.ReportUnhandledException(exception);
        }
    }
}
