using System.Collections.Generic;
using System.IO;

namespace CsvOutput
{
    internal static class CsvHelper
    {
        /// <summary>
        /// Writes the first count cells of row as one comma-separated line; a cell holding a comma,
        /// a double quote or a line break is quoted, with its quotes doubled.
        /// </summary>
        public static void WriteRow(StreamWriter writer, List<string> row, int count)
        {
            var cells = new string[count];

            for (int i = 0; i < count; i++)
            {
                string cell = row[i] ?? string.Empty;

                if (cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                    cell = "\"" + cell.Replace("\"", "\"\"") + "\"";

                cells[i] = cell;
            }

            writer.WriteLine(string.Join(",", cells));
        }
    }
}
