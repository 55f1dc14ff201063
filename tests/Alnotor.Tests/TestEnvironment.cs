using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Xunit;

// Tests share the Statistic singleton, the common folder and the error stream.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnotor.Tests
{
    /// <summary>
    /// Helpers: the stand-in server on a free loopback port, the examples program as a child
    /// process, the error stream that Log writes to, the repository's sample data.
    /// </summary>
    public static class TestEnvironment
    {
        public static string Root
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Directory.Build.props")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string Data(string relative) => Path.Combine(Root, "examples", "data", relative);

        public static StubServer.Server StartServer(params (string route, string folder)[] routes)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new StubServer.Server(port);
            foreach (var (route, folder) in routes)
                server.Folders[route] = folder;
            server.Start();
            return server;
        }

        /// <summary>
        /// The file that the Yandex Metrica stand-in appends its reports to, in the folder that
        /// YandexMetricaEventProcessor gives it.
        /// </summary>
        public static string YandexReports
        {
            get
            {
                var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnotor");
                var folder = Directory.Exists(common) ? Path.Combine(common, "Statistic\\YandexMetrica") : Path.Combine(Path.GetTempPath(), "YandexMetricaTemp");
                return Path.Combine(folder, "reports.log");
            }
        }

        /// <summary>
        /// The sender utility's log: in the common Logs folder when it exists, else beside the utility.
        /// </summary>
        public static string SenderLog(string utilityFolder)
        {
            var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnotor\\Logs");
            return Path.Combine(Directory.Exists(common) ? common : utilityFolder, "StatisticSendingUtil.log");
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// The row of a statistics file (SQLiteFile with its password) by its Id, or null.
        /// </summary>
        public static IData Row(string file, string password, string table, object id, string idField = "Name")
        {
            var sqlite = new SQLiteFile(file, password);
            Assert.True(sqlite.Open(false));
            try
            {
                return sqlite.GetByField(sqlite.GetTable(table), idField, id).FirstOrDefault();
            }
            finally
            {
                sqlite.Close();
            }
        }

        public static object Field(IData data, string name) => data.Fields.First(field => field.Key == name).Value;

        public static string TempFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "alnotor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static (int code, string output) RunExample(string registryPath, params string[] args) =>
            RunProgram("Alnotor.Examples.exe", registryPath, args);

        /// <summary>
        /// Runs a program of the test's folder under mono, with its libraries on MONO_PATH;
        /// returns its exit code and output (stdout + stderr).
        /// </summary>
        public static (int code, string output) RunProgram(string program, string registryPath, params string[] args)
        {
            var info = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " +
                            string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            if (registryPath != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>
        /// Writes a value into a Mono registry folder (HKLM), as MONO_REGISTRY_PATH expects it.
        /// </summary>
        public static void SetRegistryValue(string registryPath, string key, string name, string type, string value)
        {
            var dir = Path.Combine(registryPath, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"),
                $"<values><value name=\"{name}\" type=\"{type}\">{value}</value></values>");
        }

        /// <summary>
        /// Runs the action with Console.Error captured; returns what was written to it.
        /// </summary>
        public static string CaptureLog(Action action)
        {
            var saved = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(saved);
            }
            return writer.ToString();
        }
    }
}
