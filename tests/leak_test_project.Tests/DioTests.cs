/*
 * Exercises boards built from Settings/DioConfig.ini: the default file, explicit pins,
 * IoBoardService on top of a board, and a rising input edge. Each test starts and ends with no
 * ini, so a board created without one writes the defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using leak_test_project.Infrastructure;
using leak_test_project.Services;
using leak_test_project.Utils;
using Xunit;

namespace leak_test_project.Tests
{
    public class DioTests : IDisposable
    {
        private static readonly string IniPath = Path.Combine(AppContext.BaseDirectory, "Settings", "DioConfig.ini");

        public DioTests()
        {
            // File.Delete throws when the directory is missing, so the Settings directory is
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(IniPath)!);
            File.Delete(IniPath);
        }

        public void Dispose()
        {
            // The next board writes the default file again.
            File.Delete(IniPath);
        }

        [Fact]
        public void DefaultFileIsWrittenWhenNoneExists()
        {
            using (var board = DioBoardFactory.CreateBoard())
            {
                // The default file defines exactly these two inputs, in this order.
                Assert.Equal(new[] { "LEFT_START", "RIGHT_START" }, board.GetInputPoints().Select(p => p.Name));
            }

            string[] lines = File.ReadAllLines(IniPath);
            // Each point line reads pin=name,flag,description.
            Assert.Contains("0=LEFT_START,1,좌측 시험 시작 신호", lines);
            Assert.Contains("2=PC_ON,1,PC 가동 신호", lines);
        }

        [Fact]
        public void ExplicitPinsAreUsedAndIoBoardServiceReachesTheBoard()
        {
            File.WriteAllLines(IniPath, new[]
            {
                "[BOARD_1]", "BoardType=PCI_7432", "BoardNumber=0",
                "[BOARD_1_IN]", "4=LEFT_START,1,left start", "9=RIGHT_START,1,right start",
                "[BOARD_1_OUT]", "7=LEFT_OK,1,left ok", "12=PC_ON,1,pc on"
            });
            using var board = new RealDioBoard();
            Assert.True(board.Initialize());
            // The output port keeps its value between tests, so it is cleared to show only this
            // test's writes.
            DASK.DO_WritePort(0, 0, 0);

            board.WriteOutput("LEFT_OK", true);
            var io = new IoBoardService(board);
            io.SetOutput("PC_ON", true);

            DASK.DO_ReadPort(0, 0, out uint outputs);
            // LEFT_OK on pin 7 and PC_ON on pin 12 give 128 + 4096 = 4224.
            Assert.Equal((1u << 7) | (1u << 12), outputs);
            // IoBoardService numbers points by list position, not by pin, so pin 4 becomes I000.
            Assert.Equal(new[] { "I000:LEFT_START", "I001:RIGHT_START" }, io.Inputs.Select(i => i.Address + ":" + i.Name));
            Assert.Equal(new[] { "O000:LEFT_OK", "O001:PC_ON" }, io.Outputs.Select(o => o.Address + ":" + o.Name));
            // SetOutput also updates the point's Value in the service's list.
            Assert.True(io.Outputs[1].Value);

            // Saved again, the points keep their pins.
            var parser = new DioConfigParser();
            parser.Load(IniPath);
            parser.Save(IniPath);
            parser.Load(IniPath);
            // After a load, save and load, the pins come back as written, inputs before outputs.
            Assert.Equal(new[] { 4, 9, 7, 12 }, parser.InputPoints.Concat(parser.OutputPoints).Select(p => p.BitIndex));
        }

        [Fact]
        public void AnInputReadBeforeThePollDoesNotSwallowItsRisingEdge()
        {
            using var board = DioBoardFactory.CreateBoard();
            var rose = new ManualResetEventSlim(false);
            board.InputChanged += (s, e) =>
            {
                if (e.PointName == "LEFT_START" && e.NewValue) rose.Set();
            };

            // Bit 0 is LEFT_START's pin in the default file.
            DASK.InputLines = 1;
            try
            {
                // The input is read before the board's poll sees it; the edge event must still
                // arrive within two seconds.
                Assert.True(board.ReadInput("LEFT_START"));
                Assert.True(rose.Wait(TimeSpan.FromSeconds(2)), "the START edge was not raised");
            }
            finally
            {
                // Cleared in finally so a failed assertion does not leave the line high for the
                // next test.
                DASK.InputLines = 0;
            }
        }
    }
}
