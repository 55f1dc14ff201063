/*
 * Covers the personal-account client: LKConnectionSettings reading and writing the user file at
 * AuthorizationFilePath, LKApiOptions building the account address from CommonConfig,
 * DatabasesManagementService calling the database API on a local server, and
 * DatabaseDTO.SetMarking. The file path is fixed rather than per test. So the constructor keeps
 * any existing text and writes a test user, and Dispose deletes the file and writes the kept text
 * back.
 */
using System;
using System.IO;
using Alnotor.Common.AppSettings;
using Alnotor.Connectivity.CloudLite;
using Alnotor.LK;
using Alnotor.LK.Models;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// The personal-account client (005): lk.json in the common folder and the database API against its stand-in.
    /// </summary>
    public class LKTests : IDisposable
    {
        /// <summary>
        /// Null when no user file existed, and then Dispose only deletes.
        /// </summary>
        private readonly string _saved;
        private readonly StubServer.Server _server = TestEnvironment.StartServer();

        public LKTests()
        {
            // The folder is created so that the save below can write even when it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(LKConnectionSettings.AuthorizationFilePath));
            _saved = File.Exists(LKConnectionSettings.AuthorizationFilePath) ? File.ReadAllText(LKConnectionSettings.AuthorizationFilePath) : null;
            LKConnectionSettings.SaveAlnotorUserInfoFile(new AlnotorUserInfo { UserCode = "u1", UserMail = "u@example", UserToken = "token-1", UserName = "User" });
        }

        public void Dispose()
        {
            _server.Dispose();
            LKConnectionSettings.DeleteAuthorizationFile();
            if (_saved != null)
                File.WriteAllText(LKConnectionSettings.AuthorizationFilePath, _saved);
        }

        /// <summary>
        /// The server keeps databases under "lk/". Another path gets NotFound, as the last
        /// DeleteDatabase in the token test shows.
        /// </summary>
        private DatabasesManagementService Service(string path = "lk/") =>
            new DatabasesManagementService(new LKApiOptions(new CommonConfig { LKAddress = _server.Url + path }));

        private static DatabaseDTO Database(string id) => new DatabaseDTO { DatabaseId = id, DatabaseName = "Base " + id };

        [Fact]
        public void UserFileIsSavedReadRefreshedAndDeleted()
        {
            Assert.True(LKConnectionSettings.AuthorizationFileExists());
            Assert.Equal("token-1", LKConnectionSettings.GetUserToken());
            Assert.Equal("u1", LKConnectionSettings.GetUserId());
            Assert.Equal("u@example", LKConnectionSettings.GetUserObject().UserMail);
            // The write time is moved a day back so that the refresh shows as a new time.
            File.SetLastWriteTime(LKConnectionSettings.AuthorizationFilePath, DateTime.Now.AddDays(-1));
            LKConnectionSettings.RefreshAuthorizationFile();
            Assert.True(File.GetLastWriteTime(LKConnectionSettings.AuthorizationFilePath) > DateTime.Now.AddMinutes(-1));

            LKConnectionSettings.DeleteAuthorizationFile();
            Assert.False(LKConnectionSettings.AuthorizationFileExists());
            // Without the file the token reads as an empty string and the user as null, without an
            // exception.
            Assert.Equal("", LKConnectionSettings.GetUserToken());
            Assert.Null(LKConnectionSettings.GetUserObject());
        }

        [Fact]
        public void ADamagedUserFileIsLoggedAndGivesNothing()
        {
            // With invalid JSON each getter logs its failure and returns an empty string or null.
            File.WriteAllText(LKConnectionSettings.AuthorizationFilePath, "{ not json");
            string token = null, id = null;
            AlnotorUserInfo user = null;
            var log = TestEnvironment.CaptureLog(() =>
            {
                token = LKConnectionSettings.GetUserToken();
                id = LKConnectionSettings.GetUserId();
                user = LKConnectionSettings.GetUserObject();
            });

            Assert.Equal("", token);
            Assert.Equal("", id);
            Assert.Null(user);
            Assert.Contains("Ошибка чтения токена пользователя из файла " + LKConnectionSettings.AuthorizationFilePath, log);
            Assert.Contains("Ошибка чтения информации о пользователе из файла", log);
        }

        [Fact]
        public void DatabasesReachTheAccountWithTheUsersToken()
        {
            // Each call returns a Task that is waited on. The server keeps each body under its
            // database id, with camelCase property names.
            Service().CreateOrChangeDatabase(Database("db1")).Wait();
            Assert.Contains("\"databaseName\":\"Base db1\"", _server.LK.Databases["db1"]);

            // The old database stays when the account refuses the new one (the stand-in takes none without an id)
            Service().ChangeDatabaseIfIdIsNew(new DatabaseForDeletionDTO { DatabaseId = "db1" }, Database(null)).Wait();
            Assert.Equal(new[] { "db1" }, _server.LK.Databases.Keys);

            // A valid new id replaces the old one, so the account ends with db2 alone.
            Service().ChangeDatabaseIfIdIsNew(new DatabaseForDeletionDTO { DatabaseId = "db1" }, Database("db2")).Wait();
            Assert.Equal(new[] { "db2" }, _server.LK.Databases.Keys);

            Service().DeleteDatabase(new DatabaseForDeletionDTO { DatabaseId = "db2" }).Wait();
            Assert.Empty(_server.LK.Databases);
        }

        [Fact]
        public void WithoutATokenNothingIsSentAndAFailedAnswerIsLogged()
        {
            // Without a token nothing reaches the server, and a Debug line names the database and
            // its id.
            LKConnectionSettings.DeleteAuthorizationFile();
            var log = TestEnvironment.CaptureLog(() => Service().CreateOrChangeDatabase(Database("db1")).Wait());
            Assert.Contains("[Debug] [Нет подключения к Личному кабинету]: База данных с названием \"Base db1\" и идентификатором \"db1\" не была добавлена в личный кабинет. Пользователь не авторизован.", log);
            Assert.Empty(_server.LK.Databases);

            // A user file holding only a token is enough to send. The answer's status name, here
            // NotFound, goes into the log.
            LKConnectionSettings.SaveAlnotorUserInfoFile(new AlnotorUserInfo { UserToken = "token-1" });
            log = TestEnvironment.CaptureLog(() => Service("other/").DeleteDatabase(new DatabaseForDeletionDTO { DatabaseId = "db1" }).Wait());
            Assert.Contains("База данных с идентификатором \"db1\" не была удалена из личного кабинета. Статус подключения - \"NotFound\".", log);
        }

        [Fact]
        public void MarkingFollowsThe1CProductWhenNoneIsGiven()
        {
            // A null marking on this ProductId gives a fixed marking. An explicit value wins, and
            // for another product an empty value stays empty.
            var database = new DatabaseDTO { ProductId = "8DB44BEC-C1BA-48F1-BFE7-970BFF1FDDCB" };
            database.SetMarking(null);
            Assert.Equal("MS-1C-WIFI-DRIVER-PRO", database.Marking);
            database.SetMarking("OWN");
            Assert.Equal("OWN", database.Marking);
            database.ProductId = "another";
            database.SetMarking("");
            Assert.Equal("", database.Marking);
        }

        [Fact]
        public void OptionsTakeTheProductionAddressOrRefuseABadOne()
        {
            // A default CommonConfig gives the production address. A string that is not a URI is
            // logged and rethrown as UriFormatException, and a null config throws
            // ArgumentNullException.
            Assert.Equal("account.example", new LKApiOptions(new CommonConfig()).LKAddress.Host);
            var log = TestEnvironment.CaptureLog(() => Assert.Throws<UriFormatException>(() => new LKApiOptions(new CommonConfig { LKAddress = "not an address" })));
            Assert.Contains("Проверьте корректность определения адреса в файле not an address.", log);
            Assert.Throws<ArgumentNullException>(() => new LKApiOptions(null));
        }
    }
}
