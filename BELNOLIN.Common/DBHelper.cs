/*
 * Makes sure a local SQLite database file exists, along with the tables an XML document lists.
 * CheckDatabase creates the file when it is missing. Then, for each Table element, it asks
 * TableExists and, only on false, runs that table's create command through CreateTable.
 * CreateDatabase, TableExists and CreateTable each open their own connection to the path plus
 * dbName. CheckDatabase, TableExists and CreateTable log errors instead of throwing.
 */
using Microsoft.Data.Sqlite;
using NLog;
using System;
using System.IO;
using System.Xml;

namespace BELNOLIN.Common
{
    public static class DBHelper
    {
        public static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts with a backslash and is appended directly, so callers pass a folder path without
        /// a trailing separator.
        /// </summary>
        public static readonly string dbName = @"\OE9IHRHAMRadioTools.db";

        public static void CheckDatabase(string path, XmlDocument doc)
        {
            try
            {
                if (!DBExists(path))
                {
                    CreateDatabase(path);
                }
                // Only the first Commands/Create/Command under each table is run. An exception on
                // one table, such as a missing Name element, ends the loop for the remaining
                // tables.
                foreach (XmlNode tableNode in doc.GetElementsByTagName("Table"))
                {
                    if (!TableExists(path, tableNode.SelectSingleNode("Name").InnerText))
                    {
                        var createCommands = tableNode.SelectNodes("Commands/Create/Command");
                        if (createCommands.Count > 0)
                        {
                            var sqlString = createCommands[0].InnerText;
                            CreateTable(path, sqlString);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("<CheckDatabase> Error occured: {0}", ex);
            }
        }

        public static bool DBExists(string path)
        {
            path = path + dbName;
            return File.Exists(path);
        }

        public static void CreateDatabase(string path)
        {
            // Opening with the default connection mode creates the file when it is absent, which
            // is all this method needs.
            using (var dbConn = new SqliteConnection("Data Source=" + path + dbName))
            {
                dbConn.Open();
            }
        }

        public static bool TableExists(string path, string table)
        {
            try
            {
                using (var dbConn = new SqliteConnection("Data Source=" + path + dbName))
                {
                    dbConn.Open();
                    SqliteCommand cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=@name;", dbConn);
                    // A null table name becomes DBNull, which matches no row, so the result is
                    // false.
                    cmd.Parameters.AddWithValue("@name", (object)table ?? DBNull.Value);
                    var reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {
                        return true;
                    }
                }

                // Reached when the query returns no rows. On any error the caller also sees false,
                // and CheckDatabase then tries to create the table.
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("<TableExists> Error occured: {0}", ex);
                return false;
            }
        }

        public static void CreateTable(string path, string createString)
        {
            try
            {
                using (var dbConn = new SqliteConnection("Data Source=" + path + dbName))
                {
                    dbConn.Open();

                    var cmd = new SqliteCommand(createString, dbConn);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger.Error("<CreateTable> Error occured: {0}", ex);
            }
        }
    }
}
