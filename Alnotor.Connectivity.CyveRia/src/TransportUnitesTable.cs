/*
 * Opens the local transport-package SQLite table, deletes all rows for one document and compacts
 * the file with VACUUM. It uses the same pattern as the remains table, without the package-code
 * queries. Each call takes a fresh connection from the table file and disposes it; exceptions are
 * logged and not rethrown.
 */
using System;
using System.IO;
using Alnotor.Connectivity.CyveRia.Config;
using Alnotor.Warehouse;
using Alnotor.Warehouse.SQLite;
using Newtonsoft.Json;

namespace Alnotor.Connectivity.CyveRia
{
    public class TransportUnitesTable : SQLiteTableCommon
    {
        /// <summary>
        /// This value serves both as the lookup name for the table description and as the SQL table
        /// name in DELETE.
        /// </summary>
        private const string Name = "ТранспортныеУпаковки";
        private const string DocumentIdField = "DocumentId";
        public TransportUnitesTable(SQLiteTableFile sqlFile, DocumentTableInfo dti) : base(sqlFile, dti)
        {
        }

        /// <summary>
        /// The file is placed under DocumentsPath in the Tables folder and opened read-write so
        /// that rows can be deleted.
        /// </summary>
        public static TransportUnitesTable OpenTable()
        {
            DocumentTableInfo documentTableInfo = Warehouse.Environment.Tables.FindByName(Name);
            var tableFile = new SQLiteTableFile(
                Path.Combine(PathConfiguration.DocumentsPath, "Tables", SQLiteTableFile.GetEnvironmentTableFileName(Name)), SQLiteFile.OpenType.ReadWrite,
                documentTableInfo);
            return new TransportUnitesTable(tableFile, documentTableInfo);
        }

        /// <summary>
        /// Returns the count of deleted rows, 0 when nothing matched, or -1 when the delete throws.
        /// A null id is bound as an empty string and so matches only rows with an empty id.
        /// </summary>
        public int DeleteRowsByDocumentId(string documentId)
        {
            var result = -1;
            SQLiteCustomConnection connection = null;
            try
            {
                var query = $"DELETE FROM {Name} WHERE {DocumentIdField} = @documentId";
                using (connection = _file.GetConnection())
                {
                    var command = connection.CreateCommand();
                    command.CommandText = query;
                    command.Parameters.AddWithValue("@documentId", documentId ?? string.Empty);
                    result = command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::" + "Не удалось очистить таблицу - " + Name, ex);
            }

            return result;
        }
        /// <summary>
        /// Compacts the whole database file after deletions. Any error is logged and swallowed.
        /// </summary>
        public void Vacuum()
        {
            SQLiteCustomConnection connection = null;
            try
            {
                var query = "VACUUM";
                using (connection = _file.GetConnection())
                {
                    var command = connection.CreateCommand();
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::" + "Не удалось вакумирования таблицы - " + Name, ex);
            }
        }
    }
}
