/*
 * Checks that SentinelParser.ParseFinalResult reads a final-result line given as tab-separated
 * fields, as space-separated fields, or as an error line.
 */
using leak_test_project.Utils;
using Xunit;

namespace leak_test_project.Tests
{
    public class SentinelParserTests
    {
        [Theory]
        [InlineData("SR01297 R\tC02\t-\tP01\t-\t12:00:00\t2026-12-18\t0000012345\tR\t-\tSE -0.2500 kPa", "C02", "R", "NG", -0.25)]
        [InlineData("SR01297 R\tP01 A SE +0.0500 kPa", null, "A", "OK", 0.05)]
        [InlineData("SR01297 R\tERR 3", null, "F", "NG", -999.9)]
        public void FinalResultIsReadFromTabsSpacesOrAsAFailure(string line, string? channel, string sensorJudgment, string judgment, double value)
        {
            var parsed = SentinelParser.ParseFinalResult(line);

            Assert.Equal(channel, parsed.ChannelNo);
            Assert.Equal(sensorJudgment, parsed.SensorJudgment);
            Assert.Equal(judgment, parsed.Judgment);
            Assert.Equal(value, parsed.MeasuredValue);
        }
    }
}
