/*
 * Writes one inspection result to the EOL table in SQL Server as an upsert keyed on IC_SN, and
 * probes whether the database is reachable. SaveEolDataAsync takes product fields from InspectData
 * and operator and line fields from the login result, and replaces missing values with fixed
 * defaults. It reports success or failure as a bool instead of throwing. CheckConnectionAsync
 * opens and closes a connection with a short timeout.
 */
using System;
using System.Threading.Tasks;
using System.Data.SqlClient;
using leak_test_project.Models;

namespace leak_test_project.Services
{
    /// <summary>
    /// EOL 검사 결과를 MSSQL DB에 저장하는 서비스
    /// </summary>
    public class EolDatabaseService
    {
        /// <summary>
        /// Saves use this string as given, and the probe copies it with a two-second connect
        /// timeout.
        /// </summary>
        private readonly string _connectionString;

        public EolDatabaseService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// 검사 결과 및 모델 정보를 EOL 테이블에 비동기로 저장
        /// </summary>
        public async Task<bool> SaveEolDataAsync(
            InspectData inspectData, 
            Housing.Login.StartupLoginWindowResult loginInfo)
        {
            // A null result writes nothing and returns false. A null loginInfo is allowed and
            // stores empty strings.
            if (inspectData == null) return false;

            try
            {
                // EOLSchema.sql 기준 정렬
                // IC_SN, Maker, Model, Variant_1, Variant_2, Operator, Production_Date, 
                // Line, Lot_No, Jig_No, Channel, Spec_UL, Spec_LL, Leak_Value, Result
                
                string maker = loginInfo?.Maker ?? string.Empty;
                string model = loginInfo?.Model ?? string.Empty;
                string variant1 = loginInfo?.Variant1 ?? string.Empty;
                string variant2 = loginInfo?.Variant2 ?? string.Empty;
                string operatorName = loginInfo?.Operator ?? string.Empty;
                string lineStr = loginInfo?.LineNo ?? string.Empty;
                string lotNo = loginInfo?.LotNo ?? string.Empty;
                string jigNo = loginInfo?.JigNo ?? string.Empty;

                // MERGE updates the row whose IC_SN matches and inserts a new one otherwise.
                // Saving the same serial again therefore overwrites every column, not only the
                // result.
                string query = @"
                MERGE INTO [dbo].[EOL] AS Target
                USING (SELECT @IC_SN AS IC_SN) AS Source
                ON (Target.IC_SN = Source.IC_SN)
                WHEN MATCHED THEN
                    UPDATE SET 
                        Target.PCB_Barcode = @PCB_Barcode,
                        Target.Maker = @Maker,
                        Target.Model = @Model,
                        Target.Variant_1 = @Variant_1,
                        Target.Variant_2 = @Variant_2,
                        Target.Operator = @Operator,
                        Target.Production_Date = @Production_Date,
                        Target.Line = @Line,
                        Target.Lot_No = @Lot_No,
                        Target.Jig_No = @Jig_No,
                        Target.Channel = @Channel,
                        Target.Spec_UL = @Spec_UL,
                        Target.Spec_LL = @Spec_LL,
                        Target.Leak_Value = @Leak_Value,
                        Target.Result = @Result
                WHEN NOT MATCHED THEN
                    INSERT (IC_SN, PCB_Barcode, Maker, Model, Variant_1, Variant_2, Operator, Production_Date, Line, Lot_No, Jig_No, Channel, Spec_UL, Spec_LL, Leak_Value, Result)
                    VALUES (@IC_SN, @PCB_Barcode, @Maker, @Model, @Variant_1, @Variant_2, @Operator, @Production_Date, @Line, @Lot_No, @Jig_No, @Channel, @Spec_UL, @Spec_LL, @Leak_Value, @Result);";

                using (SqlConnection conn = new SqlConnection(_connectionString))
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    // Empty serials are stored as "-", so all such results share and overwrite one
                    // row.
                    cmd.Parameters.AddWithValue("@IC_SN", string.IsNullOrEmpty(inspectData.IcSn) ? "-" : inspectData.IcSn);
                    cmd.Parameters.AddWithValue("@PCB_Barcode", string.IsNullOrEmpty(inspectData.PcbBarcode) ? "-" : inspectData.PcbBarcode);
                    cmd.Parameters.AddWithValue("@Maker", maker);
                    cmd.Parameters.AddWithValue("@Model", model);
                    cmd.Parameters.AddWithValue("@Variant_1", variant1);
                    cmd.Parameters.AddWithValue("@Variant_2", variant2);
                    cmd.Parameters.AddWithValue("@Operator", operatorName);
                    // A missing production date takes the local clock at save time.
                    cmd.Parameters.AddWithValue("@Production_Date", inspectData.ProductionDate ?? DateTime.Now);
                    
                    cmd.Parameters.AddWithValue("@Line", lineStr);
                    cmd.Parameters.AddWithValue("@Lot_No", lotNo);
                    cmd.Parameters.AddWithValue("@Jig_No", jigNo);
                    cmd.Parameters.AddWithValue("@Channel", string.IsNullOrEmpty(inspectData.Channel) ? "N/A" : inspectData.Channel);
                    
                    decimal ul = 0;
                    // TryParse uses the current culture. A null, empty or unparsable spec is
                    // stored as 0, so "abc" and "0" end up the same in the table.
                    if (decimal.TryParse(inspectData.SpecUL, out decimal parsedUL)) ul = parsedUL;
                    cmd.Parameters.AddWithValue("@Spec_UL", ul);

                    decimal ll = 0;
                    if (decimal.TryParse(inspectData.SpecLL, out decimal parsedLL)) ll = parsedLL;
                    cmd.Parameters.AddWithValue("@Spec_LL", ll);

                    decimal measuredDecimal = 0;
                    if (decimal.TryParse(inspectData.MeasuredValue, out decimal parsedVal)) measuredDecimal = parsedVal;
                    cmd.Parameters.AddWithValue("@Leak_Value", measuredDecimal);

                    // An empty judgment is recorded as "NG" rather than left blank.
                    cmd.Parameters.AddWithValue("@Result", string.IsNullOrEmpty(inspectData.Judgment) ? "NG" : inspectData.Judgment);

                    // The connection opens only after all parameters are set, and both objects are
                    // disposed when the using blocks end, on success or failure.
                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                    
                    Console.WriteLine($"[DB SUCCESS] EOL Data saved/updated for IC_SN: {inspectData.ProductId}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection to the MERGE itself, is printed and
                // returned as false, and nothing is retried.
                Console.WriteLine($"[DB ERROR] Failed to upsert EOL Data: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true when a connection can open within 2 s and false on any exception. A
        /// malformed connection string also gives false, because the builder sits inside the try.
        /// </summary>
        public async Task<bool> CheckConnectionAsync()
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_connectionString)
                {
                    ConnectTimeout = 2
                };

                using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
                {
                    await conn.OpenAsync();
                    return true;
                }
            }
            catch (Exception)
            {
                // Network/DB unavailable
                return false;
            }
        }
    }
}
