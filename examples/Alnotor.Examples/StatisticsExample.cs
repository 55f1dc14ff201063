/*
 * The statistics library (002): a configuration on an encrypted SQLite file and a collector URL,
 * a few events, a send request, and the rows read back from the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;

namespace Alnotor.Examples
{
    /// <summary>
    /// Writes events through the statistics singleton into an encrypted SQLite file, asks for a
    /// send, then reopens the same file with the same password and prints the stored rows.
    /// </summary>
    public static class StatisticsExample
    {
        public static int Run(string file, string password, string collectorUrl)
        {
            // Events go to the immediate processor and also to the Yandex Metrica processor. They
            // are stored in the encrypted SQLite file and posted to collectorUrl by a sender with
            // a seven-day period.
            var configuration = new MultiProcStatisticConfiguration(TargetStatisticType.YandexMetricaJson)
            {
                EventProcessor = new ImmediatelyEventProcessor(),
                AdditionalProcessors = new List<IEventProcessor> { new YandexMetricaEventProcessor("example-key") },
                Storage = new DBStatisticStorage(new SQLiteFile(file, password)),
                Sender = new PeriodicSender(collectorUrl, TimeSpan.FromDays(7)),
            };
            // Init must come before any SendEvent, because every call below goes through this
            // configuration.
            Statistic.Instance.Init(configuration);

            // The Id field Name=LastRun is what the read-back loop later matches on the "Name"
            // column of table Example.
            var run = new DictionaryData("Example", true) { Id = new IDField("Name", "LastRun") };
            run.Add("Value", DateTime.Now);
            Console.WriteLine("SimpleEvent Example/LastRun: " + Statistic.Instance.SendEvent(new SimpleEvent(run)));
            Console.WriteLine("Per-day counter RunsPerDay/Runs: " + Statistic.Instance.SendEvent(new SimpleEvent(DictionaryAggregateData.CreatePerDayCounter("RunsPerDay", "Runs", DateTime.Now))));
            // Random.Next excludes its upper bound, so the reported value is 1 to 9.
            Console.WriteLine("BaseMaxValueEvent MaxValues/Users: " + Statistic.Instance.SendEvent(new BaseMaxValueEvent(new Random().Next(1, 10), "Users", "MaxValues")));
            Console.WriteLine("ComputerInfoEvent: " + Statistic.Instance.SendEvent(new ComputerInfoEvent(false)));
            var metrica = new YandexMetricaData("ExampleRun");
            metrica.Add("File", file);
            Console.WriteLine("YandexMetricaEvent ExampleRun (Yandex Metrica processor only, so no storage): " + Statistic.Instance.SendEvent(new YandexMetricaEvent(metrica, true)));

            Console.WriteLine("RequestSend to " + collectorUrl + ": " + Statistic.Instance.RequestSend());
            // The singleton is stopped and disposed before a second SQLiteFile opens the same file
            // for reading.
            Statistic.Instance.Stop();
            Statistic.Instance.Dispose();

            var sqlite = new SQLiteFile(file, password);
            // If Open returns false, no rows are read and Run returns 1.
            if (!sqlite.Open(false))
            {
                Console.WriteLine("The file does not open with this password");
                return 1;
            }
            // Each pair is a table and a Name value that the events above write.
            foreach (var (table, name) in new[] { ("Example", "LastRun"), ("RunsPerDay", "Runs"), ("MaxValues", "Users"), ("ComputerInfo", "OS(Environment)") })
            {
                // Every matching row prints on one line as field=value pairs joined by "; ", with
                // newlines inside values replaced by spaces.
                foreach (var row in sqlite.GetByField(sqlite.GetTable(table), "Name", name))
                    Console.WriteLine($"{table}/{name}: " + string.Join("; ", row.Fields.Select(field => field.Key + "=" + field.Value)).Replace("\n", " "));
            }
            // The file is closed before Run returns 0.
            sqlite.Close();
            return 0;
        }
    }
}
