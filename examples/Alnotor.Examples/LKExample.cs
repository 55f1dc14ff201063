/*
 * The personal-account client (005): the user's lk.json and the databases registered in the account.
 *   lk user <code> <mail> <token> <name>
 *   lk register <lkAddress> <databaseId> <databaseName> [productId]
 *   lk change <lkAddress> <oldDatabaseId> <newDatabaseId> <databaseName>
 *   lk delete <lkAddress> <databaseId>
 *   lk logout
 */
using System;
using Alnotor.Common.AppSettings;
using Alnotor.Connectivity.CloudLite;
using Alnotor.LK;
using Alnotor.LK.Models;

namespace Alnotor.Examples
{
    /// <summary>
    /// Command-line demo of the personal-account client; Program passes the full argument array, so
    /// args[0] is the "lk" selector and the verb is args[1].
    /// </summary>
    public static class LKExample
    {
        public static int Run(string[] args)
        {
            // With only "lk" given the verb is the empty string, which matches no case. A known
            // verb with the wrong argument count also fails its when clause. Both reach the usage
            // line and return 1.
            switch (args.Length > 1 ? args[1] : "")
            {
                case "user" when args.Length == 6:
                    // user writes the four values to the authorization file, then reads the user
                    // id and token back through LKConnectionSettings for the printout.
                    LKConnectionSettings.SaveAlnotorUserInfoFile(new AlnotorUserInfo { UserCode = args[2], UserMail = args[3], UserToken = args[4], UserName = args[5] });
                    Console.WriteLine($"Saved {LKConnectionSettings.AuthorizationFilePath}: user {LKConnectionSettings.GetUserId()}, token {LKConnectionSettings.GetUserToken()}");
                    return 0;
                case "register" when args.Length >= 5:
                    // productId is the optional sixth argument and stays null when it is absent,
                    // so "register addr db1 Name" sends no product.
                    var database = Database(args[3], args[4], args.Length > 5 ? args[5] : null);
                    // Wait blocks until the request completes, so a failed call is thrown out of
                    // Run as an AggregateException rather than returning 1.
                    Service(args[2]).CreateOrChangeDatabase(database).Wait();
                    Console.WriteLine($"CreateOrChangeDatabase {database.DatabaseId} (marking {database.Marking}) done");
                    return 0;
                case "change" when args.Length == 6:
                    // The old id goes in a DatabaseForDeletionDTO, and the new id and name are
                    // built into a full DTO with no product.
                    Service(args[2]).ChangeDatabaseIfIdIsNew(new DatabaseForDeletionDTO { DatabaseId = args[3] }, Database(args[4], args[5], null)).Wait();
                    Console.WriteLine($"ChangeDatabaseIfIdIsNew {args[3]} -> {args[4]} done");
                    return 0;
                case "delete" when args.Length == 4:
                    Service(args[2]).DeleteDatabase(new DatabaseForDeletionDTO { DatabaseId = args[3] }).Wait();
                    Console.WriteLine($"DeleteDatabase {args[3]} done");
                    return 0;
                case "logout":
                    LKConnectionSettings.DeleteAuthorizationFile();
                    // Printing AuthorizationFileExists after the delete shows whether the removal
                    // took effect.
                    Console.WriteLine("Authorization file exists: " + LKConnectionSettings.AuthorizationFileExists());
                    return 0;
            }
            Console.Error.WriteLine("Usage: lk user <code> <mail> <token> <name> | register <lkAddress> <databaseId> <name> [productId] | change <lkAddress> <oldId> <newId> <name> | delete <lkAddress> <databaseId> | logout");
            return 1;
        }

        /// <summary>
        /// Each verb builds a fresh service whose CommonConfig carries only the LK address from the
        /// command line.
        /// </summary>
        private static DatabasesManagementService Service(string lkAddress)
        {
            return new DatabasesManagementService(new LKApiOptions(new CommonConfig { LKAddress = lkAddress }));
        }

        /// <summary>
        /// The server id is this machine's name and the client id comes from
        /// LKConnectionSettings.GetUserId. CreateDate is local time in the sortable "s" form,
        /// yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        private static DatabaseDTO Database(string databaseId, string databaseName, string productId)
        {
            var database = new DatabaseDTO
            {
                ServerId = Environment.MachineName,
                DatabaseId = databaseId,
                DatabaseName = databaseName,
                ClientId = LKConnectionSettings.GetUserId(),
                ProductId = productId,
                CreateDate = DateTime.Now.ToString("s"),
            };
            // SetMarking runs before the DTO is returned, and the register case prints the
            // resulting Marking.
            database.SetMarking(null);
            return database;
        }
    }
}
