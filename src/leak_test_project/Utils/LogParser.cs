/*
 * Loads inspection records for a date range, either from the EOL table of a SQL Server database
 * when Database.ini yields a connection string, or otherwise from the daily CSV files that
 * FileLogger writes. ParseLogs tries the database first. It calls ParseLogsFromCsv with the same
 * arguments when the settings fail to load, the connection string is blank, or any step of the
 * query throws; rows already read before such a failure are dropped. Both paths filter the same
 * way: exact judgment unless the filter is "[전체]", and substring matches on serial (IC_SN or PCB
 * barcode), operator, lot and model. Both return newest first, and only the CSV path removes
 * repeated serials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Housing.Services;
using leak_test_project.Models;

namespace leak_test_project.Utils
{
    /// <summary>
    /// Utility class to parse CSV daily logs for Traceability reporting.
    /// </summary>
    public static class LogParser
    {
        /// <summary>
        /// The same Logs folder that FileLogger writes to.
        /// </summary>
        private static readonly string LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Logs");

        /// <summary>
        /// Loads and parses Database.ini for target settings, querying the MSSQL EOL table via SqlClient.
        /// If connection fails or settings are empty, falls back to local daily CSV parsing seamlessly.
        /// </summary>
        public static List<InspectData> ParseLogs(DateTime start, DateTime end, string judgmentFilter = "[전체]", 
                                                 string serialFilter = "", string opFilter = "", string lotFilter = "", string modelFilter = "")
        {
            // Filled only by the database path. The CSV path builds and returns its own list.
            var results = new List<InspectData>();
            string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Database.ini");

            string connStr = string.Empty;
            // Any exception from loading the settings is swallowed. connStr then stays empty and
            // the CSV path is taken.
            try
            {
                connStr = DatabaseSettings.Load(iniPath).ConnectionString;
            }
            catch { }

            // A null, empty or whitespace-only connection string means no database is configured.
            if (string.IsNullOrWhiteSpace(connStr))
            {
                return ParseLogsFromCsv(start, end, judgmentFilter, serialFilter, opFilter, lotFilter, modelFilter);
            }

            try
            {
                using (var conn = new System.Data.SqlClient.SqlConnection(connStr))
                {
                    conn.Open();

                    // Build SQL
                    string sql = @"
                        SELECT IC_SN, PCB_Barcode, Maker, Model, Variant_1, Variant_2, Operator, Production_Date, Line, Lot_No, Jig_No, Channel, Spec_UL, Spec_LL, Leak_Value, Result 
                        FROM [dbo].[EOL]
                        WHERE Production_Date >= @Start AND Production_Date < @EndLimit";

                    // Each optional condition appended here has a matching parameter added below
                    // under the identical test. If the two get out of step, the command refers to
                    // an undeclared parameter or carries an unused one.
                    if (judgmentFilter != "[전체]")
                        sql += " AND Result = @Judgment";
                    if (!string.IsNullOrEmpty(serialFilter))
                        sql += " AND (IC_SN LIKE @Serial OR PCB_Barcode LIKE @Serial)";
                    if (!string.IsNullOrEmpty(opFilter))
                        sql += " AND Operator LIKE @Operator";
                    if (!string.IsNullOrEmpty(lotFilter))
                        sql += " AND Lot_No LIKE @LotNo";
                    if (!string.IsNullOrEmpty(modelFilter))
                        sql += " AND Model LIKE @Model";

                    // Sorting here gives the database path the same newest-first order that the
                    // CSV path gets from its in-memory sort.
                    sql += " ORDER BY Production_Date DESC";

                    using (var cmd = new System.Data.SqlClient.SqlCommand(sql, conn))
                    {
                        // Start is cut to midnight and the end limit is the midnight after end, so
                        // whole calendar days are covered. A start of day D at 15:00 and an end of
                        // day D at 09:00 still query from D 00:00 up to, but not including, D+1
                        // 00:00.
                        cmd.Parameters.AddWithValue("@Start", start.Date);
                        // Inclusive end date: < end + 1 day
                        cmd.Parameters.AddWithValue("@EndLimit", end.Date.AddDays(1));

                        if (judgmentFilter != "[전체]")
                            cmd.Parameters.AddWithValue("@Judgment", judgmentFilter);
                        if (!string.IsNullOrEmpty(serialFilter))
                            cmd.Parameters.AddWithValue("@Serial", "%" + serialFilter + "%");
                        if (!string.IsNullOrEmpty(opFilter))
                            cmd.Parameters.AddWithValue("@Operator", "%" + opFilter + "%");
                        if (!string.IsNullOrEmpty(lotFilter))
                            cmd.Parameters.AddWithValue("@LotNo", "%" + lotFilter + "%");
                        if (!string.IsNullOrEmpty(modelFilter))
                            cmd.Parameters.AddWithValue("@Model", "%" + modelFilter + "%");

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by ordinal, so they must stay in the SELECT
                                // list's order. NULL text columns become "".
                                string sn = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                string pcb = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                string maker = reader.IsDBNull(2) ? "" : reader.GetString(2);
                                string model = reader.IsDBNull(3) ? "" : reader.GetString(3);
                                string v1 = reader.IsDBNull(4) ? "" : reader.GetString(4);
                                string v2 = reader.IsDBNull(5) ? "" : reader.GetString(5);
                                string op = reader.IsDBNull(6) ? "" : reader.GetString(6);
                                DateTime? prodDate = reader.IsDBNull(7) ? (DateTime?)null : reader.GetDateTime(7);
                                string line = reader.IsDBNull(8) ? "" : reader.GetString(8);
                                string lot = reader.IsDBNull(9) ? "" : reader.GetString(9);
                                string jig = reader.IsDBNull(10) ? "" : reader.GetString(10);
                                string channel = reader.IsDBNull(11) ? "" : reader.GetString(11);
                                // NULL spec and leak values become 0, so they are formatted as
                                // 0.00 or 0.0000 rather than left blank.
                                decimal specUL = reader.IsDBNull(12) ? 0 : reader.GetDecimal(12);
                                decimal specLL = reader.IsDBNull(13) ? 0 : reader.GetDecimal(13);
                                decimal leak = reader.IsDBNull(14) ? 0 : reader.GetDecimal(14);
                                // A NULL result is treated as NG.
                                string result = reader.IsDBNull(15) ? "NG" : reader.GetString(15);

                                // Specs are formatted with two decimals and the leak value with
                                // four, in the current culture; 0.5 becomes "0.50" and "0.5000".
                                // ProductId repeats IcSn and Retest is always "N".
                                var record = new InspectData
                                {
                                    IcSn = sn,
                                    PcbBarcode = pcb,
                                    Maker = maker,
                                    Model = model,
                                    Variant1 = v1,
                                    Variant2 = v2,
                                    Operator = op,
                                    ProductionDate = prodDate,
                                    Line = line,
                                    LotNo = lot,
                                    JigNo = jig,
                                    Channel = channel,
                                    SpecUL = specUL.ToString("F2"),
                                    SpecLL = specLL.ToString("F2"),
                                    MeasuredValue = leak.ToString("F4"),
                                    Judgment = result,
                                    Retest = "N",
                                    ProductId = sn
                                };
                                // Derived from ProductionDate so that rows from the database and
                                // from CSV carry the same date and time strings. Both are empty
                                // when the date is NULL.
                                record.InspectDate = prodDate?.ToString("yyyy-MM-dd") ?? "";
                                record.InspectTime = prodDate?.ToString("HH:mm:ss") ?? "";

                                results.Add(record);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Whatever failed (connection, query or reading a column), the CSV path is taken
                // with the same filters.
                Console.WriteLine("[DB LogParser Error] " + ex.Message + ". Falling back to CSV.");
                return ParseLogsFromCsv(start, end, judgmentFilter, serialFilter, opFilter, lotFilter, modelFilter);
            }

            // Returned without de-duplication, so a serial tested more than once appears once per
            // database row.
            return results;
        }

        /// <summary>
        /// Reads every yyyy-MM-dd.csv in range, parses each data row in one of two layouts, filters
        /// in memory, sorts newest first and keeps one record per serial.
        /// </summary>
        private static List<InspectData> ParseLogsFromCsv(DateTime start, DateTime end, string judgmentFilter, 
                                                         string serialFilter, string opFilter, string lotFilter, string modelFilter)
        {
            var records = new List<InspectData>();
            // A missing Logs folder yields an empty list, not an error.
            if (!Directory.Exists(LogDirectory)) return records;

            // Find daily .csv logs within date range
            var files = Directory.GetFiles(LogDirectory, "*.csv").Where(f =>
            {
                string baseName = Path.GetFileNameWithoutExtension(f);
                // Files whose names are not exactly a yyyy-MM-dd date are ignored. Only the date
                // parts are compared, so both ends of the range are inclusive.
                if (DateTime.TryParseExact(baseName, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime fileDate))
                {
                    return fileDate.Date >= start.Date && fileDate.Date <= end.Date;
                }
                return false;
            });

            foreach (var file in files)
            {
                try
                {
                    var allLines = new List<string>();
                    // ReadWrite sharing allows opening a file that another handle still has open
                    // for writing, such as the current day's log.
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            allLines.Add(line);
                        }
                    }
                    var lines = allLines.ToArray(); // begin at index 1 to skip header

                    // A file holding only a header, or nothing, adds no records.
                    if (lines.Length <= 1) continue;

                    for (int i = 1; i < lines.Length; i++)
                    {
                        string rawLine = lines[i];
                        if (string.IsNullOrWhiteSpace(rawLine)) continue;

                        // Fields are taken by position after splitting on commas, and rows with
                        // fewer than eight fields are skipped.
                        var cols = rawLine.Split(',');
                        if (cols.Length >= 8)
                        {
                            InspectData record = null;

                            // Sixteen or more fields are read as the FileLogger layout; eight to
                            // fifteen fields are read as the older eight-column layout.
                            if (cols.Length >= 16)
                            {
                                // FileLogger full structure
                                string sn = cols[0].Trim();
                                string pcb = cols[1].Trim();
                                string maker = cols[2].Trim();
                                string model = cols[3].Trim();
                                string v1 = cols[4].Trim();
                                string v2 = cols[5].Trim();
                                string op = cols[6].Trim();
                                string dateStr = cols[7].Trim();
                                string line = cols[8].Trim();
                                string lot = cols[9].Trim();
                                string jig = cols[10].Trim();
                                string channel = cols[11].Trim();
                                string specUL = cols[12].Trim();
                                string specLL = cols[13].Trim();
                                string leakVal = cols[14].Trim();
                                string result = cols[15].Trim();

                                DateTime? prodDate = null;
                                // FileLogger's own format is tried first, then a general
                                // culture-dependent parse. If both fail, ProductionDate stays null
                                // and InspectDate and InspectTime become empty.
                                if (DateTime.TryParseExact(dateStr, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime pDate))
                                {
                                    prodDate = pDate;
                                }
                                else if (DateTime.TryParse(dateStr, out pDate))
                                {
                                    prodDate = pDate;
                                }

                                // Apply in-memory filters
                                if (judgmentFilter != "[전체]" && result != judgmentFilter) continue;
                                // The serial filter passes if either IC_SN or PCB barcode contains
                                // it. Contains here is case-sensitive.
                                if (!string.IsNullOrEmpty(serialFilter) && !sn.Contains(serialFilter) && !pcb.Contains(serialFilter)) continue;
                                if (!string.IsNullOrEmpty(opFilter) && !op.Contains(opFilter)) continue;
                                if (!string.IsNullOrEmpty(lotFilter) && !lot.Contains(lotFilter)) continue;
                                if (!string.IsNullOrEmpty(modelFilter) && !model.Contains(modelFilter)) continue;

                                record = new InspectData
                                {
                                    IcSn = sn,
                                    PcbBarcode = pcb,
                                    Maker = maker,
                                    Model = model,
                                    Variant1 = v1,
                                    Variant2 = v2,
                                    Operator = op,
                                    ProductionDate = prodDate,
                                    Line = line,
                                    LotNo = lot,
                                    JigNo = jig,
                                    Channel = channel,
                                    SpecUL = specUL,
                                    SpecLL = specLL,
                                    MeasuredValue = leakVal,
                                    Judgment = result,
                                    Retest = "N",
                                    ProductId = sn
                                };
                                record.InspectDate = prodDate?.ToString("yyyy-MM-dd") ?? "";
                                record.InspectTime = prodDate?.ToString("HH:mm:ss") ?? "";
                            }
                            else
                            {
                                // Legacy LogSave structure (試験日, 試験時間, 個品ID, 検査Ch, 規格UL, 規格LL, 検査値, 判定)
                                string date = cols[0].Trim();
                                string time = cols[1].Trim();
                                string productId = cols[2].Trim();
                                string channel = cols[3].Trim();
                                string specUL = cols[4].Trim();
                                string specLL = cols[5].Trim();
                                string leakVal = cols[6].Trim();
                                string result = cols[7].Trim();

                                // Only the judgment and serial filters can be checked against this
                                // layout, and the serial filter is matched against the product ID.
                                if (judgmentFilter != "[전체]" && result != judgmentFilter) continue;
                                if (!string.IsNullOrEmpty(serialFilter) && !productId.Contains(serialFilter)) continue;
                                // The old layout has no operator, lot or model, so setting any of
                                // those filters excludes every such row.
                                if (!string.IsNullOrEmpty(opFilter) || !string.IsNullOrEmpty(lotFilter) || !string.IsNullOrEmpty(modelFilter)) continue;

                                // The product ID is copied into IcSn and PcbBarcode so that the
                                // de-duplication key and the serial columns are filled.
                                record = new InspectData
                                {
                                    InspectDate = date,
                                    InspectTime = time,
                                    Channel = channel,
                                    ProductId = productId,
                                    MeasuredValue = leakVal,
                                    Judgment = result,
                                    SpecUL = specUL,
                                    SpecLL = specLL,
                                    Retest = "N",
                                    IcSn = productId,
                                    PcbBarcode = productId
                                };

                                DateTime? prodDate = null;
                                string combined = date + " " + time;
                                // Accepts times with or without seconds before falling back to the
                                // general parse.
                                if (DateTime.TryParseExact(combined, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime pDate))
                                {
                                    prodDate = pDate;
                                }
                                else if (DateTime.TryParse(combined, out pDate))
                                {
                                    prodDate = pDate;
                                }
                                record.ProductionDate = prodDate;
                            }

                            if (record != null)
                            {
                                records.Add(record);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that throws is skipped, but rows it already added to records are
                    // kept, and the remaining files are still read.
                    Console.WriteLine($"[LogParser CSV Fallback] Error reading file {file}: {ex.Message}");
                }
            }

            // Sort descending by date/time
            var sorted = records.OrderByDescending(r => r.InspectDate)
                                 .ThenByDescending(r => r.InspectTime)
                                 .ToList();

            // Deduplicate by IcSn to enforce FPY metrics based on unique serials
            var deduplicated = new List<InspectData>();
            // Keys are compared without regard to case, so "ab12" and "AB12" count as one serial.
            // If a serial has an NG row at 09:00 and an OK row at 10:00, only the 10:00 row
            // survives.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The sort uses InspectDate then InspectTime as strings, which puts yyyy-MM-dd and
            // HH:mm:ss text in chronological order; each serial's first entry in this loop is
            // therefore its newest.
            foreach (var r in sorted)
            {
                // ProductId stands in when IcSn is empty, which covers records from either layout.
                string key = string.IsNullOrEmpty(r.IcSn) ? r.ProductId : r.IcSn;
                // Rows without a usable key (empty or "-") cannot be matched to one another, so
                // every one of them is kept.
                if (string.IsNullOrEmpty(key) || key == "-")
                {
                    deduplicated.Add(r);
                }
                else if (seen.Add(key))
                {
                    deduplicated.Add(r);
                }
            }

            // Unlike the database path, this list holds at most one record per keyed serial.
            return deduplicated;
        }
    }
}
