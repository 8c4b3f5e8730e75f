using System.Threading.Tasks;
using leak_test_project.Services;
using leak_test_project.Utils;
using Xunit;

namespace leak_test_project.Tests
{
    public class LeakCycleTests
    {
        public LeakCycleTests()
        {
            ConfigManager.Current.SpecUL = 1.0;
            ConfigManager.Current.SpecLL = -1.0;
        }

        [Fact]
        public async Task LeftStartReadsIdJudgesOkAndLogsTheRow()
        {
            string id = LeakStation.NewId();
            using var station = new LeakStation(id);
            var completed = new TaskCompletionSource<TestResultEventArgs>();
            station.Process.SensorReadComplete += (s, e) => station.Tester.Send(LeakStation.ResultLine("C01", "A", "+0.1000"));
            station.Process.TestCompleted += (s, e) => completed.TrySetResult(e);

            station.Press("LEFT_START");
            var result = await LeakStation.Within(completed.Task);

            Assert.Equal(0, result.TestIndex);
            Assert.Equal(id, result.SensorData.ID);
            Assert.Equal("OK", result.Judgment);
            Assert.Equal("0.1000", result.MeasuredValue);
            Assert.False(result.SpecMismatch);
            Assert.True(station.Output("LEFT_OK"));
            Assert.False(station.Output("LEFT_NG"));
            string[] row = LeakStation.WaitForCsvRow(id);
            Assert.Equal(new[] { "MK", "MD1", "V1", "V2", "op7" }, row[2..7]);
            Assert.Equal(new[] { "L3", "LOT9", "J2", "LEFT", "1.00", "-1.00", "0.1000", "OK" }, row[8..16]);
        }
    }
}
