/*
 * Examples of the product's libraries, one sub-command per library:
 *   update <product> <currentVersion> [tags]         CheckUpdate against UpdatesBasePath (common.config)
 *   update-local <folder> <product> <currentVersion> CheckUpdate in a local folder
 *   reboot                                           PendingRebootChecker
 *   stats <file> <password> <collectorUrl>           Statistic: events into an encrypted SQLite file, then a send
 *   wizard <page[:seconds]>... [choice=value]...     the WH15 install wizard's statistics
 *   lk user|register|change|delete|logout ...        the personal-account client
 *   cyveria <serverUri|Test> <messageLogs> <documentsFolder> <logFolder> <call> ...   the CyveRia connector
 */
using System;

namespace Alnotor.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
                return Usage();

            switch (args[0])
            {
                case "update":
                case "update-local":
                case "reboot":
                    return CoreExample.Run(args);
                case "stats" when args.Length >= 4:
                    return StatisticsExample.Run(args[1], args[2], args[3]);
                case "wizard":
                    return WizardExample.Run(args);
                case "lk":
                    return LKExample.Run(args);
                case "cyveria" when args.Length >= 7:
                    return CyveRiaExample.Run(args);
                default:
                    return Usage();
            }
        }

        private static int Usage()
        {
            Console.Error.WriteLine("Usage: Alnotor.Examples.exe update|update-local|reboot|stats|wizard|lk|cyveria ...");
            return 1;
        }
    }
}
