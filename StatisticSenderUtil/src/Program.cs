/*
 * Sends the statistics file that the WH15 install wizard wrote:
 *   StatSenderUtil.exe "<statistics file>" <url> "<machine id>"
 * It opens the file as the wizard wrote it, keeps the machine id in it as a local variable, posts it
 * with PeriodicSender and logs through CustomLogger. The exit code is 0 only when the file was sent.
 */
using System;
using System.IO;
using Alnotor.Infrastructure.Statistics.Sender;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;

namespace StatisticSenderUtil
{
    public static class Program
    {
        /// <summary>
        /// The password the wizard's statistics file is written with (WHStatistics.InitStatistics)
        /// </summary>
        private const string SQLITE_PASSWORD = "<sqlite-password>";
        private const string MACHINE_ID_VAR = "MachineId";

        public static int Main(string[] args)
        {
            var logger = CustomLogger.Instance;
            logger.Log($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Started with arguments: {string.Join(" ", args)}");
            if (args.Length != 3)
            {
                logger.Log("Expected arguments: \"<statistics file>\" <url> \"<machine id>\"");
                return 1;
            }
            if (!File.Exists(args[0]))
            {
                logger.Log("Statistics file not found: " + args[0]);
                return 1;
            }

            try
            {
                var sent = Send(args[0], args[1], args[2]);
                logger.Log(sent ? "Statistics sent to " + args[1] : "Statistics were not sent to " + args[1]);
                return sent ? 0 : 1;
            }
            catch (Exception e)
            {
                logger.Log("Statistics were not sent: " + e);
                return 1;
            }
        }

        private static bool Send(string file, string url, string machineId)
        {
            var storage = new DBStatisticStorage(new SQLiteFile(file, SQLITE_PASSWORD));
            if (!storage.Open(false))
            {
                CustomLogger.Instance.Log("The statistics file does not open: " + file);
                return false;
            }
            try
            {
                storage.StoreLocalVar(MACHINE_ID_VAR, machineId, true);
            }
            finally
            {
                storage.Close();
            }
            return new PeriodicSender(url, TimeSpan.Zero).Send(storage);
        }
    }
}
