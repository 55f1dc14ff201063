/*
 * Checks the wizard's statistics in two ways. It runs the examples program as a child process
 * against a temporary Mono registry folder, then reads back the password-protected SQLite file it
 * leaves in the temp folder. It also works in-process, initialising the Statistic singleton over
 * an in-memory storage plus a Yandex Metrica processor whose report lines land in a shared file.
 * The constructor clears every output file before a test and Dispose tears the singleton down
 * after it. The sender utility is also run on its own against a stub server that saves what it
 * receives into a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using WH15.InstallWizard.Statistics;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// The WH15 wizard's statistics (003) and the statistics sender utility (006).
    /// </summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// Password for every statistics file here: the wizard's file, the one built for the sender
        /// utility, and the copy the stub server receives.
        /// </summary>
        private const string WIZARD_PASSWORD = "<sqlite-password>";
        private static readonly string StatFile = Path.Combine(Path.GetTempPath(), WHStatistics.SQLITE_FILENAME);
        /// <summary>
        /// Where the sender utility would be copied in the temp folder; the staff-machine test
        /// checks it never appears.
        /// </summary>
        private static readonly string TempUtility = Path.Combine(Path.GetTempPath(), WHStatistics.STATISTIC_SENDER_UTIL_NAME);
        /// <summary>
        /// xUnit builds a new class instance per test, so each test starts with an empty in-memory
        /// storage.
        /// </summary>
        private readonly InMemoryStatisticStorage _memory = new InMemoryStatisticStorage();

        public WizardTests()
        {
            // Leftovers from an earlier test would satisfy WaitFor or the Contains checks too
            // early, so every output file is removed first.
            foreach (var file in new[] { StatFile, TempUtility, TestEnvironment.SenderLog(Path.GetTempPath()), TestEnvironment.YandexReports })
                File.Delete(file);
        }

        /// <summary>
        /// Without disposing the singleton, the next test's Init would start over the previous
        /// configuration.
        /// </summary>
        public void Dispose() => Statistic.Instance.Dispose();

        /// <summary>
        /// A missing row reaches Field as null and fails with an exception rather than an assertion
        /// message.
        /// </summary>
        private static object Value(string table, string name, string field, string idField = "Name") =>
            TestEnvironment.Field(TestEnvironment.Row(StatFile, WIZARD_PASSWORD, table, name, idField), field);

        /// <summary>
        /// Statistic as InitStatistics sets it up, over a storage in memory.
        /// </summary>
        private void InitInMemory()
        {
            // Stored rows go to the in-memory storage through DBStatisticStorage, and the
            // additional processor appends one line per reported event to YandexReports.
            Statistic.Instance.Init(new MultiProcStatisticConfiguration(TargetStatisticType.YandexMetricaJson)
            {
                EventProcessor = new ImmediatelyEventProcessor(),
                AdditionalProcessors = new List<IEventProcessor> { new YandexMetricaEventProcessor("key") },
                Storage = new DBStatisticStorage(_memory),
            });
        }

        /// <summary>
        /// SingleOrDefault also fails the test if the storage holds two rows with the same id.
        /// </summary>
        private IData MemoryRow(string table, object id, string idField = "Name") =>
            _memory.GetByField(_memory.GetTable(table), idField, id).SingleOrDefault();

        [Fact]
        public void WizardStoresItsChoicesAndPagesAndStartsTheSenderUtility()
        {
            var registry = TestEnvironment.TempFolder();
            // An int 0 under the flag is the only value here that lets the wizard store and start
            // anything; see the staff-machine test.
            TestEnvironment.SetRegistryValue(registry, WHStatistics.FLAG_PATH, WHStatistics.FLAG_VALUENAME, "int", "0");

            var (code, output) = TestEnvironment.RunExample(registry, "wizard", "License:0.6", "SelectGroupConfType", "Finish",
                "ProductGroup=Group", "ProductLevel=Pro", "PlatformUpdateChoice=USER_ACCEPTED", "UserQuizChoice=JustLearning");
            var log = TestEnvironment.SenderLog(Path.GetTempPath());
            // Polls up to 100 times at 100 ms, about 10 s, for the separately running utility to
            // log its result; on timeout the assertions below fail instead.
            TestEnvironment.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("not sent"));

            Assert.Equal(0, code);
            Assert.Contains("Statistics file: " + StatFile, output);
            Assert.Contains($"Started with arguments: {StatFile} {WHStatistics.URL} {WinMachineHardwareId.WinPrefixValue()}", File.ReadAllText(log));
            Assert.Equal(WinMachineHardwareId.WinPrefixValue(), Value("LocalVars", "MachineId", "Value"));
            Assert.Equal("WH15", Value("InstallCommon", "Product", "Value"));
            Assert.Equal("1.0.0", Value("InstallCommon", "ProductVersion", "Value"));
            Assert.Equal("Group", Value("InstallCommon", "ProductGroup", "Value"));
            Assert.Equal("USER_ACCEPTED", Value("InstallCommon", "PlatformUpdateChoice", "Value"));
            Assert.Equal("JustLearning", Value("InstallCommon", "UserQuizInstallationReason", "Value"));
            // Stored times are in minutes. The License page took 0.6 s, so the lower bound is 0.6
            // / 60 = 0.01.
            Assert.InRange((double)Value("InstallCommon", "TimeSpent", "ValueDateTime"), 0.6 / 60, 1);
            Assert.Equal(1, Value("InstallCommon", "WizzardFinished", "ValueInt"));
            Assert.Equal("License", Value("WizardProcess", "2", "PageName", "PageNumber"));
            Assert.InRange((double)Value("WizardProcess", "2", "TimeSpent", "PageNumber"), 0.6 / 60, 1);
            // Pages the wizard passed through have rows; page 4 was not visited, so it has none.
            foreach (var page in new[] { 1, 3, 9 })
                Assert.NotNull(TestEnvironment.Row(StatFile, WIZARD_PASSWORD, "WizardProcess", page, "PageNumber"));
            Assert.Null(TestEnvironment.Row(StatFile, WIZARD_PASSWORD, "WizardProcess", 4, "PageNumber"));

            var reports = File.ReadAllText(TestEnvironment.YandexReports);
            Assert.Contains("Event InstallCommon {\"Product\":\"WH15\"}", reports);
            Assert.Contains("Event WizardProcess {\"InstallationFinished with success\":{\"License\":{\"TimeSpent\":0.6", reports);
        }

        [Fact]
        public void OnAStaffMachineNothingIsStoredOrStarted()
        {
            // Both a string "0" and an int "1" are treated as a staff machine, so the flag's type
            // matters as well as its value.
            foreach (var (type, value) in new[] { ("string", "0"), ("int", "1") })
            {
                var registry = TestEnvironment.TempFolder();
                TestEnvironment.SetRegistryValue(registry, WHStatistics.FLAG_PATH, WHStatistics.FLAG_VALUENAME, type, value);

                Assert.Contains("Staff machine", TestEnvironment.RunExample(registry, "wizard", "License", "Finish").output);
                Assert.False(File.Exists(StatFile));
                Assert.False(File.Exists(TempUtility));
            }
        }

        [Fact]
        public void ComputerInfoGoesToTheStorageAndRowByRowToYandexMetrica()
        {
            InitInMemory();
            WH15.InstallWizard.Statistics.ComputerInfoEvent.Send();
            WH15.InstallWizard.Statistics.ComputerInfoEvent.SendYandexMetricaEvent();

            var rows = new[] { "OS(Environment)", "CPU", "OS(WMI)", "TotalMemory", "Frameworks", "LastStartDate", "CreateDate" }
                .Select(name => MemoryRow("ComputerInfo", name)).ToList();
            Assert.DoesNotContain(null, rows);
            var reports = File.ReadAllLines(TestEnvironment.YandexReports);
            // One report line per row that has fields; a row with no fields is stored but not
            // reported.
            Assert.Equal(rows.Count(row => row.Fields.Any()), reports.Length);
            Assert.Contains(reports, line => line.StartsWith("Event ComputerInfo {\"OS(Environment)\":\"Operation System:"));
        }

        [Fact]
        public void PageTimeIsChargedToThePageLeft()
        {
            InitInMemory();
            WHStatistics.CurrentPage = WHStatistics.WizzardProcess.SelectWorkScheme;
            // 600 ms shows up as 0.6 in the report (seconds) and as at least 0.01 in the stored
            // minutes.
            Thread.Sleep(600);
            WHStatistics.CurrentPage = WHStatistics.WizzardProcess.MSPlatformDownloading;
            // The time is charged to SelectWorkScheme, the page being left. MSPlatformDownloading
            // was never left, so page 7 has no row, and StorePagesEvent(0) reports a failed
            // installation.
            WHStatistics.StorePagesEvent(0);

            Assert.InRange(WHStatistics.TimeSpent, TimeSpan.FromSeconds(0.6), TimeSpan.FromSeconds(10));
            var left = MemoryRow("WizardProcess", 6, "PageNumber");
            Assert.Equal("SelectWorkScheme", TestEnvironment.Field(left, "PageName"));
            Assert.InRange((double)TestEnvironment.Field(left, "TimeSpent"), 0.6 / 60, 1);
            Assert.Null(MemoryRow("WizardProcess", 7, "PageNumber"));
            Assert.Contains("Event WizardProcess {\"InstallationFinished with fail\":{\"SelectWorkScheme\":{\"TimeSpent\":0.6", File.ReadAllText(TestEnvironment.YandexReports));
        }

        [Fact]
        public void AddFallsBackFromTheValueToWizardFinishedToTheMinutes()
        {
            InitInMemory();
            // Fallback order: a value is sent as text; with a null value the int 1 gives "1"; with
            // neither, 90 s becomes "1.5" minutes.
            WHStatistics.Add("Common", new KeyValuePair<string, object>("Text", "v"), TimeSpan.FromSeconds(90), 1);
            WHStatistics.Add("Common", new KeyValuePair<string, object>("Finished", null), TimeSpan.FromSeconds(90), 1);
            WHStatistics.Add("Common", new KeyValuePair<string, object>("Minutes", null), TimeSpan.FromSeconds(90));
            // With nothing to report, no line is written and the row stores ValueInt -1.
            WHStatistics.Add("Common", new KeyValuePair<string, object>("Nothing", null));

            Assert.Equal(new[] { "Event Common {\"Text\":\"v\"}", "Event Common {\"Finished\":\"1\"}", "Event Common {\"Minutes\":\"1.5\"}" },
                File.ReadAllLines(TestEnvironment.YandexReports));
            Assert.Equal(1.5, TestEnvironment.Field(MemoryRow("Common", "Minutes"), "ValueDateTime"));
            Assert.Equal(-1, TestEnvironment.Field(MemoryRow("Common", "Nothing"), "ValueInt"));
        }

        [Fact]
        public void SenderUtilityPostsTheFileWithTheMachineId()
        {
            var folder = TestEnvironment.TempFolder();
            var file = Path.Combine(folder, "wizard.stat");
            var storage = new DBStatisticStorage(new SQLiteFile(file, WIZARD_PASSWORD));
            storage.Open(true);
            storage.Store(new[] { new DictionaryData("InstallCommon") { Id = new IDField("Name", "Product"), Fields = new Dictionary<string, object> { { "Value", "WH15" } } } });
            // Closing before the utility runs leaves a complete file for it to read.
            storage.Close();
            using (var server = TestEnvironment.StartServer(("collector", Path.Combine(folder, "collector"))))
            {
                // Arguments are the file, the target URL and the machine id; passing null as the
                // registry path leaves MONO_REGISTRY_PATH unset.
                var (code, _) = TestEnvironment.RunProgram("StatSenderUtil.exe", null, file, server.Url + "statistics", "machine-1");

                Assert.Equal(0, code);
                // Single checks that exactly one upload reached the collector folder.
                var sent = Directory.GetFiles(Path.Combine(folder, "collector")).Single();
                Assert.Equal("WH15", TestEnvironment.Field(TestEnvironment.Row(sent, WIZARD_PASSWORD, "InstallCommon", "Product"), "Value"));
                // The uploaded copy holds a MachineId row taken from the third argument, which the
                // source file did not have.
                Assert.Equal("machine-1", TestEnvironment.Field(TestEnvironment.Row(sent, WIZARD_PASSWORD, "LocalVars", "MachineId"), "Value"));
                Assert.Contains("Statistics sent to " + server.Url + "statistics", File.ReadAllText(TestEnvironment.SenderLog(AppDomain.CurrentDomain.BaseDirectory)));
            }
        }

        [Fact]
        public void SenderUtilityFailsOnWrongArgumentsOrAMissingFile()
        {
            // SenderLog falls back to the test folder when the common Logs folder is missing.
            var log = TestEnvironment.SenderLog(AppDomain.CurrentDomain.BaseDirectory);

            // A single argument is rejected with exit code 1.
            Assert.Equal(1, TestEnvironment.RunProgram("StatSenderUtil.exe", null, "only-a-file").code);
            Assert.Contains("Expected arguments", File.ReadAllText(log));
            // A missing statistics file also gives exit code 1 and is named in the log.
            Assert.Equal(1, TestEnvironment.RunProgram("StatSenderUtil.exe", null, "/nowhere/wizard.stat", "http://127.0.0.1:9/", "id").code);
            Assert.Contains("Statistics file not found: /nowhere/wizard.stat", File.ReadAllText(log));
        }
    }
}
