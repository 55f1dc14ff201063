/*
 * Gathers installation statistics for the setup wizard in static state and passes them to a
 * statistics pipeline that writes to a local SQLite file and forwards Yandex Metrica events. The
 * static constructor decides once, from a registry flag, whether the machine is a staff one, and
 * it reads the hardware id; InitStatistics and SendEvents return early on staff machines.
 * InitStatistics must run first, because it configures the shared Statistic instance. The wizard
 * then sets CurrentPage as pages change and fills the public choice fields. At the end, SendEvents
 * charges the last page's time, stores the common and per-page rows, and launches an embedded
 * sender utility on the SQLite file.
 */
using Alnotor;
using Alnotor.Infrastructure;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WH15.InstallWizard.Statistics
{
    public static class WHStatistics
    {
        public const string SELECTED_PARAM_TABLENAME = "InstallCommon";
        public const string SQLITE_FILENAME = "WH15Wizard.stat";
        public const string URL = "http://statistics.example/api/statistics";
        public const string FLAG_PATH = "SOFTWARE\\Alnotor Soft";
        public const string FLAG_VALUENAME = "Employee";
        /// <summary>
        /// Passed to the sender utility in place of the hardware id when reading the id fails.
        /// </summary>
        public const string ERROR_MACHINE_ID = "ERRORMACHINEID";
        public const string STATISTIC_SENDER_UTIL_NAME = "StatSenderUtil.exe";

        /// <summary>
        /// Set by InitStatistics and later passed to the sender utility. It stays null when
        /// InitStatistics returns early or throws before setting it.
        /// </summary>
        private static string _sqliteFilePath;
        /// <summary>
        /// Starts as Welcome (value 0), so the first CurrentPage assignment charges its time to
        /// Welcome.
        /// </summary>
        private static WizzardProcess _currentPage;
        /// <summary>
        /// The default value means that no page has been timed yet.
        /// </summary>
        private static DateTime _visitPageDate;
        private static readonly string MACHINE_HARDWARE_ID;
        private static readonly bool _isEmployee;

        public static bool IsEmployee
        {
            get { return _isEmployee; }
        }

        /// <summary>
        /// Runs once, before the class is first used. A failure to read the hardware id is logged
        /// and replaced with ERROR_MACHINE_ID, so the type still initializes.
        /// </summary>
        static WHStatistics()
        {
            _isEmployee = CheckIfEmployee();
            InstallFinishedStatus = InstallStatus.NotFinished;
            try
            {
                MACHINE_HARDWARE_ID = Alnotor.WinMachineHardwareId.WinPrefixValue();
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
                MACHINE_HARDWARE_ID = ERROR_MACHINE_ID;
            }
        }

        public static WizzardProcess CurrentPage
        {
            get
            {
                return _currentPage;
            }
            // Charges the time since the previous change to the page being left, not to the new
            // one, and then starts timing the new page. For example, entering License at 10 s and
            // Finish at 70 s adds 60 s to License. The first call charges zero, and so does a
            // clock that has moved backwards.
            set
            {
                var now = DateTime.Now;
                var timespan = TimeSpan.FromSeconds(0);
                if (_visitPageDate != default(DateTime) && now > _visitPageDate)
                    timespan = now.Subtract(_visitPageDate);
                _visitPageDate = now;
                if (VisitedPages.ContainsKey(_currentPage))
                    VisitedPages[_currentPage] += timespan;
                else
                    VisitedPages.Add(_currentPage, timespan);

                _currentPage = value;
            }
        }

        /// <summary>
        /// The page currently on screen is not included until CurrentPage is set again.
        /// </summary>
        public static TimeSpan TimeSpent
        {
            get
            {
                return VisitedPages.Values.Aggregate(new TimeSpan(0), (p, v) => p.Add(v));
            }
        }

        public enum InstallStatus
        {
            NotFinished = 0,
            Finished = 1,
        }

        public enum PlatformUpdate
        {
            NOT_SELECTED = 0,
            NO_NEED = 1,
            FIRST_INSTALL = 2,
            USER_ACCEPTED = 3,
            USER_REJECTED = 4
        }

        /// <summary>
        /// Never assigned here, so it reads NOT_SELECTED until the wizard sets it.
        /// </summary>
        public static PlatformUpdate PlatformUpdateChoice;

        public enum UserQuizInstallationReason
        {
            None = 0,
            AlreadyHaveTSD = 1,
            PlanningOnBuyTSD = 2,
            UsingSmartphone = 3,
            JustLearning = 4,
        }

        /// <summary>
        /// Defaults to None until the wizard sets it.
        /// </summary>
        public static UserQuizInstallationReason UserQuizChoice;

        /// <summary>
        /// StorePagesEvent stores each value plus one as the page number, so Welcome is page 1 and
        /// Finish is page 9.
        /// </summary>
        public enum WizzardProcess
        {
            Welcome = 0,
            License = 1,
            SelectGroupConfType = 2,
            SelectProductConfType = 3,
            SelectProductType = 4,
            SelectWorkScheme = 5,
            MSPlatformDownloading = 6,
            MSPlatformInstallation = 7,
            Finish = 8
        }

        public static string ProductGroup;
        public static string ProductConfiguration;
        public static string ProductLevel;
        public static string ProductMarking;
        public static InstallStatus InstallFinishedStatus;
        /// <summary>
        /// Accumulated time per page; a page visited twice adds up both visits.
        /// </summary>
        static Dictionary<WizzardProcess, TimeSpan> VisitedPages = new Dictionary<WizzardProcess, TimeSpan>();
        /// <summary>
        /// Events go through an immediate processor into SQLite storage. The Yandex Metrica
        /// processor runs as an additional processor and is set to handle only Yandex Metrica
        /// events. Any error is logged and leaves statistics uninitialised.
        /// </summary>
        public static void InitStatistics()
        {
            try
            {
                if (IsEmployee)
                    return;
                // ---------- SQLITE -------------

                var sqliteStatistics = new MultiProcStatisticConfiguration(TargetStatisticType.YandexMetricaJson)
                {
                    AutoStart = true
                };

                // The file sits in the user's temp folder, and SendStatistics passes this same
                // path to the sender utility.
                _sqliteFilePath = Path.Combine(Path.GetTempPath(), SQLITE_FILENAME);
                var sqliteFile  = new SQLiteFile(_sqliteFilePath, "<sqlite-password>");
                var processor = new ImmediatelyEventProcessor();
                var webServiceProcessor = new YandexMetricaEventProcessor("<yandex-metrica-api-key>", Application.ProductVersion, false);
                webServiceProcessor.ProcessOnlyYandexMetricaEvent = true;
                var storage = new DBStatisticStorage(sqliteFile);
                
                sqliteStatistics.EventProcessor = processor;
                sqliteStatistics.AdditionalProcessors =
                    new List<IEventProcessor>() { webServiceProcessor };

                sqliteStatistics.Storage = storage;

                Statistic.Instance.Init(sqliteStatistics);
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
            }

        }

        /// <summary>
        /// An installFinished value greater than zero is reported as success in the page events.
        /// </summary>
        public static void SendEvents(int installFinished)
        {
            try
            {
                if (IsEmployee)
                    return;
                // Setting CurrentPage first charges the time of the page on screen, so TimeSpent
                // and the page rows include it.
                CurrentPage = WizzardProcess.Welcome;
                StoreInstallCommonEvent(installFinished);
                StorePagesEvent(installFinished);
                SendStatistics();
            }
            catch (Exception e)
            {
                YandexMetricaEventProcessor.SendCrashReport(e);
                Log.Write("Couldn't form and send data to server", e, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Each choice becomes its own row, with Name set to the key and Value set to the choice,
        /// and enums are sent by name, such as USER_ACCEPTED. A null product string still gives a
        /// database row but no Yandex Metrica event, because Add skips empty text.
        /// </summary>
        public static void StoreInstallCommonEvent(int installFinished)
        {
            try
            {
                var parameters = new List<KeyValuePair<string, object>>()
                {
                    new KeyValuePair<string, object>("Product", "WH15"),
                    new KeyValuePair<string, object>("ProductVersion", Application.ProductVersion),
                    new KeyValuePair<string, object>("UserQuizInstallationReason", UserQuizChoice.ToString()),
                    new KeyValuePair<string, object>("ProductGroup", ProductGroup),
                    new KeyValuePair<string, object>("ProductConfiguration", ProductConfiguration),
                    new KeyValuePair<string, object>("ProductLevel", ProductLevel),
                    new KeyValuePair<string, object>("ProductMarking", ProductMarking),
                    new KeyValuePair<string, object>("PlatformUpdateChoice", PlatformUpdateChoice.ToString()),
                };
                Add(SELECTED_PARAM_TABLENAME, parameters);
                // Passing a null Value makes Add fill ValueDateTime in minutes, or ValueInt,
                // instead. For example, 90 seconds in total is stored as 1.5.
                Add(SELECTED_PARAM_TABLENAME, new KeyValuePair<string, object>("TimeSpent", null), TimeSpent);
                Add(SELECTED_PARAM_TABLENAME, new KeyValuePair<string, object>("WizzardFinished", null), wizardFinished: installFinished);
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Writes one WizardProcess row per visited page, holding the page name and the time in
        /// minutes. For Yandex Metrica it sends two events per page under a nested path: the first
        /// carries a number type descriptor, and the second carries the seconds.
        /// </summary>
        public static void StorePagesEvent(int installFinished)
        {
            try
            {
                string pageTableName = "WizardProcess";
                foreach (var page in VisitedPages)
                {
                    var data = new DictionaryData(pageTableName);
                    var pageName = page.Key.ToString();                 

                    var pageNumber = (int)page.Key + 1;
                    data.Id = new IDField("PageNumber", pageNumber);

                    data.Add("PageName", pageName);
                    data.Add("TimeSpent", page.Value.TotalMinutes);

                    var pagesEvent = new SimpleEvent(data);                   

                    // The resulting path looks like "InstallationFinished with success" /
                    // "License" / "TimeSpent".
                    string[] nestedValuePath = new[]
                    {
                        $"InstallationFinished with {(installFinished>0?"success":"fail")}",
                        pageName,
                        "TimeSpent",
                    };

                    YandexMetricaData yandexMetrica = new YandexMetricaData(pageTableName);
                    yandexMetrica.SetNestedValue(nestedValuePath, "{\"__type\": \"number:#System\" }");
                        yandexMetrica.LinkFieldTypeToNestedData("TimeSpent", "{\"__type\": \"number:#System\" }");

                    var yandexMetricaEvent = new YandexMetricaEvent(yandexMetrica);
                    Statistic.Instance.SendEvent(yandexMetricaEvent);
                    
                    //TimeSpent добавляется в YM отдельным event изза тупого экранирования каждого value как строки
                    YandexMetricaData yandexMetricaTimeSpent = new YandexMetricaData(pageTableName);
                    yandexMetricaTimeSpent.SetNestedValue(nestedValuePath, page.Value.TotalSeconds);
                    yandexMetricaTimeSpent.LinkFieldsToNestedData("TimeSpent", page.Value.TotalSeconds);
                    yandexMetricaEvent = new YandexMetricaEvent(yandexMetricaTimeSpent);
                    
                    // The database row goes out before the second Yandex Metrica event; the first
                    // one was already sent above.
                    Statistic.Instance.SendEvent(pagesEvent);
                    Statistic.Instance.SendEvent(yandexMetricaEvent);
                }
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
                YandexMetricaEventProcessor.SendCrashReport(e);
            }
        }

        /// <summary>
        /// Every pair becomes a database row with Value, ValueDateTime (minutes or null) and
        /// ValueInt (wizardFinished or -1). When text can be formed, it also becomes a Yandex
        /// Metrica event. The text falls back from the value to wizardFinished and then to the
        /// minutes; for example, ("WizzardFinished", null) with wizardFinished 1 yields "1".
        /// </summary>
        public static void Add(string tableName, IEnumerable<KeyValuePair<string, object>> list, TimeSpan? timeSpent = null, int wizardFinished = -1)
        {
            try
            {
                foreach (var param in list)
                {
                    var data = new DictionaryData(tableName) { Id = new IDField("Name", param.Key) };
                    data.Add("Value", param.Value);
                    data.Add("ValueDateTime", timeSpent?.TotalMinutes);
                    data.Add("ValueInt", wizardFinished);
                    var dataRow = "";
                    if (param.Value != null)
                        dataRow = param.Value.ToString();
                    else if (wizardFinished != -1)
                        dataRow = wizardFinished.ToString();
                    else
                        dataRow = timeSpent?.TotalMinutes.ToString();
                    var dataRowEvent = new SimpleEvent(data);
                    Statistic.Instance.SendEvent(dataRowEvent);
                    
                    //SAVING ALL COMMON DATA IN YANDEX METRICA
                    //ADDITIONALLY SCREND
                    if (!string.IsNullOrEmpty(dataRow))
                    {
                        var yandexMetrica = new YandexMetricaData(tableName);
                        yandexMetrica.Add(param.Key.ToString(), dataRow);
                        var yandexMetricaEvent = new YandexMetricaEvent(yandexMetrica, true);
                        Statistic.Instance.SendEvent(yandexMetricaEvent);
                    }

                }
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Wraps a single pair in a list so that both overloads share one code path.
        /// </summary>
        public static void Add(string tableName, KeyValuePair<string, object> param, TimeSpan? timeSpent = null, int wizardFinished = -1)
        {
            Add(tableName, new List<KeyValuePair<string, object>>() { param }, timeSpent, wizardFinished);
        }

        /// <summary>
        /// Any value that is present counts as staff, except an integer below 1. So a DWORD 0 means
        /// not staff, while the string "0" means staff. A missing key, a missing value or a read
        /// error means not staff.
        /// </summary>
        private static bool CheckIfEmployee()
        {
            try
            {
                var value = GetValueFromRegedit(FLAG_PATH, FLAG_VALUENAME);
                if (value == null) return false;

                if(value is int)
                {
                    var intValue = (int)value;
                    if (intValue < 1)
                        return false;
                }
                return true; 
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Reads from HKEY_LOCAL_MACHINE as seen by the current process. It returns null for a
        /// missing key or value and on any error.
        /// </summary>
        private static object GetValueFromRegedit(string valuePath, string valueName)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(valuePath);
                object value = null;
                if (key != null)
                    value = key.GetValue(valueName);

                return value;
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Writes the embedded sender utility to the temp folder, replacing any earlier copy, and
        /// starts it without waiting. The SQLite path and the hardware id are passed quoted, and
        /// the URL unquoted. A failure to write or start is only logged.
        /// </summary>
        private static void SendStatistics()
        {
            try
            {
                var utilBytes = Properties.Resources.StatisticSenderUtil;
                var utilPath = Path.Combine(Path.GetTempPath(), STATISTIC_SENDER_UTIL_NAME);
                File.WriteAllBytes(utilPath, utilBytes);

                var startInfo = new ProcessStartInfo
                {
                    FileName = utilPath,
                    Arguments = $"\"{_sqliteFilePath}\" {URL} \"{MACHINE_HARDWARE_ID}\""
                };
                Process.Start(startInfo)?.Dispose();
            }
            catch (Exception e)
            {
                Log.Write(e, Log.LogType.Error);
            }


        }

    }

}
