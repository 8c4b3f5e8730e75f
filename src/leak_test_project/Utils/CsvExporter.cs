using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;

namespace leak_test_project.Utils
{
    /// <summary>
    /// Utility class to export collections of items to CSV files dynamically using generic reflection.
    /// </summary>
    public static class CsvExporter
    {
        /// <summary>
        /// Dynamically serializes any list/collection of objects to CSV format.
        /// </summary>
        /// <typeparam name="T">Type of objects in the collection</typeparam>
        /// <param name="items">Collection of records to export</param>
        /// <param name="filePath">Target absolute CSV file path</param>
        /// <returns>True if exported successful, False otherwise</returns>
        public static bool ExportToCsv<T>(IEnumerable<T> items, string filePath)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // 1. Append headers using property names
                foreach (var prop in props)
                {
                    sb.Append(prop.Name).Append(",");
                }
                sb.AppendLine();

                // 2. Append row data dynamically drawing property values
                foreach (var item in items)
                {
                    foreach (var prop in props)
                    {
                        var val = prop.GetValue(item, null)?.ToString() ?? "";
                        
                        // Escape quotes and handle delimiters to preserve CSV structural integrity
                        if (val.Contains(",") || val.Contains("\"") || val.Contains("\n"))
                        {
                            sb.Append($"\"{val.Replace("\"", "\"\"")}\"");
                        }
                        else
                        {
                            sb.Append(val);
                        }
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                // 3. Write string to UTF-8 file (overwriting)
                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
