/*
 * Maps between SQLite column type names and .NET types in both directions, so columns can be
 * declared from value types and stored values read back as typed objects.
 */
using System;

namespace Alnotor.Infrastructure.Statistics.Storage.SQLite
{
    /// <summary>
    /// Вспомогательные методы SQLite
    /// </summary>
    public static class SQLiteTypeHelper
    {
        /// <summary>
        /// Возвращает реальный тип данных по SQLite типу
        /// </summary>
        /// <param name="type">SQLite тип данных</param>
        /// <returns>Реальный тип данных</returns>
        public static Type GetRealType(string type)
        {
            // A null type name is read as TEXT; matching ignores case through ToUpper, and any
            // name not listed, such as VARCHAR, maps to string.
            var found = (type == null) ? "TEXT" : type.ToUpper();
            if (found == "INT")
                return typeof(Int32);
            if (found == "INTEGER")
                return typeof(Int64);
            if (found == "REAL")
                return typeof(double);
            // A prefix test, so the DECIMAL(10, 5) produced by GetSQLiteType maps back to decimal.
            if (found.StartsWith("DECIMAL"))
                return typeof(decimal);
            if (found == "DATETIME")
                return typeof(DateTime);
            if (found == "BLOB")
                return typeof(byte[]);
            else
                return typeof(string);
        }

        /// <summary>
        /// Возвращает тип данных SQLite по реальному типу
        /// </summary>
        /// <param name="type">Реальный тип данных</param>
        /// <returns>SQLite тип данных</returns>
        public static string GetSQLiteType(Type type)
        {
            // Not every type survives a round trip: bool and byte come back as Int32, Int16 as
            // Int64, Single as double and char as string.
            if (type == typeof(bool))
                return "INT";
            if (type == typeof(DateTime))
                return "DATETIME";
            if (type == typeof(char))
                return "TEXT";
            if (type == typeof(string))
                return "TEXT";
            if (type == typeof(byte))
                return "INT";
            if (type == typeof(Int16))
                return "INTEGER";
            if (type == typeof(Int32))
                return "INT";
            if (type == typeof(Int64))
                return "INTEGER";
            if (type == typeof(Single))
                return "REAL";
            if (type == typeof(double))
                return "REAL";
            if (type == typeof(decimal))
                return "DECIMAL(10, 5)";
            // Only byte arrays become BLOB; other arrays and every unlisted type fall through to
            // TEXT.
            if (type.IsArray)
            {
                if (type.GetElementType() == typeof(byte))
                    return "BLOB";
            }
            return "TEXT";

        }
    }
}
