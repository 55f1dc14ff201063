/*
 * Builds the shared platform folder path by appending Alnotor\Common to the machine-wide
 * application data folder, without creating the folder.
 */
using System;
using System.IO;

namespace Alnotor.Infrastructure
{
    public static class FolderInfo
    {
        /// <summary>
        /// Общая папка платформы (common.config, lk.json)
        /// </summary>
        public static string GetPlatformInfrastructureDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Alnotor\Common");
        }
    }
}
