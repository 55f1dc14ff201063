/*
 * Exercises CheckUpdate against an HTTP server started for each test instance on the updates data
 * folder, and against that folder read directly from disk. Each test asks which version, flags,
 * file path and description CheckUpdate picks from the versions data for a given installed
 * version, tag list and forceLastVersion flag. Tests that change process-wide state, such as
 * common.config in the platform infrastructure folder or the thread's UI culture, save it first
 * and put it back in finally. The last test runs an example program against a temporary registry
 * folder to read the pending-reboot flag.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Alnotor.Infrastructure;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// The core library (003): update check against the stand-in update server, local update check, pending reboot.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own server serving the
        /// updates data folder under "files", and Dispose stops it.
        /// </summary>
        private readonly StubServer.Server _server = TestEnvironment.StartServer(("files", TestEnvironment.Data("updates")));

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Product and update name are both "Platform". forceLastVersion defaults to true, so the
        /// newest version is offered even when the distribution-zero rule would skip it.
        /// </summary>
        private CheckUpdate.SoftwareVersionDescription Check(string version, string tags = "", bool forceLastVersion = true) =>
            CheckUpdate.IsUpdateAvailableFullInfo(_server.Url, "Platform", new Version(version), "Platform", tags, forceLastVersion);

        [Fact]
        public void UpdateFromTheServerNamedInCommonConfig()
        {
            // A common.config whose CustomUpdatePath appSetting names the server is written here.
            // LoadCustomUpdateBase reads it, and the overload without a URL is then expected to
            // reach the same server through UpdatesBasePath.
            var config = Path.Combine(FolderInfo.GetPlatformInfrastructureDir(), "common.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // Any existing content is kept so that finally can restore it, or delete the file if
            // none existed.
            var saved = File.Exists(config) ? File.ReadAllText(config) : null;
            File.WriteAllText(config, $"<configuration><appSettings><add key=\"CustomUpdatePath\" value=\"{_server.Url}\" /></appSettings></configuration>");
            try
            {
                CheckUpdate.UpdatesBasePath = CheckUpdate.LoadCustomUpdateBase();
                var update = CheckUpdate.IsUpdateAvailableFullInfo("Platform", new Version(1, 0, 0, 0), "Platform", "", false);

                Assert.Equal(new Version(2, 0, 0, 0), update.Version);
                Assert.True(update.Forced);
                Assert.True(update.ShowForAll);
                Assert.Equal(new DateTime(2026, 12, 1, 12, 0, 0), update.ReleaseDate);
                // FilePath is expected under CheckUpdate.PATH_SERVER_ROOT, not under the server
                // URL that answered the check.
                Assert.Equal(CheckUpdate.PATH_SERVER_ROOT + "/downloads/Platform-2.0.0.0.msi", update.FilePath);
                // The description holds notes for both 2.0 and 1.1, not only those of the offered
                // version.
                Assert.Contains("New in 2.0", update.Description);
                Assert.Contains("Fixes of 1.1", update.Description);
            }
            finally
            {
                if (saved == null) File.Delete(config); else File.WriteAllText(config, saved);
            }
        }

        [Fact]
        public void UpdateFileFollowsTheUICultureAndFallsBackToUpdateXml()
        {
            // The UI culture belongs to the thread and xUnit does not reset it, so it is restored
            // in finally.
            var saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                // ru-RU gives the Russian text. de-DE gives the English text of update.xml, which
                // the test name calls the fallback.
                Assert.Contains("Новое в 2.0", Check("1.5", "stable").Description);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Contains("New in 2.0", Check("1.5", "stable").Description);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void TagsKeepOnlyVersionsThatCarryAllOfThem()
        {
            Assert.Equal(new Version(2, 1, 0, 0), Check("1.0").Version);
            Assert.Equal(new Version(2, 0, 0, 0), Check("1.0", "stable").Version);
            Assert.Equal(new Version(2, 0, 0, 0), CheckUpdate.IsUpdateAvailableFullInfoPath(_server.Url, new Version(1, 0), "Platform", "stable").Version);
            Assert.Null(Check("1.0", "stable;alpha"));
        }

        [Fact]
        public void DistributionZeroIsSkippedUnlessTheLastVersionIsForced()
        {
            Assert.Equal(new Version(2, 1, 0, 0), Check("1.0", "", true).Version);
            Assert.Equal(new Version(2, 0, 0, 0), Check("1.0", "", false).Version);
        }

        [Fact]
        public void NothingNewerOrNoServerGivesNull()
        {
            // Three cases give null without throwing: the installed version equals the newest,
            // nothing answers on port 9 of the loopback address, and the URL is empty.
            Assert.Null(Check("2.1.0.0"));
            Assert.Null(CheckUpdate.IsUpdateAvailableFullInfo("http://127.0.0.1:9/", "Platform", new Version(1, 0), "Platform"));
            Assert.Null(CheckUpdate.IsUpdateAvailableFullInfo("", "Platform", new Version(1, 0), "Platform"));
        }

        [Fact]
        public void FilesOnTheServer()
        {
            // A missing file gives false and a null TryGetFile result, not an exception.
            Assert.True(CheckUpdate.IsHttpFileExist(_server.Url + "Platform/versions.xml"));
            Assert.False(CheckUpdate.IsHttpFileExist(_server.Url + "Platform/none.xml"));
            Assert.Null(CheckUpdate.TryGetFile(_server.Url + "Platform/none.xml"));

            var versions = new XmlDocument();
            versions.LoadXml(Encoding.UTF8.GetString(CheckUpdate.TryGetFile(_server.Url + "Client/versions.xml")));
            // ParseVersionsDescription keeps FilePath relative with a forward slash, while the
            // local check below gives a backslash.
            var update = CheckUpdate.ParseVersionsDescription(versions, _server.Url, new Version(1, 0), "Client");
            Assert.Equal(new Version(3, 0, 0, 0), update.Version);
            Assert.Equal("downloads/Client-3.0.0.0.msi", update.FilePath);
        }

        [Fact]
        public void UpdateInALocalFolder()
        {
            var update = CheckUpdate.IsUpdateAvailableFullInfoPathLocal(TestEnvironment.Data("updates"), new Version(1, 0), "Client");

            Assert.Equal(new Version(3, 0, 0, 0), update.Version);
            Assert.Equal("downloads\\Client-3.0.0.0.msi", update.FilePath);
            Assert.Null(CheckUpdate.IsUpdateAvailableFullInfoPathLocal(TestEnvironment.Data("updates"), new Version(3, 0, 0, 0), "Client"));
        }

        [Fact]
        public void RebootIsPendingOnlyForTheIntegerOne()
        {
            // Each run is a separate process reading the temporary registry folder, so it sees the
            // value set just before it. Only an integer 1 in SystemUpdateOnBoot counts as pending,
            // and the string "1" does not.
            const string key = @"SYSTEM\CurrentControlSet\Control\Session Manager";
            var registry = TestEnvironment.TempFolder();
            Assert.Contains("Reboot pending: False", TestEnvironment.RunExample(registry, "reboot").output);
            TestEnvironment.SetRegistryValue(registry, key, "SystemUpdateOnBoot", "int", "1");
            Assert.Contains("Reboot pending: True", TestEnvironment.RunExample(registry, "reboot").output);
            TestEnvironment.SetRegistryValue(registry, key, "SystemUpdateOnBoot", "string", "1");
            Assert.Contains("Reboot pending: False", TestEnvironment.RunExample(registry, "reboot").output);
        }
    }
}
