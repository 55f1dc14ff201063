/*
 * Opens the local stock-remains SQLite table, reads rows by transport package code, deletes rows
 * by package code or document id, and compacts the file. Each query takes its own connection from
 * the table file through _file.GetConnection and disposes it afterwards, so no connection stays
 * open between calls. The delete and vacuum methods log exceptions and do not rethrow them, so
 * callers learn of a failure only through the returned count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alnotor.Collections;
using Alnotor.Connectivity.CyveRia.Config;
using Alnotor.Warehouse;
using Alnotor.Warehouse.SQLite;
using Newtonsoft.Json;

namespace Alnotor.Connectivity.CyveRia
{
    internal class Remains : SQLiteTableCommon
    {
        /// <summary>
        /// This value is used twice: to look up the table description and as the SQL table name in
        /// the DELETE statements, so changing it affects both.
        /// </summary>
        private const string Name = "Остатки";
        private const string DocumentIdField = "DocumentId";
        private const string MarkField = "Марка";
        private const string UniteField = "ИдТранспортнойУпаковки";

        public Remains(SQLiteTableFile sqlFile, DocumentTableInfo dti) : base(sqlFile, dti)
        {
        }

        public static Remains OpenTable()
        {
            // The same table description is given to both the file and the table object.
            var documentTableInfo = Warehouse.Environment.Tables.FindByName(Name);
            // The file sits under DocumentsPath in the Tables folder, named from the table name.
            // It is opened read-write because the delete and vacuum methods write to it.
            var tableFile = new SQLiteTableFile(
                Path.Combine(PathConfiguration.DocumentsPath, "Tables",
                    SQLiteTableFile.GetEnvironmentTableFileName(Name)), SQLiteFile.OpenType.ReadWrite,
                documentTableInfo);
            return new Remains(tableFile, documentTableInfo);
        }

        /// <summary>
        /// Runs one Select per code, each filtered by equality on the package field, and copies
        /// only the mark and package fields into new rows. For example, codes {A, B} with two
        /// matching rows under A and one under B give three rows, in the order the set yields the
        /// codes. An empty set gives an empty collection.
        /// </summary>
        public RowCollection GetRowsByUnitesCode(HashSet<string> codes)
        {
            var rows = new RowCollection();
            foreach (var code in codes)
            {
                var uniteFilter = new SQLiteFieldValue(UniteField, code);
                var filters = new List<SQLiteFieldValue> { uniteFilter };
                var rowValuesResult = Select(filters);
                foreach (var rowValue in rowValuesResult)
                {
                    var row = new Row();
                    // All other fields are dropped. If a selected row lacks one of the two fields,
                    // that field is simply not set on the new row.
                    foreach (SQLiteFieldValue fieldValue in rowValue)
                    {
                        if (fieldValue.FieldName == MarkField)
                            row.SetField(
                                MarkField, fieldValue.FieldValue);
                        if (fieldValue.FieldName == UniteField)
                            row.SetField(
                                UniteField, fieldValue.FieldValue);
                    }

                    rows.Add(row);
                }
            }

            return rows;
        }

        /// <summary>
        /// Sends one DELETE per code, each on a fresh connection, and sums the affected rows. The
        /// deletes are separate statements, so the first exception ends the loop while earlier
        /// deletions stay done. For example, if the third code fails after the first two removed 4
        /// rows, the method returns -1. An empty set returns 0.
        /// </summary>
        public int DeleteRowsByUnitesCodes(HashSet<string> codes)
        {
            var result = 0;
            SQLiteCustomConnection connection = null;
            try
            {
                foreach (string code in codes)
                {
                    // Only constants go into the SQL text; the code itself is bound as a
                    // parameter.
                    var query = $"DELETE FROM {Name} WHERE {UniteField} = @code";
                    using (connection = _file.GetConnection())
                    {
                        var command = connection.CreateCommand();
                        command.CommandText = query;
                        // A null code is sent as an empty string, so it matches rows holding an
                        // empty string, not rows holding NULL.
                        command.Parameters.AddWithValue("@code", code ?? string.Empty);
                        result += command.ExecuteNonQuery();
                    }
                }
            }	
            catch (Exception ex)
            {
                Log.Write("CyveRiaConnector::" + "Не удалось очистить таблицу - " + Name, ex);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Returns the number of deleted rows: 0 if no row has that id, and -1 if the delete
        /// throws. A null id is bound as an empty string.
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
        /// VACUUM rebuilds the whole database file to reclaim the space left by deleted rows. A
        /// failure is only logged, so the caller is not told.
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
