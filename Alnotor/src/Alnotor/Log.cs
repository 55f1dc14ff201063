/*
 * Every Write overload fills in the missing parts and calls the three-argument Write, which builds
 * and prints the line; overloads given only text log as Info, and those given an exception but no
 * type log as Error.
 */
using System;

namespace Alnotor
{
    /// <summary>
    /// Журнал приложения. Каждая запись - одна строка в стандартном потоке ошибок: время, тип, текст и исключение.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Тип записи
        /// </summary>
        public enum LogType
        {
            Info,
            Debug,
            Warning,
            Error,
        }

        public static void Write(string text)
        {
            Write(text, null, LogType.Info);
        }

        public static void Write(string text, Exception ex)
        {
            Write(text, ex, LogType.Error);
        }

        public static void Write(string text, LogType logType)
        {
            Write(text, null, logType);
        }

        public static void Write(Exception ex)
        {
            Write(null, ex, LogType.Error);
        }

        public static void Write(Exception ex, LogType logType)
        {
            Write(null, ex, logType);
        }

        public static void Write(string additionText, Exception ex, LogType logType)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, logType, additionText);
            // Line breaks in the exception text become " | " so the record stays on one line, and
            // the separating space is added only when there is text.
            if (ex != null)
                line += (string.IsNullOrEmpty(additionText) ? "" : " ") + ex.ToString().Replace(System.Environment.NewLine, " | ");
            Console.Error.WriteLine(line);
        }
    }
}
