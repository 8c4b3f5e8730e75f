/*
 * One inspection result as text fields, shared by the CSV log, the EOL table and the data view.
 * Only ProductionDate is typed.
 */
using System;

namespace leak_test_project.Models
{
    /// <summary>
    /// 검사 결과 1건 (CSV 로그, EOL 테이블, 데이터 조회 화면 공용)
    /// </summary>
    public class InspectData
    {
        public string InspectDate { get; set; }
        public string InspectTime { get; set; }
        public string Channel { get; set; }
        public string ProductId { get; set; }
        public string IcSn { get; set; }
        public string PcbBarcode { get; set; }
        /// <summary>
        /// Stored as text without the tester's sign, such as "0.1000" for a reading of "+0.1000".
        /// </summary>
        public string MeasuredValue { get; set; }
        public string Judgment { get; set; }
        public string SpecUL { get; set; }
        public string SpecLL { get; set; }
        public string Maker { get; set; }
        public string Model { get; set; }
        public string Variant1 { get; set; }
        public string Variant2 { get; set; }
        public string Operator { get; set; }
        public string Line { get; set; }
        public string LotNo { get; set; }
        public string JigNo { get; set; }
        /// <summary>
        /// The log parser joins a row's time to its file's day, so a 10:00:00 row gives that day
        /// plus ten hours.
        /// </summary>
        public DateTime? ProductionDate { get; set; }
        public string Retest { get; set; }
    }
}
