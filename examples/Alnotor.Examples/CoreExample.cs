/*
 * The core library (003): update check and pending-reboot check.
 */
using System;
using Alnotor.Infrastructure;
using MobileSmartsShop15.InstallWizard;

namespace Alnotor.Examples
{
    public static class CoreExample
    {
        public static int Run(string[] args)
        {
            switch (args[0])
            {
                // The product name in args[1] is passed as both the first and the third argument,
                // and missing tags go in as an empty string; a version string that Version cannot
                // parse throws.
                case "update" when args.Length >= 3:
                    Console.WriteLine("UpdatesBasePath: " + CheckUpdate.UpdatesBasePath);
                    Print(CheckUpdate.IsUpdateAvailableFullInfo(args[1], new Version(args[2]), args[1], args.Length > 3 ? args[3] : "", false));
                    return 0;
                case "update-local" when args.Length >= 4:
                    // The arguments reach the call in the order folder, version, product, while
                    // the command line gives folder, product, version.
                    Print(CheckUpdate.IsUpdateAvailableFullInfoPathLocal(args[1], new Version(args[3]), args[2]));
                    return 0;
                case "reboot":
                    Console.WriteLine("Reboot pending: " + PendingRebootChecker.IsRebootPending());
                    return 0;
            }
            // Reached for an unknown command and also when a known one has too few arguments, e.g.
            // update-local followed by only two more arguments.
            Console.Error.WriteLine("Usage: update <product> <currentVersion> [tags] | update-local <folder> <product> <currentVersion> | reboot");
            return 1;
        }

        private static void Print(CheckUpdate.SoftwareVersionDescription update)
        {
            // A null result is how the check reports that no update exists.
            if (update == null)
            {
                Console.WriteLine("No update available");
                return;
            }
            Console.WriteLine("Version: " + update.Version);
            Console.WriteLine("Forced: " + update.Forced);
            Console.WriteLine("UpdateTags: " + update.UpdateTags);
            Console.WriteLine("FilePath: " + update.FilePath);
            Console.WriteLine("ReleaseDate: " + update.ReleaseDate.ToString("yyyy-MM-dd HH:mm:ss"));
            Console.WriteLine("ShowForAll: " + update.ShowForAll);
            Console.WriteLine("Description: " + update.Description);
        }
    }
}
