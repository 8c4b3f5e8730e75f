/*
 * Runs leak tests on two fixture sides, left as index 0 and right as index 1, with one worker
 * thread per side. A START input or TriggerTestStart wakes a side's thread. That thread takes the
 * shared lock, reads the part ID, and waits for the tester's parsed result, which arrives through
 * OnSentinelFinalResult. It then judges the measured value against the configured limits, logs the
 * record to file and database, and switches on one OK or NG output. The shared lock lets only one
 * side test at a time. _activeTestIndex tells the result handler which side is running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using leak_test_project.Infrastructure;
using leak_test_project.Models;
using leak_test_project.Utils;

namespace leak_test_project.Services
{
    public class TestProcessService : IDisposable
    {
        private readonly IDioBoard _dioBoard;
        private readonly IIdSensorService _leftSensor;
        private readonly IIdSensorService _rightSensor;
        private readonly SentinelC28Service _sentinelService;

        private Thread? _leftThread;
        private Thread? _rightThread;

        private volatile bool _running = true;
        private volatile bool _leftTestStart = false;
        private volatile bool _rightTestStart = false;

        /// <summary>
        /// One permit shared by both worker threads and ExecuteSensorTestAsync, so only one fixture
        /// tests at a time. The other side blocks until the holder releases the permit in its
        /// finally block.
        /// </summary>
        private readonly SemaphoreSlim _testLock = new SemaphoreSlim(1, 1);
        
        /// <summary>
        /// Auto-reset start signals: each Set wakes that side's thread once. Extra Sets made while
        /// a test runs collapse into a single pending start.
        /// </summary>
        private readonly AutoResetEvent _leftStartEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _rightStartEvent = new AutoResetEvent(false);

        /// <summary>
        /// Manual-reset flags that OnSentinelFinalResult sets after storing _leftResult or
        /// _rightResult. ProcessProc resets them each cycle and waits on them for up to 30 seconds.
        /// </summary>
        private readonly ManualResetEventSlim _leftResultReady = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _rightResultReady = new ManualResetEventSlim(false);

        private ParsedData? _leftResult;
        private ParsedData? _rightResult;
        /// <summary>
        /// Index of the side holding _testLock, or -1 when idle. OnSentinelFinalResult uses it to
        /// route a result that carries no channel.
        /// </summary>
        private volatile int _activeTestIndex = -1;

        public int ActiveTestIndex => _activeTestIndex;

        // Events matched for UI updates
        public event EventHandler<TestProgressEventArgs>? ProgressChanged;
        public event EventHandler<TestResultEventArgs>? TestCompleted;
        public event EventHandler<TestProgressEventArgs>? ErrorOccurred;
        
        // Properly typed events with tuples
        public event EventHandler<(int TestIndex, SensorIdData Data)>? SensorReadComplete;
        public event EventHandler<int>? ResultClearRequested;

        private readonly Housing.Login.StartupLoginWindowResult _loginInfo;
        /// <summary>
        /// Subscribes to the DIO board and tester events at once, so a START input arriving before
        /// Start stays pending in its auto-reset event. Dispose removes both handlers.
        /// </summary>
        public TestProcessService(IDioBoard dioBoard, IIdSensorService leftSensor, IIdSensorService rightSensor, SentinelC28Service sentinelService, Housing.Login.StartupLoginWindowResult loginInfo)
        {
            _dioBoard = dioBoard;
            _leftSensor = leftSensor;
            _rightSensor = rightSensor;
            _sentinelService = sentinelService;
            _loginInfo = loginInfo;

            // I/O Board Embedded Continuous Read Monitoring
            _dioBoard.InputChanged += OnDioInputChanged;

            // Sentinel C28 Parsed Final Result subscription
            _sentinelService.OnFinalResultParsed += OnSentinelFinalResult;
        }

        public void Start()
        {
            _running = true;
            // Background threads, so they do not keep the process alive after the window closes.
            _leftThread = new Thread(() => ProcessProc(0)) { IsBackground = true, Name = "TestProc_LEFT" };
            _rightThread = new Thread(() => ProcessProc(1)) { IsBackground = true, Name = "TestProc_RIGHT" };

            _leftThread.Start();
            _rightThread.Start();

            Console.WriteLine("[TestProcess] Started LEFT and RIGHT test threads.");
        }

        public void TriggerTestStart(int testIndex)
        {
            // Runs the START input's own handler, so the side's OK/NG outputs are cleared first.
            // Any index other than 0 is treated as the right side.
            OnDioInputChanged(this, new DioEventArgs(testIndex == 0 ? "LEFT_START" : "RIGHT_START", true));
        }
        
        /// <summary>
        /// Runs only the ID-read stage, under the same _testLock as the worker threads. It never
        /// touches DIO outputs and never waits for a tester result.
        /// </summary>
        public async Task ExecuteSensorTestAsync(int testIndex)
        {
            // A CurrentCount of 0 means the other side holds the lock, so the display is cleared
            // and shown a waiting status before blocking. The check and the wait are separate
            // steps, so this only affects the display.
            if (_testLock.CurrentCount == 0)
            {
                this.ResultClearRequested?.Invoke(this, testIndex);
                NotifyProgress(testIndex, "대기중", "LightYellow");
            }

            await _testLock.WaitAsync();
            try
            {
                _activeTestIndex = testIndex;
                bool isLeft = testIndex == 0;
                IIdSensorService targetSensor = isLeft ? _leftSensor : _rightSensor;

                NotifyProgress(testIndex, "시험 시작", "LightSeaGreen");

                this.ResultClearRequested?.Invoke(this, testIndex);

                await Task.Delay(500);
                NotifyProgress(testIndex, "센서 정보 읽는 중", "LightSeaGreen");

                var sensorData = await targetSensor.ReadSensorAsync();
                
                if (sensorData != null)
                {
                    this.SensorReadComplete?.Invoke(this, (testIndex, sensorData));
                    NotifyProgress(testIndex, "ID 테스트 완료", "LightBlue");
                }
                else
                {
                    // A failed read is reported with ID "-", so listeners always receive
                    // SensorReadComplete for this side.
                    sensorData = new SensorIdData { ID = "-" }; 
                    this.SensorReadComplete?.Invoke(this, (testIndex, sensorData));
                    NotifyProgress(testIndex, "ID 테스트 실패", "Red");
                }
            }
            finally
            {
                // Cleared before Release, so a late tester result without a channel is not routed
                // to this side.
                _activeTestIndex = -1;
                _testLock.Release();
            }
        }

        private void OnDioInputChanged(object? sender, DioEventArgs e)
        {
            // Only rising edges (NewValue true) of the START points trigger a test. The side's
            // previous OK and NG outputs are switched off first, so the fixture shows no verdict
            // while the new test runs.
            if (e.PointName == "LEFT_START" && e.NewValue)
            {
                _dioBoard.WriteOutput("LEFT_OK", false);
                _dioBoard.WriteOutput("LEFT_NG", false);
                _leftTestStart = true;
                _leftStartEvent.Set();
            }
            else if (e.PointName == "RIGHT_START" && e.NewValue)
            {
                _dioBoard.WriteOutput("RIGHT_OK", false);
                _dioBoard.WriteOutput("RIGHT_NG", false);
                _rightTestStart = true;
                _rightStartEvent.Set();
            }
        }

        /// <summary>
        /// Worker loop for one side: wait for start, take the shared lock, read the ID, wait for
        /// the tester, judge, log and set an output. Each failure stage ends the cycle with
        /// continue, which still runs the finally that releases the lock.
        /// </summary>
        private void ProcessProc(int testIndex)
        {
            bool isLeft = testIndex == 0;
            string side = isLeft ? "LEFT" : "RIGHT";
            AutoResetEvent startEvent = isLeft ? _leftStartEvent : _rightStartEvent;

            while (_running)
            {
                // Wait for start signal without consuming CPU
                startEvent.WaitOne();
                // Dispose clears _running and then signals this event, so the woken thread exits
                // here instead of starting a test.
                if (!_running) break;

                // Start requests always set this flag together with the event. It is cleared only
                // after the lock is taken, so a request arriving during a test queues exactly one
                // more run.
                bool started = isLeft ? _leftTestStart : _rightTestStart;
                if (started)
                {
                    if (_testLock.CurrentCount == 0)
                    {
                        ResultClearRequested?.Invoke(this, testIndex);
                        NotifyProgress(testIndex, "대기중", "LightYellow");
                    }

                    _testLock.Wait();
                    try
                    {
                        _activeTestIndex = testIndex;
                        Thread.Sleep(350);

                        if (isLeft) _leftTestStart = false;
                        else _rightTestStart = false;

                        NotifyProgress(testIndex, "시험 시작", "LightSeaGreen");
                        
                        ResultClearRequested?.Invoke(this, testIndex);

                        // Prepare the result flag
                        var resultReady = isLeft ? _leftResultReady : _rightResultReady;
                        // Reset and cleared before the ID read, so a result left from an earlier
                        // cycle cannot satisfy the wait below. A result that arrives while the ID
                        // is being read is kept.
                        resultReady.Reset();

                        if (isLeft) _leftResult = null;
                        else _rightResult = null;

                        // Stage 1: ID Read
                        NotifyProgress(testIndex, "센서 정보 읽는 중", "LightSeaGreen");
                        // Blocks this dedicated worker thread on the async read, not the UI
                        // thread.
                        var sensorData = (isLeft ? _leftSensor : _rightSensor).ReadSensorAsync().GetAwaiter().GetResult();
                        if (sensorData != null)
                        {
                            SensorReadComplete?.Invoke(this, (testIndex, sensorData));
                        }
                        else
                        {
                            // On an ID failure the cycle sets NG, reports ID "-" and writes file
                            // and database records without waiting for the tester.
                            NotifyError(testIndex, "ID 읽기 실패");
                            
                            this._dioBoard.WriteOutput($"{side}_NG", true);

                            var failSensorData = new SensorIdData { ID = "-" };
                            this.SensorReadComplete?.Invoke(this, (testIndex, failSensorData));
                            this.TestCompleted?.Invoke(this, new TestResultEventArgs
                            {
                                TestIndex = testIndex,
                                SensorData = failSensorData,
                                MeasuredValue = "0.0000",
                                Judgment = "NG",
                                SensorJudgment = "FAIL",
                                SpecMismatch = false
                            });

                            var failData = new InspectData
                            {
                                InspectDate = DateTime.Now.ToString("yyyy-MM-dd"),
                                InspectTime = DateTime.Now.ToString("HH:mm:ss"),
                                Channel = side,
                                ProductId = "-",
                                IcSn = "-",
                                PcbBarcode = "-",
                                MeasuredValue = "0.0000",
                                Judgment = "NG",
                                SpecUL = ConfigManager.Current.SpecUL.ToString("F2"),
                                SpecLL = ConfigManager.Current.SpecLL.ToString("F2"),
                                Maker = _loginInfo?.Maker ?? string.Empty,
                                Model = _loginInfo?.Model ?? string.Empty,
                                Variant1 = _loginInfo?.Variant1 ?? string.Empty,
                                Variant2 = _loginInfo?.Variant2 ?? string.Empty,
                                Operator = _loginInfo?.Operator ?? string.Empty,
                                Line = _loginInfo?.LineNo ?? string.Empty,
                                LotNo = _loginInfo?.LotNo ?? string.Empty,
                                JigNo = _loginInfo?.JigNo ?? string.Empty,
                                ProductionDate = DateTime.Now
                            };

                            FileLogger.LogInspectData(failData);

                            try
                            {
                                // Database.ini next to the executable is read on every save.
                                // Errors in loading it or creating the service, and a save that
                                // returns false inside the background task, raise ErrorOccurred.
                                var dbSettings = Housing.Services.DatabaseSettings.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Database.ini"));
                                var dbService = new EolDatabaseService(dbSettings.ConnectionString);
                                // Fire-and-forget, so the database write does not hold the lock or
                                // delay the next test.
                                _ = Task.Run(async () => {
                                    if (!await dbService.SaveEolDataAsync(failData, _loginInfo))
                                    {
                                        NotifyError(testIndex, "DB 저장 실패");
                                    }
                                });
                            }
                            catch (Exception dbEx) { Console.WriteLine($"[DB ID Read Fail Integration Error] {dbEx.Message}"); NotifyError(testIndex, "DB 저장 실패"); }

                            NotifyProgress(testIndex, "시험 완료", "LightBlue");

                            continue;
                        }

                        // Stage 2: Sentinel C28 Measurement Wait (Max 30s timeout)
                        NotifyProgress(testIndex, "LEAK 시험중", "LightYellow");
                        // Returns false after 30 seconds if OnSentinelFinalResult has not set this
                        // side's flag. This happens, for example, when the tester reports a
                        // channel other than C01, 1, C02 or 2.
                        bool success = resultReady.Wait(TimeSpan.FromSeconds(30));

                        if (!success)
                        {
                            NotifyError(testIndex, "Sentinel C28 통신 타임아웃");
                            this._dioBoard.WriteOutput($"{side}_NG", true);
                            this.TestCompleted?.Invoke(this, new TestResultEventArgs
                            {
                                TestIndex = testIndex,
                                SensorData = sensorData,
                                MeasuredValue = "0.0000",
                                Judgment = "NG",
                                SensorJudgment = "T/O",
                                SpecMismatch = false
                            });

                            // The timeout record keeps the ID that was read but stores 0.0000 and
                            // NG.
                            var timeoutData = new InspectData
                            {
                                InspectDate = DateTime.Now.ToString("yyyy-MM-dd"),
                                InspectTime = DateTime.Now.ToString("HH:mm:ss"),
                                Channel = side,
                                ProductId = sensorData.ID,
                                IcSn = sensorData.ID,
                                PcbBarcode = sensorData.ID,
                                MeasuredValue = "0.0000",
                                Judgment = "NG",
                                SpecUL = ConfigManager.Current.SpecUL.ToString("F2"),
                                SpecLL = ConfigManager.Current.SpecLL.ToString("F2"),
                                Maker = _loginInfo?.Maker ?? string.Empty,
                                Model = _loginInfo?.Model ?? string.Empty,
                                Variant1 = _loginInfo?.Variant1 ?? string.Empty,
                                Variant2 = _loginInfo?.Variant2 ?? string.Empty,
                                Operator = _loginInfo?.Operator ?? string.Empty,
                                Line = _loginInfo?.LineNo ?? string.Empty,
                                LotNo = _loginInfo?.LotNo ?? string.Empty,
                                JigNo = _loginInfo?.JigNo ?? string.Empty,
                                ProductionDate = DateTime.Now
                            };

                            FileLogger.LogInspectData(timeoutData);

                            try
                            {
                                var dbSettings = Housing.Services.DatabaseSettings.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Database.ini"));
                                var dbService = new EolDatabaseService(dbSettings.ConnectionString);
                                _ = Task.Run(async () => {
                                    if (!await dbService.SaveEolDataAsync(timeoutData, _loginInfo))
                                    {
                                        NotifyError(testIndex, "DB 저장 실패");
                                    }
                                });
                            }
                            catch (Exception dbEx) { Console.WriteLine($"[DB Timeout Integration Error] {dbEx.Message}"); NotifyError(testIndex, "DB 저장 실패"); }

                            continue;
                        }

                        // Program judgment vs sensor judgment comparison (Dual Check)
                        var finalResult = isLeft ? _leftResult : _rightResult;
                        // The flag is set with no stored result when Dispose wakes the wait. The
                        // cycle then ends with NG and writes no log.
                        if (finalResult == null)
                        {
                            NotifyError(testIndex, "LEAK 센서 데이터 오류");
                            _dioBoard.WriteOutput($"{side}_NG", true);
                            continue;
                        }

                        double specUL = ConfigManager.Current.SpecUL;
                        double specLL = ConfigManager.Current.SpecLL;
                        
                        // The program verdict comes from the measured value and the configured
                        // limits. Only "OK" counts as a pass for the outputs below.
                        string programJudgment = SentinelParser.EvaluateJudgment(finalResult.MeasuredValue, specUL, specLL);
                        // Prefers the tester's own verdict field, then its general judgment, then
                        // "-" when both are null.
                        string sensorJudgment = finalResult.SensorJudgment ?? finalResult.Judgment ?? "-";
                        
                        bool specMismatch = false;
                        // Normalization for cross-check: Sentinel/Program reports use 'A'/'P'/'OK' vs 'R'/'F'/'NG'
                        string normProg = programJudgment == "OK" ? "A" : "R";
                        string normSens = sensorJudgment;
                        if (sensorJudgment == "OK" || sensorJudgment == "A" || sensorJudgment == "P") normSens = "A";
                        else if (sensorJudgment == "NG" || sensorJudgment == "R" || sensorJudgment == "F") normSens = "R";

                        if (normProg != normSens && normSens != "-")
                        {
                            specMismatch = true;
                            Console.WriteLine($"[TestProcess] {side} SPEC Mismatch! Program={programJudgment}, Sensor={sensorJudgment}");
                        }

                        // The stored judgment is the program verdict, not the tester's. The
                        // mismatch is carried only in TestCompleted.
                        var inspectData = new InspectData
                        {
                            InspectDate = DateTime.Now.ToString("yyyy-MM-dd"),
                            InspectTime = DateTime.Now.ToString("HH:mm:ss"),
                            Channel = side,
                            ProductId = sensorData.ID,
                            IcSn = sensorData.ID,
                            PcbBarcode = sensorData.ID,
                            MeasuredValue = finalResult.MeasuredValueString,
                            Judgment = programJudgment,
                            SpecUL = specUL.ToString("F2"),
                            SpecLL = specLL.ToString("F2"),
                            Maker = _loginInfo?.Maker ?? string.Empty,
                            Model = _loginInfo?.Model ?? string.Empty,
                            Variant1 = _loginInfo?.Variant1 ?? string.Empty,
                            Variant2 = _loginInfo?.Variant2 ?? string.Empty,
                            Operator = _loginInfo?.Operator ?? string.Empty,
                            Line = _loginInfo?.LineNo ?? string.Empty,
                            LotNo = _loginInfo?.LotNo ?? string.Empty,
                            JigNo = _loginInfo?.JigNo ?? string.Empty,
                            ProductionDate = DateTime.Now
                        };

                        FileLogger.LogInspectData(inspectData);

                        try
                        {
                            var dbSettings = Housing.Services.DatabaseSettings.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Database.ini"));
                            var dbService = new EolDatabaseService(dbSettings.ConnectionString);
                            _ = Task.Run(async () => {
                                if (!await dbService.SaveEolDataAsync(inspectData, _loginInfo))
                                {
                                    NotifyError(testIndex, "DB 저장 실패");
                                }
                            });
                        }
                        catch (Exception dbEx) { Console.WriteLine($"[DB Integration Error] {dbEx.Message}"); NotifyError(testIndex, "DB 저장 실패"); }
                        
                        // Set DIO result output from the parsed result
                        if (programJudgment == "OK")
                        {
                            // Exactly one of the side's OK or NG outputs is switched on. Both were
                            // cleared when its START input rose.
                            _dioBoard.WriteOutput($"{side}_OK", true);
                        }
                        else
                        {
                            _dioBoard.WriteOutput($"{side}_NG", true);
                        }

                        // Progress is reported before TestCompleted, so listeners see the finished
                        // status first.
                        NotifyProgress(testIndex, "시험 완료", "LightBlue");

                        TestCompleted?.Invoke(this, new TestResultEventArgs
                        {
                            TestIndex = testIndex,
                            SensorData = sensorData,
                            MeasuredValue = finalResult.MeasuredValueString,
                            Judgment = programJudgment,
                            SensorJudgment = sensorJudgment,
                            SpecMismatch = specMismatch
                        });
                    }
                    finally
                    {
                        // Runs on every exit from the try, including each continue, so the waiting
                        // side can proceed.
                        _activeTestIndex = -1;
                        _testLock.Release();
                    }
                }
            }

            // The worker disposes its own side's wait handles as it leaves, so a test still running
            // when Dispose is called never waits on a disposed handle.
            startEvent.Dispose();
            (isLeft ? _leftResultReady : _rightResultReady).Dispose();
        }

        /// <summary>
        /// Runs on whatever thread raises OnFinalResultParsed. A result without a channel goes to
        /// the side holding the lock. With no active test the channel stays empty and the result is
        /// dropped.
        /// </summary>
        private void OnSentinelFinalResult(object? sender, ParsedData data)
        {
            if (string.IsNullOrEmpty(data.ChannelNo))
            {
                // Fallback: if ChannelNo was not extracted by parser
                if (_activeTestIndex == 0) data.ChannelNo = "C01";
                else if (_activeTestIndex == 1) data.ChannelNo = "C02";
            }

            // C01 or 1 goes left, C02 or 2 goes right, and any other channel is ignored. The
            // result is stored before Set, so the woken thread reads this data.
            if (data.ChannelNo == "C01" || data.ChannelNo == "1")
            {
                _leftResult = data;
                _leftResultReady.Set();
            }
            else if (data.ChannelNo == "C02" || data.ChannelNo == "2")
            {
                _rightResult = data;
                _rightResultReady.Set();
            }
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread, which is often a worker thread or the
        /// tester's thread.
        /// </summary>
        private void NotifyProgress(int testIndex, string message, string colorHint)
        {
            ProgressChanged?.Invoke(this, new TestProgressEventArgs
            {
                TestIndex = testIndex,
                Message = message,
                ColorHint = colorHint
            });
        }

        private void NotifyError(int testIndex, string message)
        {
            ErrorOccurred?.Invoke(this, new TestProgressEventArgs
            {
                TestIndex = testIndex,
                Message = message,
                ColorHint = "Red"
            });
        }

        /// <summary>
        /// _running is cleared before the signals, so woken threads see it and exit. Each worker
        /// disposes its side's wait handles when it leaves its loop. The worker threads are not
        /// joined.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            _leftResultReady.Set();
            _rightResultReady.Set();
            _leftStartEvent.Set();
            _rightStartEvent.Set();
            
            _dioBoard.InputChanged -= OnDioInputChanged;
            _sentinelService.OnFinalResultParsed -= OnSentinelFinalResult;

            Console.WriteLine("[TestProcess] Disposed.");
        }
    }
}
