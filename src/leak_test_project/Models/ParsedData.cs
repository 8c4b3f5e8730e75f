/*
 * Fields taken from one result line of the tester, kept both as raw text and as parsed parts.
 */
namespace leak_test_project.Models
{
    /// <summary>
    /// Sentinel C28 수신 라인을 SentinelParser가 해석한 결과
    /// </summary>
    public class ParsedData
    {
        public string RawData { get; set; }
        public string ChannelNo { get; set; }
        public string ProgramNo { get; set; }
        public string TestTime { get; set; }
        public string TestDate { get; set; }
        public string UniqueId { get; set; }
        public string SerialNo { get; set; }
        public string Judgment { get; set; }
        public string SensorJudgment { get; set; }
        /// <summary>
        /// The number parsed from the value field; MeasuredValueString keeps its text form.
        /// </summary>
        public double MeasuredValue { get; set; }
        public string MeasuredValueString { get; set; }
        public string Unit { get; set; }
    }
}
