/*
 * Runs whole test cycles through LeakStation. A START input leads to an ID read from the 4251
 * board, then the tester's result line. Then come a judgment against the spec, the OK or NG
 * outputs and a CSV row. Test parallelism is disabled for the assembly, because the station's
 * input and output lines are static.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using leak_test_project.Models;
using leak_test_project.Services;
using leak_test_project.Utils;
using Xunit;

namespace leak_test_project.Tests
{
    public class LeakCycleTests
    {
        public LeakCycleTests()
        {
            // Current is shared and ConfigManagerTests saves other limits, so each test restores
            // ±1.0.
            ConfigManager.Current.SpecUL = 1.0;
            ConfigManager.Current.SpecLL = -1.0;
        }

        /// <summary>
        /// Sends the tester's result line whenever an ID read completes, as the tester would after
        /// a real read. It then waits up to forty seconds for TestCompleted.
        /// </summary>
        private static Task<TestResultEventArgs> RunCycle(LeakStation station, string startInput, string resultLine)
        {
            var completed = new TaskCompletionSource<TestResultEventArgs>();
            station.Process.SensorReadComplete += (s, e) => station.Tester.Send(resultLine);
            // TrySetResult tolerates a second completion without throwing.
            station.Process.TestCompleted += (s, e) => completed.TrySetResult(e);
            station.Press(startInput);
            return LeakStation.Within(completed.Task);
        }

        [Fact]
        public async Task LeftStartReadsIdJudgesOkAndLogsTheRow()
        {
            string id = LeakStation.NewId();
            using var station = new LeakStation(id);

            var result = await RunCycle(station, "LEFT_START", LeakStation.ResultLine("C01", "A", "+0.1000"));

            // LEFT_START is test index 0.
            Assert.Equal(0, result.TestIndex);
            Assert.Equal(id, result.SensorData.ID);
            Assert.Equal("OK", result.Judgment);
            // The tester's "+0.1000" is reported without its sign.
            Assert.Equal("0.1000", result.MeasuredValue);
            Assert.False(result.SpecMismatch);
            Assert.True(station.Output("LEFT_OK"));
            Assert.False(station.Output("LEFT_NG"));
            string[] row = LeakStation.WaitForCsvRow(id);
            // CSV columns 2 to 6 carry the login's maker, model, two variants and operator.
            Assert.Equal(new[] { "MK", "MD1", "V1", "V2", "op7" }, row[2..7]);
            // Columns 8 to 15 carry line, lot, jig, channel, upper and lower limit, value and
            // judgment.
            Assert.Equal(new[] { "L3", "LOT9", "J2", "LEFT", "1.00", "-1.00", "0.1000", "OK" }, row[8..16]);
        }

        [Fact]
        public async Task ValueOutsideSpecIsNgAndAMismatchWhenTheTesterPasses()
        {
            string id = LeakStation.NewId();
            using var station = new LeakStation(id);

            var result = await RunCycle(station, "LEFT_START", LeakStation.ResultLine("C01", "A", "+1.5000"));

            // +1.5000 is above the upper limit of 1.0, so the cycle is NG although the tester's
            // own code is A; SpecMismatch flags that disagreement.
            Assert.Equal("NG", result.Judgment);
            Assert.Equal("A", result.SensorJudgment);
            Assert.True(result.SpecMismatch);
            Assert.True(station.Output("LEFT_NG"));
            Assert.False(station.Output("LEFT_OK"));
            string[] row = LeakStation.WaitForCsvRow(id);
            Assert.Equal(new[] { "1.5000", "NG" }, row[14..16]);
        }

        [Fact]
        public void TriggeredRetestThatPassesLeavesOnlyOkOn()
        {
            // Two IDs queued: the first cycle and the retest each consume one.
            using var station = new LeakStation(LeakStation.NewId(), LeakStation.NewId());
            // The first reply is out of spec and NG; the second is +0.1000 and OK. An empty queue
            // sends an empty line.
            var lines = new ConcurrentQueue<string>(new[] { LeakStation.ResultLine("C01", "R", "+1.5000"), LeakStation.ResultLine("C01", "A", "+0.1000") });
            var results = new BlockingCollection<TestResultEventArgs>();
            station.Process.SensorReadComplete += (s, e) => station.Tester.Send(lines.TryDequeue(out string? line) ? line : "");
            station.Process.TestCompleted += (s, e) => results.Add(e);

            station.Press("LEFT_START");
            Assert.True(results.TryTake(out var first, TimeSpan.FromSeconds(40)));
            Assert.Equal("NG", first!.Judgment);
            // Starts the retest on the left side without pressing an input.
            station.Process.TriggerTestStart(0);
            Assert.True(results.TryTake(out var retest, TimeSpan.FromSeconds(40)));

            Assert.Equal("OK", retest!.Judgment);
            // The pass must turn off the NG output the first cycle left on.
            Assert.True(station.Output("LEFT_OK"));
            Assert.False(station.Output("LEFT_NG"));
        }

        [Fact]
        public async Task DisposeDuringTheIdReadEndsTheCycleOnItsDataError()
        {
            using var station = new LeakStation(LeakStation.NewId());
            // A separate process over the station's devices, so the test can dispose it mid-cycle
            // without tearing down the station.
            var process = new TestProcessService(station.Dio, station.LeftSensor, station.RightSensor, station.Sentinel, LeakStation.Login);
            var error = new TaskCompletionSource<string>();
            process.ProgressChanged += (s, e) =>
            {
                // Disposed as soon as progress reports that sensor information is being read.
                if (e.Message == "센서 정보 읽는 중") process.Dispose();
            };
            process.ErrorOccurred += (s, e) => error.TrySetResult(e.Message);
            process.Start();

            process.TriggerTestStart(0);

            // The interrupted read surfaces as the sensor data error rather than a hang.
            Assert.Equal("LEAK 센서 데이터 오류", await LeakStation.Within(error.Task));
        }

        [Fact]
        public async Task FailedIdReadIsNgWithoutWaitingForTheTester()
        {
            // Failed reads are logged under ID "-", and earlier runs may have left such rows
            // today, so they are counted first.
            int rowsBefore = LeakStation.CsvRows("-").Length;
            // No IDs are queued, so the board answers Fail to the ID command.
            using var station = new LeakStation();
            var completed = new TaskCompletionSource<TestResultEventArgs>();
            station.Process.TestCompleted += (s, e) => completed.TrySetResult(e);
            var clock = Stopwatch.StartNew();

            station.Press("LEFT_START");
            var result = await LeakStation.Within(completed.Task);

            // No result line is ever sent, so finishing well inside 25 seconds shows the tester
            // was not awaited.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(25), "the cycle waited for the tester");
            Assert.Equal("-", result.SensorData.ID);
            Assert.Equal("NG", result.Judgment);
            Assert.True(station.Output("LEFT_NG"));
            string[] row = LeakStation.WaitForCsvRow("-", rowsBefore);
            // Columns 11, 14 and 15 hold the channel, the value and the judgment.
            Assert.Equal(new[] { "LEFT", "0.0000", "NG" }, new[] { row[11], row[14], row[15] });
        }

        [Fact]
        public async Task ReadIdTestReportsTheIdAndWritesNoOutput()
        {
            string id = LeakStation.NewId();
            using var station = new LeakStation(id);
            // Output lines persist between tests, so the right outputs are cleared before checking
            // that none is written.
            station.Dio.WriteOutput("RIGHT_OK", false);
            station.Dio.WriteOutput("RIGHT_NG", false);
            (int TestIndex, SensorIdData Data)? read = null;
            station.Process.SensorReadComplete += (s, e) => read = e;

            // Only the ID read runs; SensorReadComplete passes the index and the ID data as a
            // pair.
            await station.Process.ExecuteSensorTestAsync(1);

            Assert.Equal(1, read?.TestIndex);
            Assert.Equal(id, read?.Data.ID);
            Assert.False(station.Output("RIGHT_OK"));
            Assert.False(station.Output("RIGHT_NG"));
        }

        [Fact]
        public async Task ResultsAreRoutedByChannelElseToTheSideUnderTest()
        {
            string[] ids = { LeakStation.NewId(), LeakStation.NewId() };
            // The first line names channel C02, which means the right side. The second line has no
            // channel field and falls to the side under test.
            string[] lines = { LeakStation.ResultLine("C02", "A", "+0.2000"), "SR01297 R\tP01 A SE +0.3000 kPa\r\n" };
            string[] values = { "0.2000", "0.3000" };

            for (int i = 0; i < 2; i++)
            {
                using var station = new LeakStation(ids[i]);
                var result = await RunCycle(station, "RIGHT_START", lines[i]);

                // Both lines land on index 1, the right side.
                Assert.Equal(1, result.TestIndex);
                Assert.Equal(values[i], result.MeasuredValue);
                Assert.True(station.Output("RIGHT_OK"));
                Assert.Equal("RIGHT", LeakStation.WaitForCsvRow(ids[i])[11]);
            }
        }
    }
}
