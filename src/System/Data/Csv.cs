using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.Data
{
    /// <summary>
    /// Tables as comma separated text: a header row of column names, then one line per row. A cell
    /// that holds a separator, a quote or a line break is quoted, and so is an empty string; an
    /// empty unquoted cell is a null value.
    /// </summary>
    public class Csv
    {
        /// <summary>
        /// Decodes files that carry no byte-order mark; SaveTable always writes one.
        /// </summary>
        public static readonly int DefaultCodePage = Encoding.Default.CodePage;

        private const string LineEnd = "\r\n";

        public static void SaveTable(DataTable table, string fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                string[] cells = new string[table.Columns.Count];
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = Quote(table.Columns[i].ColumnName);
                writer.Write(string.Join(",", cells) + LineEnd);

                foreach (DataRow row in table.Rows)
                {
                    for (int i = 0; i < cells.Length; i++)
                        cells[i] = row.IsNull(i) ? "" : Quote(Convert.ToString(row[i]));
                    writer.Write(string.Join(",", cells) + LineEnd);
                }
            }
        }

        private static string Quote(string value)
        {
            if (value.Length == 0 || value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Returns null when the file does not exist. Every column is a string column.
        /// </summary>
        public static DataTable LoadTable(string fileName, int codePage)
        {
            if (!File.Exists(fileName))
                return null;

            string text;
            using (TextReader reader = System.Text.FileStream.CreateReader(fileName, codePage))
                text = reader.ReadToEnd();

            DataTable table = new DataTable();
            List<object> cells = new List<object>();
            int pos = 0;
            if (ReadRecord(text, ref pos, cells))
                foreach (object cell in cells)
                    table.Columns.Add(Convert.ToString(cell), typeof(string));

            while (ReadRecord(text, ref pos, cells))
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < cells.Count && i < table.Columns.Count; i++)
                    row[i] = cells[i];
                table.Rows.Add(row);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Reads the record that starts at pos and moves pos past its line end; false at the end of
        /// the text.
        /// </summary>
        private static bool ReadRecord(string text, ref int pos, List<object> cells)
        {
            cells.Clear();
            if (pos >= text.Length)
                return false;

            while (true)
            {
                StringBuilder value = new StringBuilder();
                bool quoted = false;
                bool inQuotes = false;
                while (pos < text.Length)
                {
                    char c = text[pos];
                    if (c == '"')
                    {
                        if (inQuotes && pos + 1 < text.Length && text[pos + 1] == '"')
                        {
                            value.Append(c);
                            pos += 2;
                            continue;
                        }
                        inQuotes = !inQuotes;
                        quoted = true;
                    }
                    else if (!inQuotes && (c == ',' || c == '\r' || c == '\n'))
                        break;
                    else
                        value.Append(c);
                    pos++;
                }
                cells.Add(quoted || value.Length > 0 ? (object)value.ToString() : DBNull.Value);

                if (pos < text.Length && text[pos] == ',')
                {
                    pos++;
                    continue;
                }
                if (pos < text.Length && text[pos] == '\r')
                    pos++;
                if (pos < text.Length && text[pos] == '\n')
                    pos++;
                return true;
            }
        }
    }
}
