/*
 * Drives the CyveRia connector through InvokeMethod, its document hooks and the Remains table
 * helper, with a temporary folder and a local HTTP server for each test instance. The constructor
 * points the documents and log folders into the temp folder and registers the Остатки and
 * ТранспортныеУпаковки descriptions in the process-wide Warehouse.Environment, through which
 * finished documents read common-table rows. Connector builds and initializes an instance. A
 * ServerUri of "Test" gives fixed answers without the server, an empty one gives an error, and the
 * server URL makes real requests. MakeCommonTables and Execute build and query the SQLite files of
 * the common tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnotor.Collections;
using Alnotor.Connectivity.CyveRia;
using Alnotor.Connectivity.CyveRia.Config;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Main;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// The CyveRia connector (001 + 004) hosted as the warehouse server stand-in hosts it, against the CyveRia server stand-in.
    /// </summary>
    public class CyveRiaTests : IDisposable
    {
        /// <summary>
        /// The folder belongs to this test instance, so the document, log and table files of one
        /// test never reach another.
        /// </summary>
        private readonly string _folder = TestEnvironment.TempFolder();
        private readonly StubServer.Server _server = TestEnvironment.StartServer();

        public CyveRiaTests()
        {
            PathConfiguration.DocumentsPath = Path.Combine(_folder, "docs");
            Directory.CreateDirectory(PathConfiguration.DocumentsPath);
            AppInstance.Folders.MainLogFolder = Path.Combine(_folder, "logs");
            // The table list is process-wide, so a description is added only when absent. One test
            // removes Остатки, and the next constructor adds it back.
            foreach (var table in new[] { "Остатки", "ТранспортныеУпаковки" })
            {
                if (Warehouse.Environment.Tables.FindByName(table) == null)
                    Warehouse.Environment.Tables.Add(new DocumentTableInfo { Name = table });
            }
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// The connector gets the URL without its trailing slash.
        /// </summary>
        private string ServerUri => _server.Url.TrimEnd('/');

        private static CyveRia Connector(string serverUri, bool messageLogs = false)
        {
            // Initialize must run before InvokeMethod. A second call only logs a refusal, as
            // InitializeOnceThenDeinitialize shows.
            var connector = new CyveRia { ServerUri = serverUri, MessageLogs = messageLogs };
            connector.Initialize();
            return connector;
        }

        private static InvokeResult Invoke(CyveRia connector, string method, string code = null, string userId = "u1")
        {
            // warehouseId and userId are required: with a null userId GetSSCC answers with an
            // Error argument and a log line. GetCodeDetails uses code.
            var args = new InvokeArgs { ["warehouseId"] = "01", ["userId"] = userId, ["code"] = code };
            // The arguments travel as the single element of an object array. A known method
            // returns an InvokeResult, and an unknown or empty name throws NotSupportedException.
            return (InvokeResult)connector.InvokeMethod(method, new object[] { args });
        }

        private static Document Read(string name) =>
            JsonConvert.DeserializeObject<Document>(File.ReadAllText(TestEnvironment.Data("cyveria/" + name + ".json")));

        /// <summary>
        /// Fields are written as name=value in their order and joined with ';', so the assertions
        /// also check the field order.
        /// </summary>
        private static string Fields(Row row) => string.Join(";", row.Fields.Select(field => field.FieldName + "=" + field.Value));

        private static string[] Marks(DocumentItemCollection items) => items.Select(item => (string)item.GetField("Марка")).ToArray();

        /// <summary>
        /// Each common table is a separate .db file named after the table in DocumentsPath/Tables.
        /// </summary>
        private string CommonTable(string name) => Path.Combine(PathConfiguration.DocumentsPath, "Tables", name + ".db");

        /// <summary>
        /// The common tables as examples/data/cyveria/common-tables.py makes them
        /// </summary>
        private void MakeCommonTables()
        {
            // finished-2 holds unit U1 with marks M1 and M2. "other" holds U2 with M4 and U3 with
            // M5, and only U3 of "other" is in ТранспортныеУпаковки.
            Directory.CreateDirectory(Path.Combine(PathConfiguration.DocumentsPath, "Tables"));
            Execute(CommonTable("Остатки"), "CREATE TABLE Остатки (DocumentId, ИдТранспортнойУпаковки, Марка); " +
                "INSERT INTO Остатки VALUES ('finished-2', 'U1', 'M1'), ('finished-2', 'U1', 'M2'), ('other', 'U2', 'M4'), ('other', 'U3', 'M5')");
            Execute(CommonTable("ТранспортныеУпаковки"), "CREATE TABLE ТранспортныеУпаковки (DocumentId, ИдТранспортнойУпаковки); " +
                "INSERT INTO ТранспортныеУпаковки VALUES ('finished-2', 'U1'), ('other', 'U3')");
        }

        /// <summary>
        /// Runs any SQL and returns each result row as its values joined by commas. Statements
        /// without a result set give an empty list, and the default connection mode creates a
        /// missing file.
        /// </summary>
        private static List<string> Execute(string file, string sql)
        {
            var rows = new List<string>();
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                }
            }
            return rows;
        }

        [Fact]
        public void InitializeOnceThenDeinitialize()
        {
            // "Test" needs no server. GetSSCCTimeOut is in seconds and SSCCTimeOut in
            // milliseconds: the default 10 gives 10000, and 3 gives 3000 below.
            var connector = Connector("Test");
            Assert.True(connector.Initialized);
            Assert.Equal(10, connector.GetSSCCTimeOut);
            Assert.Equal(10000, connector.SSCCTimeOut);
            // A second Initialize is refused with REQUEST_INIT_FAIL_INITED in the log, not with an
            // exception.
            Assert.Contains(LifeCycleConnectorCyveRia.REQUEST_INIT_FAIL_INITED, TestEnvironment.CaptureLog(connector.Initialize));
            Assert.Throws<NotSupportedException>(() => connector.InvokeMethod("Unknown", new object[0]));
            Assert.Throws<NotSupportedException>(() => connector.InvokeMethod("", new object[0]));

            connector.Deinitialize();
            Assert.False(connector.Initialized);
            // After Deinitialize, Initialize logs REQUEST_INVOKE_FAIL_STOPED.
            Assert.Contains(LifeCycleConnectorCyveRia.REQUEST_INVOKE_FAIL_STOPED, TestEnvironment.CaptureLog(connector.Initialize));

            var custom = new CyveRia { ServerUri = "Test", GetSSCCTimeOut = 3 };
            custom.Initialize();
            Assert.Equal(3000, custom.SSCCTimeOut);
        }

        [Fact]
        public void LifeCycleRefusesByTheFirstStateThatBlocks()
        {
            // Each request returns null when allowed and a refusal constant otherwise. Traced:
            // when fresh, CanInvoke gives NOT_INITED. Initializing succeeds once, then gives
            // INITIALIZATION, and so does CanInvoke. Disposing during initialization is allowed,
            // yet Initializing still gives INITIALIZATION, and a second Disposing gives DISPOSING.
            var life = new LifeCycleConnectorCyveRia();
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_INVOKE_FAIL_NOT_INITED, life.CanInvoke());
            Assert.Null(life.Initializing());
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_INIT_FAIL_INITIALIZATION, life.Initializing());
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_INIT_FAIL_INITIALIZATION, life.CanInvoke());
            Assert.Null(life.Disposing());
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_INIT_FAIL_INITIALIZATION, life.Initializing());
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_DISP_FAIL_DISPOSING, life.Disposing());

            // Disposed clears the state, so Initializing is allowed again. After Initialized and
            // Disposing, CanInvoke gives DISPOSING while Initializing still gives INITED, the
            // first blocking state winning.
            life.Disposed();
            Assert.Null(life.Initializing());
            life.Initialized();
            Assert.Null(life.CanInvoke());
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_INIT_FAIL_INITED, life.Initializing());
            life.Disposing();
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_INVOKE_FAIL_DISPOSING, life.CanInvoke());
            Assert.Equal(LifeCycleConnectorCyveRia.REQUEST_INIT_FAIL_INITED, life.Initializing());
        }

        [Fact]
        public void GetSSCCGivesANewCodeEachCall()
        {
            // Against the server each call gives a new 18-digit code. With "Test" the code is
            // always the same fixed one.
            var connector = Connector(ServerUri);
            var first = (string)Invoke(connector, "GetSSCC").GetArg("SSCC");
            var second = (string)Invoke(connector, "GetSSCC").GetArg("SSCC");

            Assert.Matches("^[0-9]{18}$", first);
            Assert.NotEqual(first, second);
            Assert.Equal("123456789012345678", Invoke(Connector("Test"), "GetSSCC").GetArg("SSCC"));
        }

        [Fact]
        public void GetSSCCWithoutServerOrParameters()
        {
            // An empty ServerUri answers with an Error argument instead of throwing.
            Assert.Equal("Не указан адрес сервера CyveRia", Invoke(Connector(""), "GetSSCC").GetArg("Error"));

            InvokeResult result = null;
            var log = TestEnvironment.CaptureLog(() => result = Invoke(Connector(ServerUri), "GetSSCC", userId: null));
            Assert.Equal("Параметры не заданы", result.GetArg("Error"));
            Assert.Contains("GetSSCC - не заданы обязательные параметры", log);
        }

        [Fact]
        public void GetCodeDetailsCaptionsFollowTheItemType()
        {
            var connector = Connector(ServerUri);
            // These keys come with every answer. The rest depend on the ItemType the server
            // reports for the code.
            var common = new[] { "Code", "ItemType", "Documents", "Items", "Parent", "Children" };

            // A storage address has only the common keys, Items quantities 1, 2 and 1 in that
            // order, and two children.
            var address = Invoke(connector, "GetCodeDetails", "01010210");
            Assert.Equal(common.OrderBy(key => key), address.Keys.OrderBy(key => key));
            Assert.Equal(new[] { "1", "2", "1" }, ((RowCollection)address.GetArg("Items")).Select(row => (string)row.GetField("Quantity")));
            Assert.Equal(2, ((RowCollection)address.GetArg("Children")).Count);

            // An SSCC adds Status. Its Parent is the storage address, a row of Code, ItemType and
            // an empty Status.
            var sscc = Invoke(connector, "GetCodeDetails", "010000000000000110");
            Assert.Equal(common.Concat(new[] { "Status" }).OrderBy(key => key), sscc.Keys.OrderBy(key => key));
            Assert.Equal("Code=01010210;ItemType=storageAddr;Status=", Fields(((RowCollection)sscc.GetArg("Parent")).Single()));
            Assert.Equal(3, ((RowCollection)sscc.GetArg("Children")).Count);

            // An SGTIN adds Status and product keys, has no Items, and its parent is the SSCC
            // above.
            var sgtin = Invoke(connector, "GetCodeDetails", "033527120018590152463000000");
            Assert.Equal(common.Concat(new[] { "Status", "Gtin", "Name", "BatchNr", "ExpirationDate" }).OrderBy(key => key), sgtin.Keys.OrderBy(key => key));
            Assert.Equal("0152463000000", sgtin.GetArg("BatchNr"));
            Assert.Empty((RowCollection)sgtin.GetArg("Items"));
            Assert.Equal("010000000000000110", ((RowCollection)sgtin.GetArg("Parent")).Single().GetField("Code"));

            Assert.Equal("storageAddr", Invoke(Connector("Test"), "GetCodeDetails", "01010210").GetArg("ItemType"));
            // An unknown code gives an Error argument rather than an exception.
            Assert.Equal("Детализация по коду не получена", Invoke(connector, "GetCodeDetails", "999").GetArg("Error"));
        }

        [Fact]
        public void MessageLogsKeepThePostAndGetBodies()
        {
            // With MessageLogs on, a request leaves a Post_ file with the request body and a Get_
            // file with the answer in WebSphere under the main log folder. Past the prefix, the
            // two names are equal (Substring 5 and 4), which pairs them.
            var sscc = (string)Invoke(Connector(ServerUri, true), "GetSSCC").GetArg("SSCC");

            var files = Directory.GetFiles(Path.Combine(AppInstance.Folders.MainLogFolder, "WebSphere")).Select(Path.GetFileName).ToList();
            Assert.Equal(2, files.Count);
            var post = files.Single(file => file.StartsWith("Post_getNewSSCC_"));
            var get = files.Single(file => file.StartsWith("Get_getNewSSCC_"));
            Assert.Equal(post.Substring(5), get.Substring(4));
            Assert.Contains("\"storeId\":\"01\"", File.ReadAllText(Path.Combine(AppInstance.Folders.MainLogFolder, "WebSphere", post)));
            Assert.Contains(sscc, File.ReadAllText(Path.Combine(AppInstance.Folders.MainLogFolder, "WebSphere", get)));
        }

        [Fact]
        public void DocumentAddedCountsGoodsPerUnitAndMarksUnitsWithoutChildren()
        {
            // НоменклатураПоТУ gets one row per unit, goods item and series with its count: U1 G1
            // S1 counts 2, and G2 has no series. Only the unit without children gets noChildren =
            // true. The document is also saved as added-1.json.
            var doc = Read("added");
            Connector("Test").DocumentAdded(new DeviceInfo(), "*", doc);

            Assert.Equal(new[] { "U1 G1 S1 2", "U1 G2  1", "U2 G1 S1 1" },
                doc.Tables.FindByName("НоменклатураПоТУ").Rows.Select(row => $"{row.GetField("ИдТранспортнойУпаковки")} {row.GetField("ИдТовара")} {row.GetField("ИдСерии")} {row.GetField("КоличествоВНаличии")}"));
            var units = doc.Tables.FindByName("ТранспортныеУпаковки").Rows;
            Assert.False(units[0].Contains("noChildren"));
            Assert.Equal(true, units[1].GetField("noChildren"));
            Assert.True(File.Exists(Path.Combine(PathConfiguration.DocumentsPath, "added-1.json")));
        }

        [Fact]
        public void DocumentFinishedOfflineTurnsEachUnitIntoItsMarksOnce()
        {
            var doc = Read("finished-offline");
            // A copy of the first item checks that a unit is expanded into its marks once, not
            // once for each item holding it.
            doc.CurrentItems.Add(doc.CurrentItems[0].Clone());
            Connector("Test").DocumentFinished(new DeviceInfo(), "*", doc);

            // Each item becomes one mark with quantity 1, and docProccesFinished is set.
            Assert.Equal(new[] { "M9", "M1", "M2", "M4" }, Marks(doc.CurrentItems));
            Assert.All(doc.CurrentItems, item => Assert.Equal(1m, item.CurrentQuantity));
            Assert.Equal(true, doc.GetField("docProccesFinished"));
            Assert.True(File.Exists(Path.Combine(PathConfiguration.DocumentsPath, "finished-1.json")));
        }

        [Fact]
        public void DocumentFinishedOnlineTakesTheMarksFromTheCommonTablesAndCleansThem()
        {
            // The marks now come from the common tables. The rows of the taken units (U1 and U2 in
            // Остатки, U1 in ТранспортныеУпаковки) are deleted, and U3 stays.
            MakeCommonTables();
            var doc = Read("finished-online");
            Connector("Test").DocumentFinished(new DeviceInfo(), "*", doc);

            Assert.Equal(new[] { "M9", "M1", "M2", "M4" }, Marks(doc.CurrentItems));
            Assert.Equal(new[] { "other,U3,M5" }, Execute(CommonTable("Остатки"), "SELECT * FROM Остатки"));
            Assert.Equal(new[] { "other,U3" }, Execute(CommonTable("ТранспортныеУпаковки"), "SELECT * FROM ТранспортныеУпаковки"));
        }

        [Fact]
        public void DocumentFinishedOnlineKeepsTheRowsOfUnitsWhoseMarksWereNotRead()
        {
            MakeCommonTables();
            // Without the host's description of Остатки its rows cannot be read, but they can still be deleted
            Warehouse.Environment.Tables.Remove(Warehouse.Environment.Tables.FindByName("Остатки"));
            // Reading fails with a NullReferenceException that is logged, not thrown. Only the
            // finished-2 rows go, and U2's row stays because its marks were never read.
            var log = TestEnvironment.CaptureLog(() => Connector("Test").DocumentFinished(new DeviceInfo(), "*", Read("finished-online")));

            Assert.Contains("Исходная Коллекция не получена System.NullReferenceException", log);
            Assert.Equal(new[] { "other,U2,M4", "other,U3,M5" }, Execute(CommonTable("Остатки"), "SELECT * FROM Остатки"));
        }

        [Fact]
        public void RemainsSelectsAndDeletesPerCode()
        {
            // Before the table file exists, deletion gives -1.
            Assert.Equal(-1, Remains.OpenTable().DeleteRowsByDocumentId("other"));
            MakeCommonTables();
            using (var remains = Remains.OpenTable())
            {
                // Only ИдТранспортнойУпаковки and Марка come back, for each unit code in the set.
                // Deletions return the number of rows removed, and unknown codes such as U9 or
                // "none" add nothing.
                Assert.Equal(new[] { "ИдТранспортнойУпаковки=U1;Марка=M1", "ИдТранспортнойУпаковки=U1;Марка=M2", "ИдТранспортнойУпаковки=U2;Марка=M4" },
                    remains.GetRowsByUnitesCode(new HashSet<string> { "U1", "U2" }).Select(Fields));
                Assert.Equal(2, remains.DeleteRowsByUnitesCodes(new HashSet<string> { "U1", "U9" }));
                Assert.Equal(0, remains.DeleteRowsByDocumentId("none"));
                Assert.Equal(2, remains.DeleteRowsByDocumentId("other"));
            }
        }
    }
}
