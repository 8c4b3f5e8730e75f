using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Housing.Login;
using leak_test_project.Infrastructure;
using leak_test_project.Services;
using leak_test_project.Utils;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace leak_test_project.Tests
{
    /// <summary>
    /// The station joined as HomeViewModel.InitializeCommunication and InitializeTestProcess join
    /// it, with the 4251 board and the Sentinel C28 stood in for at the far end of
    /// pseudo-terminals and the fixture's switches driven through the DASK stand-in.
    /// </summary>
    internal sealed class LeakStation : IDisposable
    {
        public static readonly StartupLoginWindowResult Login = new StartupLoginWindowResult
        {
            Maker = "MK", Model = "MD1", Variant1 = "V1", Variant2 = "V2", Operator = "op7",
            Password = "pw", LineNo = "L3", LotNo = "LOT9", JigNo = "J2"
        };

        private readonly SerialProvider _sentinelSerial;
        private readonly SerialProvider _boardSerial;

        public SerialFarEnd Board { get; }
        public SerialFarEnd Tester { get; }
        public IDioBoard Dio { get; }
        public SentinelC28Service Sentinel { get; }
        public Board4251SensorService LeftSensor { get; }
        public Board4251SensorService RightSensor { get; }
        public TestProcessService Process { get; }
        public ConcurrentQueue<string> BoardLines { get; } = new ConcurrentQueue<string>();

        public LeakStation(params string[] ids)
        {
            var idQueue = new ConcurrentQueue<string>(ids);
            Board = new SerialFarEnd(line =>
            {
                BoardLines.Enqueue(line);
                return AnswerAs4251(line, idQueue);
            });
            Tester = new SerialFarEnd();

            var config = ConfigManager.Current;
            Dio = DioBoardFactory.CreateBoard();

            _sentinelSerial = new SerialProvider(Tester.PortName, config.SensorBaudRate);
            Sentinel = new SentinelC28Service(_sentinelSerial);
            Sentinel.Connect();

            _boardSerial = new SerialProvider(Board.PortName, config.Board4251BaudRate);
            var boardService = new Board4251Service(_boardSerial) { TimeoutMs = config.Board4251Timeout };
            LeftSensor = new Board4251SensorService(boardService, 0);
            RightSensor = new Board4251SensorService(boardService, 1);
            LeftSensor.Connect();
            RightSensor.Connect();

            Process = new TestProcessService(Dio, LeftSensor, RightSensor, Sentinel, Login);
            Process.Start();
        }

        /// <summary>
        /// Answers as the 4251 board does: OFF to x00o, Success to the status command, and to the
        /// ID command the next queued ID, or Fail when none is left.
        /// </summary>
        private static string? AnswerAs4251(string line, ConcurrentQueue<string> ids)
        {
            if (line == "x00o") return "<ACK>OFF\r\n";
            if (line.EndsWith(":owt28006727ea97c7801")) return "Success\r\n";
            if (line.EndsWith(":ow2800326003e"))
            {
                return ids.TryDequeue(out string? id) ? id + "\r\nSuccess\r\n" : "Fail\r\n";
            }
            return null;
        }

        /// <summary>An R line as the tester sends it: address, type, then tab-separated fields.</summary>
        public static string ResultLine(string channel, string code, string value)
        {
            return $"SR01297 R\t{channel}\t-\tP01\t-\t12:00:00\t2026-12-18\t0000012345\t{code}\t-\tSE {value} kPa\r\n";
        }

        public static string NewId()
        {
            return "28" + Guid.NewGuid().ToString("N").Substring(0, 13).ToUpperInvariant() + "A";
        }

        public void Press(string inputName)
        {
            int bit = Dio.GetInputPoints().Single(p => p.Name == inputName).BitIndex;
            DASK.InputLines |= 1u << bit;
        }

        public bool Output(string outputName)
        {
            int bit = Dio.GetOutputPoints().Single(p => p.Name == outputName).BitIndex;
            DASK.DO_ReadPort(0, 0, out uint lines);
            return ((lines >> bit) & 1) != 0;
        }

        public static string[] CsvRows(string id)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".csv");
            return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.StartsWith(id + ",")).ToArray() : new string[0];
        }

        /// <summary>
        /// The fields of the newest row for this ID in today's CSV log, once more than the given
        /// number of such rows stand there; waited for up to ten seconds.
        /// </summary>
        public static string[] WaitForCsvRow(string id, int rowsBefore = 0)
        {
            for (int i = 0; i < 100; i++)
            {
                string[] rows = CsvRows(id);
                if (rows.Length > rowsBefore) return rows[^1].Split(',');
                Thread.Sleep(100);
            }
            throw new TimeoutException("no new CSV row for " + id);
        }

        public static async Task<T> Within<T>(Task<T> task, int seconds = 40)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            {
                throw new TimeoutException("the station did not answer in time");
            }
            return await task;
        }

        public void Dispose()
        {
            DASK.InputLines = 0;
            Process.Dispose();
            Sentinel.Disconnect();
            _sentinelSerial.Dispose();
            _boardSerial.Dispose();
            Dio.Dispose();
            Board.Dispose();
            Tester.Dispose();
        }
    }
}
