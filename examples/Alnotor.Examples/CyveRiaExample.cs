/*
 * The CyveRia connector (001 + 004) hosted as the warehouse server hosts it: settings, Initialize,
 * one call, Deinitialize. The calls:
 *   GetSSCC <warehouseId> <userId> [packType]
 *   GetCodeDetails <warehouseId> <userId> <code>
 *   added <document.json>       DocumentAdded
 *   finished <document.json>    DocumentFinished
 * Any other name goes to InvokeMethod as it is.
 */
using System;
using System.IO;
using System.Linq;
using Alnotor.Connectivity.CyveRia;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Main;
using Newtonsoft.Json;

namespace Alnotor.Examples
{
    public static class CyveRiaExample
    {
        /// <summary>
        /// Reads args[1] as the server URI, args[2] as the message-log flag, args[3] and args[4] as
        /// the documents and log folders, args[5] as the call name and the rest as its arguments;
        /// args[0] is not read here.
        /// </summary>
        public static int Run(string[] args)
        {
            PathConfiguration.DocumentsPath = args[3];
            AppInstance.Folders.MainLogFolder = args[4];
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(args[3]);
            foreach (var table in new[] { "Остатки", "ТранспортныеУпаковки" })
                Warehouse.Environment.Tables.Add(new DocumentTableInfo { Name = table });

            var connector = new CyveRia { ServerUri = args[1], MessageLogs = bool.Parse(args[2]) };
            connector.Initialize();
            Console.WriteLine($"Initialized: {connector.Initialized}, GetSSCCTimeOut: {connector.GetSSCCTimeOut} s");
            // The finally block runs Deinitialize whatever happens; only NotSupportedException
            // becomes exit code 1 with its message, and other exceptions still leave the method
            // after Deinitialize.
            try
            {
                switch (args[5])
                {
                    case "added":
                    case "finished":
                        var doc = JsonConvert.DeserializeObject<Document>(File.ReadAllText(args[6]));
                        if (args[5] == "added")
                            connector.DocumentAdded(new DeviceInfo(), "*", doc);
                        else
                            connector.DocumentFinished(new DeviceInfo(), "*", doc);
                        // The document is printed after the connector call, so the output shows it
                        // as the connector left it.
                        Print(doc);
                        break;
                    default:
                        // Missing trailing arguments become null through ElementAtOrDefault, while
                        // warehouseId in args[6] must be present.
                        var invokeArgs = new InvokeArgs { ["warehouseId"] = args[6], ["userId"] = args.ElementAtOrDefault(7) };
                        // args[8] is stored as code for GetCodeDetails and as packType for any
                        // other call, e.g. GetSSCC w1 u1 box gives warehouseId w1, userId u1 and
                        // packType box.
                        invokeArgs[args[5] == "GetCodeDetails" ? "code" : "packType"] = args.ElementAtOrDefault(8);
                        Print((InvokeResult)connector.InvokeMethod(args[5], new object[] { invokeArgs }));
                        break;
                }
            }
            catch (NotSupportedException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                connector.Deinitialize();
            }
            return 0;
        }

        private static void Print(InvokeResult result)
        {
            foreach (var arg in result)
            {
                // Row collections are printed as an indented table under their key, and any other
                // value as one key: value line.
                if (arg.Value is RowCollection rows)
                    Print(arg.Key, rows);
                else
                    Console.WriteLine(arg.Key + ": " + arg.Value);
            }
        }

        private static void Print(Document doc)
        {
            Console.WriteLine($"Document {doc.Id}: " + string.Join("; ", doc.Fields.Select(field => field.Key + "=" + field.Value)));
            foreach (var table in doc.Tables)
                Print(table.Name, table.Rows);
            Console.WriteLine("CurrentItems:");
            // Each item line shows the declared over the current quantity, e.g. 5/3, then its
            // fields.
            foreach (var item in doc.CurrentItems)
                Console.WriteLine($"  {item.DeclaredQuantity}/{item.CurrentQuantity} " + string.Join("; ", item.Fields.Select(field => field.Key + "=" + field.Value)));
        }

        private static void Print(string name, RowCollection rows)
        {
            Console.WriteLine(name + ":");
            foreach (var row in rows)
                Console.WriteLine("  " + string.Join("; ", row.Fields.Select(field => field.FieldName + "=" + field.Value)));
        }
    }
}
