/*
 * The WH15 install wizard's statistics (003): pages visited for the given seconds, choices set, then
 * SendEvents, which stores the rows in the temp folder's WH15Wizard.stat and starts StatSenderUtil.exe on it.
 * Choices: ProductGroup, ProductConfiguration, ProductLevel, ProductMarking, PlatformUpdateChoice, UserQuizChoice.
 */
using System;
using System.IO;
using System.Threading;
using WH15.InstallWizard.Statistics;

namespace Alnotor.Examples
{
    public static class WizardExample
    {
        public static int Run(string[] args)
        {
            if (WHStatistics.IsEmployee)
                Console.WriteLine("Staff machine: no statistics are collected");

            WHStatistics.InitStatistics();
            for (int i = 1; i < args.Length; i++)
            {
                var pair = args[i].Split('=');
                if (pair.Length == 2)
                {
                    var field = typeof(WHStatistics).GetField(pair[0]);
                    field.SetValue(null, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, pair[1]) : pair[1]);
                    continue;
                }
                var page = args[i].Split(':');
                WHStatistics.CurrentPage = (WHStatistics.WizzardProcess)Enum.Parse(typeof(WHStatistics.WizzardProcess), page[0]);
                Console.WriteLine("Page " + WHStatistics.CurrentPage);
                Thread.Sleep(TimeSpan.FromSeconds(page.Length > 1 ? double.Parse(page[1]) : 0));
            }
            WHStatistics.SendEvents(1);

            Console.WriteLine("Time spent: " + WHStatistics.TimeSpent);
            Console.WriteLine("Statistics file: " + Path.Combine(Path.GetTempPath(), WHStatistics.SQLITE_FILENAME));
            return 0;
        }
    }
}
