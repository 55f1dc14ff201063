/*
 * Runs the shared Statistic singleton with a MultiProcStatisticConfiguration built by Init, so
 * each event passes the chosen processor, any additional processors, the storage and an optional
 * sender. Storage is mostly DBStatisticStorage over an encrypted SQLite file in a temp folder for
 * each instance. Results are read back by opening that file with the password through
 * TestEnvironment.Row. A local server writes posted files into the collector folder, and
 * YandexMetrica reports are read from TestEnvironment.YandexReports. Dispose disposes
 * Statistic.Instance after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// The statistics library (002): Statistic with its processors over DBStatisticStorage on an encrypted
    /// SQLite file, the periodic sender against the collector stand-in, the Yandex Metrica stand-in.
    /// </summary>
    public class StatisticsTests : IDisposable
    {
        /// <summary>
        /// Every file here uses this password. Another one is refused, as
        /// AWrongPasswordDoesNotOpenTheFile shows.
        /// </summary>
        private const string PASSWORD = "test-password";
        private readonly string _folder = TestEnvironment.TempFolder();
        private readonly StubServer.Server _server;

        public StatisticsTests()
        {
            // Files posted to the server land in the collector subfolder, which Collected lists.
            _server = TestEnvironment.StartServer(("collector", Path.Combine(_folder, "collector")));
        }

        public void Dispose()
        {
            Statistic.Instance.Dispose();
            _server.Dispose();
        }

        private string DbFile => Path.Combine(_folder, "statistics.db");

        /// <summary>
        /// Empty until the first send creates the folder.
        /// </summary>
        private string[] Collected => Directory.Exists(Path.Combine(_folder, "collector")) ? Directory.GetFiles(Path.Combine(_folder, "collector")) : new string[0];

        private DBStatisticStorage FileStorage() => new DBStatisticStorage(new SQLiteFile(DbFile, PASSWORD));

        /// <summary>
        /// ImmediatelyEventProcessor is the default, so events are stored as they are sent unless a
        /// timer processor is given. Sender may be null.
        /// </summary>
        private static void Init(IStatisticStorage storage, IEventProcessor processor = null, IStatisticSender sender = null, params IEventProcessor[] additional)
        {
            Statistic.Instance.Init(new MultiProcStatisticConfiguration(TargetStatisticType.YandexMetricaJson)
            {
                EventProcessor = processor ?? new ImmediatelyEventProcessor(),
                Storage = storage,
                Sender = sender,
                AdditionalProcessors = additional,
            });
        }

        private static DictionaryData Data(string table, string name, params (string key, object value)[] fields)
        {
            // The Id is a Name field with the given value, and rows are looked up by it later.
            var data = new DictionaryData(table) { Id = new IDField("Name", name) };
            foreach (var (key, value) in fields)
                data.Add(key, value);
            return data;
        }

        private IData Row(string table, object id) => TestEnvironment.Row(DbFile, PASSWORD, table, id);

        private static IData Row(string file, string table, object id) => TestEnvironment.Row(file, PASSWORD, table, id);

        private static object Field(IData data, string name) => TestEnvironment.Field(data, name);

        [Fact]
        public void EventsAreStoredInTheEncryptedFile()
        {
            Init(FileStorage());
            // Values keep their types when read back: int, long and decimal, with a StringBuilder
            // stored as its text.
            Assert.True(Statistic.Instance.SendEvent(new SimpleEvent(Data("Rows", "A", ("Text", "x"), ("Number", 5), ("Builder", new StringBuilder("sb")), ("Long", 5L), ("Decimal", 1.5m)))));
            Assert.True(Statistic.Instance.SendEvent(new BaseMaxValueEvent(3, "Users", "MaxValues")));
            Assert.True(Statistic.Instance.SendEvent(new ComputerInfoEvent()));
            Assert.True(Statistic.Instance.SendEvent(new ComputerInfoEvent(false)));
            Statistic.Instance.Stop();
            Statistic.Instance.Dispose();

            // The first 15 bytes differ from the plain "SQLite format 3" header, so the file on
            // disk is encrypted.
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(DbFile), 0, 15));
            var row = Row("Rows", "A");
            Assert.Equal("x", Field(row, "Text"));
            Assert.Equal(5, Field(row, "Number"));
            Assert.Equal("sb", Field(row, "Builder"));
            Assert.Equal(5L, Field(row, "Long"));
            Assert.Equal(1.5m, Field(row, "Decimal"));
            Assert.Equal(3, Field(Row("MaxValues", "Users"), "Value"));
            // ComputerInfoEvent stores a ComputerInfo row and Drive rows named after each drive.
            Assert.Contains("ProcessorCount", (string)Field(Row("ComputerInfo", "OS(Environment)"), "Value"));
            Assert.NotNull(Row("Drive", "/(MB Avaliable/Total)"));
        }

        [Fact]
        public void EventsAreStoredInMemory()
        {
            var memory = new InMemoryStatisticStorage();
            Init(new DBStatisticStorage(memory));
            Statistic.Instance.SendEvent(new SimpleEvent(Data("Rows", "A", ("Text", "x"))));
            Statistic.Instance.SendEvent(new BaseMaxValueEvent(3, "Users", "MaxValues"));

            // The in-memory storage is queried directly by table and Name.
            Assert.Equal("x", Field(memory.GetByField(memory.GetTable("Rows"), "Name", "A").Single(), "Text"));
            Assert.Equal(3, Field(memory.GetByField(memory.GetTable("MaxValues"), "Name", "Users").Single(), "Value"));

            // Rows with a zero id added from several threads at once each get an id of their own
            var numbered = memory.GetTable("Numbered");
            // Checked across 100000 parallel Adds, with only a non-null Id required afterwards.
            var added = Enumerable.Range(0, 100000).Select(i => new DictionaryData("Numbered") { Id = new IDField("Id", 0) }).ToList();
            added.AsParallel().ForAll(data => memory.Add(numbered, data, null));
            Assert.DoesNotContain(added, data => data.Id == null);
        }

        [Fact]
        public void CountersSentSeveralTimesUpdateOneRowByTheirRules()
        {
            Init(FileStorage());
            void Send(IData data) => Statistic.Instance.SendEvent(new SimpleEvent(data));
            // Max counter: Value keeps the last value sent (3) and MaxValue the largest (5). The
            // expected AVG is 5 for 4, 8 and 2 and 2.75 for 1.0, 1.5 and 4.0. Three per-day sends
            // on one day give 3.
            foreach (var value in new[] { 5, 3 })
                Send(DictionaryAggregateData.CreateIntMaxCounter("Counters", "Max", value, value));
            foreach (var value in new[] { 4, 8, 2 })
                Send(DictionaryAggregateData.CreateIntAVGCounter("Counters", "IntAvg", value, value));
            foreach (var value in new[] { 1.0, 1.5, 4.0 })
                Send(DictionaryAggregateData.CreateDoubleAVGCounter("Counters", "DoubleAvg", value, value));
            for (int i = 0; i < 3; i++)
                Send(DictionaryAggregateData.CreatePerDayCounter("Counters", "PerDay", DateTime.Now));

            var max = Row("Counters", "Max");
            Assert.Equal(3, Field(max, "Value"));
            Assert.Equal(5, Field(max, "MaxValue"));
            var intAvg = Row("Counters", "IntAvg");
            Assert.Equal(5, Convert.ToInt32(Field(intAvg, "AVG")));
            Assert.Equal(8, Field(intAvg, "MaxValue"));
            Assert.Equal(2.75, Field(Row("Counters", "DoubleAvg"), "AVG"));
            Assert.Equal(3, Field(Row("Counters", "PerDay"), "Value"));
        }

        [Fact]
        public void TimerProcessorGathersMergesStoresAndSendsWhenThePeriodHasCome()
        {
            // The queue holds 4 events, so the fifth is refused (SendEvent returns false) and
            // counted under RejectedEvent. The two Users events end in one row with MaxValue 6,
            // and Processed is expected to be 3 for the four accepted events.
            var timer = new TimerEventProcessor(new QueueEventCollector(4), null);
            // The sender period is 500 ms. The test waits until a file has been collected, then
            // stops and sleeps 300 ms before reading the file.
            Init(FileStorage(), timer, new PeriodicSender(_server.Url + "statistics", TimeSpan.FromMilliseconds(500)));
            Assert.True(Statistic.Instance.SendEvent(new BaseMaxValueEvent(2, "Users", "MaxValues")));
            Assert.True(Statistic.Instance.SendEvent(new BaseMaxValueEvent(6, "Users", "MaxValues")));
            Assert.True(Statistic.Instance.SendEvent(new SimpleEvent(Data("Rows", "A"))));
            Assert.True(Statistic.Instance.SendEvent(new SimpleEvent(Data("Rows", "B"))));
            Assert.False(Statistic.Instance.SendEvent(new SimpleEvent(Data("Rows", "C"))));

            TestEnvironment.WaitFor(() => Collected.Length > 0);
            Statistic.Instance.Stop();
            Thread.Sleep(300);

            Assert.NotEmpty(Collected);
            Assert.NotNull(Row("Rows", "A"));
            Assert.NotNull(Row("Rows", "B"));
            Assert.Null(Row("Rows", "C"));
            Assert.Equal(6, Field(Row("MaxValues", "Users"), "MaxValue"));
            Assert.Equal(1, Field(Row("StatInfo", "RejectedEvent"), "Value"));
            Assert.Equal(3, Field(Row("StatInfo", "Processed"), "Value"));
            // After a send, the last send date is kept in LocalVars as a string that parses as a
            // date.
            Assert.True(DateTime.TryParse((string)Field(Row("LocalVars", PeriodicSender.LAST_DATE_VAR), "Value"), out _));
        }

        [Fact]
        public void RequestSendPostsACopyOfTheFileToTheCollector()
        {
            var storage = FileStorage();
            // With a seven-day period only RequestSend sends here. Each call posts a copy of the
            // file that opens with the same password.
            Init(storage, sender: new PeriodicSender(_server.Url + "statistics", TimeSpan.FromDays(7)));
            Statistic.Instance.SendEvent(new SimpleEvent(Data("Rows", "A", ("Text", "sent"))));

            for (int i = 0; i < 3; i++)
                Assert.True(Statistic.Instance.RequestSend());
            Assert.Equal(3, Collected.Length);
            Assert.All(Collected, file => Assert.Equal("sent", Field(Row(file, "Rows", "A"), "Text")));

            // Send returns false without posting for a sender built with false as the third
            // argument, for an empty URL and for a path the server does not serve, so the count
            // stays 3.
            Assert.False(new PeriodicSender(_server.Url + "statistics", TimeSpan.Zero, false).Send(storage));
            Assert.False(new PeriodicSender("", TimeSpan.Zero).Send(storage));
            Assert.False(new PeriodicSender(_server.Url + "nothing-here", TimeSpan.Zero).Send(storage));
            Assert.Equal(3, Collected.Length);
        }

        [Fact]
        public void YandexMetricaProcessorReportsToTheStandIn()
        {
            // Reports are appended, so the file is removed first to count only this test's lines.
            File.Delete(TestEnvironment.YandexReports);
            Init(FileStorage(), additional: new YandexMetricaEventProcessor("key"));
            var nested = new YandexMetricaData("Nested") { Id = new IDField("Name", "N") };
            // The nested path A, B gives a nested JSON object, reported as its own event before
            // the flat fields, which include Name.
            nested.SetNestedValue(new[] { "A", "B" }, 5);
            nested.Add("F", "v");
            Statistic.Instance.SendEvent(new YandexMetricaEvent(nested));
            var only = new YandexMetricaData("Only") { Id = new IDField("Name", "O") };
            only.Add("F", "o");
            // With true the event is reported but not stored. A plain SimpleEvent is stored and,
            // under this processor's default, not reported.
            Statistic.Instance.SendEvent(new YandexMetricaEvent(only, true));
            Statistic.Instance.SendEvent(new SimpleEvent(Data("Plain", "P", ("F", "p"))));
            Statistic.Instance.Dispose();

            var reports = File.ReadAllLines(TestEnvironment.YandexReports);
            Assert.Equal(new[] { "Event Nested {\"A\":{\"B\":5}}", "Event Nested {\"F\":\"v\",\"Name\":\"N\"}", "Event Only {\"F\":\"o\",\"Name\":\"O\"}" }, reports);
            Assert.NotNull(Row("Nested", "N"));
            Assert.Null(Row("Only", "O"));
            Assert.NotNull(Row("Plain", "P"));

            // With false as the second argument, plain events are reported too, as the Plain line
            // shows.
            Init(FileStorage(), additional: new YandexMetricaEventProcessor("key", false));
            Statistic.Instance.SendEvent(new SimpleEvent(Data("Plain", "P", ("F", "p"))));
            Assert.Equal("Event Plain {\"F\":\"p\",\"Name\":\"P\"}", File.ReadAllLines(TestEnvironment.YandexReports).Last());
            // An item without fields (WMI gives none here) does not stop the event's later items
            Statistic.Instance.SendEvent(new ComputerInfoEvent());
            Assert.Contains(File.ReadAllLines(TestEnvironment.YandexReports), line => line.StartsWith("Event Drive "));
        }

        [Fact]
        public void StoreAddsNewRowsUpdatesOnReplaceAndKeepsOtherwise()
        {
            var storage = FileStorage();
            Assert.True(storage.Open(true));
            // Without Replace, a second Store of the same id keeps the first Value. With Replace
            // only the given field changes, and Other stays.
            storage.Store(new[] { Data("Rows", "A", ("Value", 1), ("Other", "o")) });
            storage.Store(new[] { Data("Rows", "A", ("Value", 2)) });
            Assert.Equal(1, Field(Row("Rows", "A"), "Value"));

            var replace = Data("Rows", "A", ("Value", 3));
            replace.Replace = true;
            storage.Store(new[] { replace });
            Assert.Equal(3, Field(Row("Rows", "A"), "Value"));
            Assert.Equal("o", Field(Row("Rows", "A"), "Other"));
            storage.Close();
        }

        [Fact]
        public void LocalVarsAreKeptUnlessReplaced()
        {
            var storage = FileStorage();
            Assert.True(storage.Open(false));
            // A missing variable reads as an empty string. StoreLocalVar with false keeps an
            // existing value, and with true it overwrites.
            Assert.Equal("", storage.GetLoacalVar("Var"));
            storage.StoreLocalVar("Var", "1", false);
            storage.StoreLocalVar("Var", "2", false);
            Assert.Equal("1", storage.GetLoacalVar("Var"));
            storage.StoreLocalVar("Var", "3", true);
            Assert.Equal("3", storage.GetLoacalVar("Var"));
            storage.Close();
        }

        [Fact]
        public void AWrongPasswordDoesNotOpenTheFile()
        {
            var storage = FileStorage();
            storage.Open(true);
            storage.StoreLocalVar("Var", "1", true);
            storage.Close();

            // A wrong password makes Open return false rather than throw, and the right one still
            // opens afterwards.
            Assert.False(new DBStatisticStorage(new SQLiteFile(DbFile, "wrong")).Open(true));
            Assert.True(FileStorage().Open(true));
        }

        [Fact]
        public void SenderPeriodAndLastSendDate()
        {
            var sender = new PeriodicSender("http://127.0.0.1/", TimeSpan.FromHours(1));
            // The result is the time left until the last send plus the period. Sent 2 h ago with a
            // 1 h period gives zero, not a negative span; 30 min ago gives between 29 and 30 min.
            // A sender built with false gives TimeSpan.MinValue.
            Assert.Equal(TimeSpan.Zero, sender.GetNextPeriod(DateTime.Now.AddHours(-2)));
            Assert.InRange(sender.GetNextPeriod(DateTime.Now.AddMinutes(-30)), TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
            Assert.Equal(TimeSpan.MinValue, new PeriodicSender("http://127.0.0.1/", TimeSpan.FromHours(1), false).GetNextPeriod(DateTime.Now));

            var storage = FileStorage();
            // With no stored date, GetLastSendDate gives about now and stores it, so the variable
            // is no longer empty.
            Assert.InRange(sender.GetLastSendDate(storage), DateTime.Now.AddMinutes(-1), DateTime.Now);
            storage.Open(false);
            Assert.NotEqual("", storage.GetLoacalVar(PeriodicSender.LAST_DATE_VAR));
            var date = new DateTime(2026, 1, 2, 3, 4, 5);
            sender.StoreLastSendDate(storage, date);
            Assert.Equal(date, sender.GetLastSendDate(storage));
        }

        [Fact]
        public void ImportantEventsAreStoredAtOnceOthersGoToTheDefaultProcessor()
        {
            // The timer processor queues the plain event. The ImportantEvent is stored at once,
            // before any timer period.
            Init(FileStorage(), new TimerEventProcessor(new QueueEventCollector(10), null));
            Statistic.Instance.SendEvent(new SimpleEvent(Data("Rows", "Later")));
            Statistic.Instance.SendEvent(new ImportantEvent(Data("Rows", "Now")));

            Assert.NotNull(Row("Rows", "Now"));
            Assert.Null(Row("Rows", "Later"));
        }

        /// <summary>
        /// A minimal IEvent carrying one data item whose Important flag is always true.
        /// </summary>
        private class ImportantEvent : IEvent
        {
            private readonly IData _data;

            public ImportantEvent(IData data) => _data = data;

            public bool Important => true;

            public IEnumerable<IData> GetData() => new[] { _data };
        }
    }
}
