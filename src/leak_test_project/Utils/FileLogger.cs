/*
 * Appends inspection records as CSV rows, and free-text messages as log lines, to per-day files in
 * a Logs folder under the application base directory. Both public methods take the same static
 * lock, create the folder on demand and choose the file name from the current local date, so a new
 * file begins after midnight. LogInspectData writes a 16-column header only when it creates that
 * day's .csv, then appends one row whose cells go through Esc. Log appends a timestamped, tagged
 * line to the day's _system.log. Exceptions are caught and written to the console instead of
 * reaching the caller.
 */
using System;
using System.IO;
using System.Text;
using leak_test_project.Models;

namespace leak_test_project.Utils
{
    /// <summary>
    /// Utility class to save inspection logs in CSV format per day.
    /// </summary>
    public static class FileLogger
    {
        /// <summary>
        /// Resolved once from the application base directory. LogParser builds the same path, so
        /// the .csv files written here are the ones its fallback reads.
        /// </summary>
        private static readonly string LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        /// <summary>
        /// Shared by LogInspectData and Log, so the existence check, header creation and appends
        /// from concurrent callers in this process run one at a time.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Writes the inspection record data to today's CSV file in the Logs folder.
        /// </summary>
        public static void LogInspectData(InspectData data)
        {
            lock (_lock)
            {
                try
                {
                    // 1. Create Logs directory if missing
                    if (!Directory.Exists(LogDirectory))
                    {
                        Directory.CreateDirectory(LogDirectory);
                    }

                    // 2. Build file name: Logs/YYYY-MM-DD.csv
                    string fileName = DateTime.Now.ToString("yyyy-MM-dd") + ".csv";
                    string filePath = Path.Combine(LogDirectory, fileName);

                    // 3. Create file with Header if it does not exist
                    if (!File.Exists(filePath))
                    {
                        // Written only when the day's file is new. Because the check and the write
                        // both run under the lock, two callers cannot both add a header.
                        string header = "IC_SN,PCB_Barcode,Maker,Model,Variant_1,Variant_2,Operator,Production_Date," +
                                        "Line,Lot_No,Jig_No,Channel,Spec_UL,Spec_LL,Leak_Value,Result" + Environment.NewLine;
                        File.WriteAllText(filePath, header, Encoding.UTF8);
                    }

                    // 4. Format the log row
                    string prodDateStr = data.ProductionDate.HasValue 
                        ? data.ProductionDate.Value.ToString("yyyy-MM-dd HH:mm:ss") 
                        : (data.InspectDate + " " + data.InspectTime).Trim();

                    // With no ProductionDate, InspectDate and InspectTime are joined by a space
                    // and trimmed, so if both are blank the result is empty and the current time
                    // is used instead.
                    if (string.IsNullOrEmpty(prodDateStr))
                    {
                        prodDateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }

                    // The column order must match the header above and the positional reads in
                    // LogParser's 16-column branch; reordering here shifts every field on read.
                    string logRow = $"{Esc(data.IcSn)},{Esc(data.PcbBarcode)},{Esc(data.Maker)},{Esc(data.Model)}," +
                                   $"{Esc(data.Variant1)},{Esc(data.Variant2)},{Esc(data.Operator)},{Esc(prodDateStr)}," +
                                   $"{Esc(data.Line)},{Esc(data.LotNo)},{Esc(data.JigNo)},{Esc(data.Channel)}," +
                                   $"{Esc(data.SpecUL)},{Esc(data.SpecLL)},{Esc(data.MeasuredValue)},{Esc(data.Judgment)}" + Environment.NewLine;

                    // 5. Append line to today's CSV file
                    File.AppendAllText(filePath, logRow, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[FileLogger Error] " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes general system messages and communication logs to a daily .log file
        /// </summary>
        public static void Log(string tag, string message)
        {
            lock (_lock)
            {
                try
                {
                    if (!Directory.Exists(LogDirectory))
                    {
                        Directory.CreateDirectory(LogDirectory);
                    }

                    string fileName = DateTime.Now.ToString("yyyy-MM-dd") + "_system.log";
                    string filePath = Path.Combine(LogDirectory, fileName);

                    // Holds only the time to milliseconds because the date is already in the file
                    // name.
                    string logRow = string.Format("[{0:HH:mm:ss.fff}] [{1}] {2}{3}", DateTime.Now, tag, message, Environment.NewLine);
                    File.AppendAllText(filePath, logRow, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[FileLogger Error] " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns "" for null or empty input. A value containing a comma, quote or newline is
        /// wrapped in double quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string Esc(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }
    }
}
