/*
 * Uses LeakStation to check that a sensor ID ending in F is read again, with the next ID returned,
 * and that a streaming line from the tester raises the Sentinel's live-value event.
 */
using System.Linq;
using System.Threading.Tasks;
using leak_test_project.Models;
using Xunit;

namespace leak_test_project.Tests
{
    public class SerialDeviceTests
    {
        [Fact]
        public async Task IdEndingInFIsReadAgainAndTheNextIdTaken()
        {
            // The first ID is a fresh one cut to 15 characters with F appended.
            string retried = LeakStation.NewId()[..15] + "F";
            string good = LeakStation.NewId();
            using var station = new LeakStation(retried, good);

            SensorIdData data = await LeakStation.Within(station.LeftSensor.ReadSensorAsync());

            Assert.Equal(good, data.ID);
            // The board command must appear exactly twice: once for the rejected ID and once for
            // the good one.
            Assert.Equal(2, station.BoardLines.Count(l => l == "x00c_001101:ow2800326003e"));
        }

        [Fact]
        public async Task StreamingLineRaisesTheLiveValue()
        {
            using var station = new LeakStation();
            var streamed = new TaskCompletionSource<ParsedData>();
            station.Sentinel.OnStreamingParsed += (s, data) => streamed.TrySetResult(data);

            station.Tester.Send("SR01297 S\tMV -0.0500 kPa\r\n");
            ParsedData value = await LeakStation.Within(streamed.Task, 10);

            Assert.Equal(-0.05, value.MeasuredValue);
            // The string form keeps the sent text, four decimals included.
            Assert.Equal("-0.0500", value.MeasuredValueString);
            Assert.Equal("kPa", value.Unit);
        }
    }
}
