/*
 * Static entry points that write a DataTable to a file and read one back by name. Each call opens
 * its own DbBridge on the file's full path and disposes it before returning.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;

namespace System.Data
{
    public class Xls
    {
        public static void SaveTable(DataTable table, string fileName)
        {
            SaveTable(table, null, fileName, null);
        }

        /// <summary>
        /// A table with a null or empty TableName is written under the name Sheet1. The reader and
        /// observer go to CreateTable as given, and the short overload passes null for both.
        /// </summary>
        public static void SaveTable(DataTable table, System.Data.IDataReader reader, string fileName, IProgress observer)
        {
            using (DbBridge vSheet = new DbBridge(Path.GetFullPath(fileName)))
            {
                string name = table.TableName;
                if (string.IsNullOrEmpty(name))
                    name = "Sheet1";
                vSheet.CreateTable(name, table, reader, observer);
            }
        }

        public static DataTable LoadTable(string fileName, string tableName)
        {
            using (DbBridge vSheet = new DbBridge(Path.GetFullPath(fileName)))
            {
                return vSheet.LoadTable(tableName);
            }
        }
    }
}
