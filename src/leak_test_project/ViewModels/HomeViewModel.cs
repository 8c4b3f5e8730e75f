/*
 * Backs the home screen of a two-station jig, where index 0 is the left station and 1 is the
 * right. Each side has bindable text for its value, judgment, status, ID, start time and error.
 * The constructor reads ConfigManager.Current, opens the measurement serial link, and then builds
 * the ID sensors and the test process on the shared DIO board. ApplyConfig tears all of these down
 * and rebuilds them after each saved config change. Service events may arrive on other threads, so
 * every handler marshals to the dispatcher captured at construction. Dispose must be called to
 * drop the static ConfigChanged subscription.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Threading;
using leak_test_project.ViewModels.Core;
using leak_test_project.Services;
using leak_test_project.Infrastructure;
using leak_test_project.Models;
using leak_test_project.Utils;

namespace leak_test_project.ViewModels
{
    public class HomeViewModel : ObservableObject, IDisposable
    {
        private SentinelC28Service _sentinelService;
        private SerialProvider _sentinelSerial;
        /// <summary>
        /// Captured from the constructing thread, so the view model must be created on the UI
        /// thread for the Invoke calls to update bindings there.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly IDioBoard _dioBoard;
        private IIdSensorService _leftSensor;
        private IIdSensorService _rightSensor;
        private SerialProvider _boardSerial;
        private TestProcessService _testProcess;
        /// <summary>
        /// Kept so that CleanupAll can unsubscribe this exact delegate. Without it, each
        /// ApplyConfig would add another handler to the long-lived board.
        /// </summary>
        private EventHandler<string> _dioErrorHandler;
        
        // --- 왼쪽 MASTER ---
        private string _leftValue = "";
        public string LeftValue { get => _leftValue; set => SetProperty(ref _leftValue, value); }

        private string _leftJudgment = "";
        public string LeftJudgment { get => _leftJudgment; set => SetProperty(ref _leftJudgment, value); }

        private bool _isLeftOk;
        public bool IsLeftOk { get => _isLeftOk; set => SetProperty(ref _isLeftOk, value); }

        private string _leftStatus = "";
        public string LeftStatus { get => _leftStatus; set => SetProperty(ref _leftStatus, value); }

        private string _leftStartTime = "";
        public string LeftStartTime { get => _leftStartTime; set => SetProperty(ref _leftStartTime, value); }

        private string _leftId = "";
        public string LeftId { get => _leftId; set => SetProperty(ref _leftId, value); }

        private string _leftError = "";
        public string LeftError { get => _leftError; set => SetProperty(ref _leftError, value); }

        // --- 오른쪽 SLAVE ---
        private string _rightValue = "";
        public string RightValue { get => _rightValue; set => SetProperty(ref _rightValue, value); }

        private string _rightJudgment = "";
        public string RightJudgment { get => _rightJudgment; set => SetProperty(ref _rightJudgment, value); }
        
        private bool _isRightOk;
        public bool IsRightOk { get => _isRightOk; set => SetProperty(ref _isRightOk, value); }

        private string _rightStatus = "";
        public string RightStatus { get => _rightStatus; set => SetProperty(ref _rightStatus, value); }

        private string _rightStartTime = "";
        public string RightStartTime { get => _rightStartTime; set => SetProperty(ref _rightStartTime, value); }

        private string _rightId = "";
        public string RightId { get => _rightId; set => SetProperty(ref _rightId, value); }

        private string _rightError = "";
        public string RightError { get => _rightError; set => SetProperty(ref _rightError, value); }

        // --- SPEC ---
        private string _specUL = "";
        public string SpecUL { get => _specUL; set => SetProperty(ref _specUL, value); }

        private string _specLL = "";
        public string SpecLL { get => _specLL; set => SetProperty(ref _specLL, value); }

        private readonly IDialogService _dialogService;

        private const int MaxLogLines = 500;

        /// <summary>
        /// The order matters. The measurement service must exist before InitializeTestProcess
        /// passes it to the test process, and the connection errors from the first step are kept
        /// and extended by the second. A null dialogService falls back to message boxes.
        /// </summary>
        public HomeViewModel(IDioBoard dioBoard, IDialogService? dialogService = null)
        {
            _dialogService = dialogService ?? new DefaultDialogService();
            _dioBoard = dioBoard;
            _dispatcher = Dispatcher.CurrentDispatcher;

            var config = ConfigManager.Current;
            UpdateSpecFromConfig(config);
            InitializeCommunication(config);
            InitializeTestProcess(config);
            ConfigManager.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object? sender, EventArgs e)
        {
            // Invoke is synchronous, so the thread that called ConfigManager.Save waits until the
            // rebuild has finished.
            _dispatcher.Invoke(() =>
            {
                var config = ConfigManager.Current;
                UpdateSpecFromConfig(config);
                ApplyConfig();
            });
        }

        private void UpdateSpecFromConfig(AppConfig config)
        {
            SpecUL = config.SpecUL.ToString("F2");
            SpecLL = config.SpecLL.ToString("F2");
        }

        /// <summary>
        /// The error and status texts are reset before reinitializing, so only failures from the
        /// new settings stay visible.
        /// </summary>
        public void ApplyConfig()
        {
            CleanupAll();
            LeftError = "";
            RightError = "";
            LeftStatus = "통신 대기 중";
            RightStatus = "통신 대기 중";

            var config = ConfigManager.Current;
            InitializeCommunication(config);
            InitializeTestProcess(config);
        }

        /// <summary>
        /// The test process is released first because it holds the sensors and measurement service
        /// that are released after it. Each field is nulled, so a repeated call skips the parts
        /// already released.
        /// </summary>
        private void CleanupAll()
        {
            if (_testProcess != null) { _testProcess.Dispose(); _testProcess = null; }

            if (_dioErrorHandler != null && _dioBoard != null)
            {
                _dioBoard.ErrorOccurred -= _dioErrorHandler;
                _dioErrorHandler = null;
            }
            if (_leftSensor != null) { _leftSensor.Dispose(); _leftSensor = null; }
            if (_rightSensor != null) { _rightSensor.Dispose(); _rightSensor = null; }
            if (_boardSerial != null) { _boardSerial.Dispose(); _boardSerial = null; }

            // The measurement service is disconnected before its serial provider is disposed.
            if (_sentinelService != null) { _sentinelService.Disconnect(); _sentinelService = null; }
            if (_sentinelSerial != null) { _sentinelSerial.Dispose(); _sentinelSerial = null; }
        }

        private void InitializeCommunication(AppConfig config)
        {
            _sentinelSerial = new SerialProvider(config.SensorPort, config.SensorBaudRate);
            _sentinelService = new SentinelC28Service(_sentinelSerial);
            
            _sentinelService.RawDataReceived += (s, data) => { };
            // Parsed frames go to UpdateMeasurement, which picks the side by channel.
            _sentinelService.OnStreamingParsed += (s, data) =>
            {
                UpdateMeasurement(data);
            };

            // A failed connect is reported on both sides because one link serves both stations.
            // The object is kept, so CleanupAll still releases it.
            if (!_sentinelService.Connect())
            {
                var msg = $"Sentinel C28 포트 연결 실패 ({config.SensorPort})";
                LeftError = msg;
                RightError = msg;
            }
        }

        private void InitializeTestProcess(AppConfig config)
        {
            // Without a DIO board no test process is built, so TestReadIdAsync does nothing and
            // unrecognised measurement channels are dropped.
            if (_dioBoard == null) return;

            // 1. DIO 보드 드라이버 오류 연동 핸들러
            _dioErrorHandler = (s, msg) =>
            {
                _dispatcher.Invoke(() =>
                {
                    LeftError = msg;
                    RightError = msg;
                    AppendLog(true, $"[DIO Board Error] {msg}");
                });
            };
            _dioBoard.ErrorOccurred += _dioErrorHandler;

            // 2. 4251 ID 센서 (통신 SerialProvider 및 서비스 초기화)
            _boardSerial = new SerialProvider(config.Board4251Port, config.Board4251BaudRate);
            // Both sides share this one service and serial port. They are told apart only by the
            // index 0 or 1 passed below.
            var boardService = new Board4251Service(_boardSerial) { TimeoutMs = config.Board4251Timeout };
            
            _leftSensor = new Board4251SensorService(boardService, 0);
            _rightSensor = new Board4251SensorService(boardService, 1);

            if (!_leftSensor.Connect())
            {
                var msg = $"4251 보드 포트 연결 실패 ({config.Board4251Port})";
                // Appends to any earlier error with a newline, so a failed measurement link and a
                // failed board link both show, on separate lines.
                LeftError = string.IsNullOrEmpty(LeftError) ? msg : LeftError + "\n" + msg;
            }
            if (!_rightSensor.Connect())
            {
                var msg = $"4251 보드 포트 연결 실패 ({config.Board4251Port})";
                RightError = string.IsNullOrEmpty(RightError) ? msg : RightError + "\n" + msg;
            }

            // The handlers are attached after Connect, so messages raised during Connect itself
            // are not shown.
            _leftSensor.ProgressMessage += (s, msg) => _dispatcher.Invoke(() => LeftStatus = msg);
            _leftSensor.ErrorMessage += (s, msg) => _dispatcher.Invoke(() => { LeftError = msg; AppendLog(true, $"[4251 Error] {msg}"); });

            _rightSensor.ProgressMessage += (s, msg) => _dispatcher.Invoke(() => RightStatus = msg);
            _rightSensor.ErrorMessage += (s, msg) => _dispatcher.Invoke(() => { RightError = msg; AppendLog(false, $"[4251 Error] {msg}"); });

            // 3. 지그 시험 엔진 조립 및 이벤트 리스닝
            _testProcess = new TestProcessService(_dioBoard, _leftSensor, _rightSensor, _sentinelService, App.LoginResult);
            _testProcess.ProgressChanged += (s, e) => _dispatcher.Invoke(() => 
            {
                if (e.TestIndex == 0) LeftStatus = e.Message;
                else RightStatus = e.Message;
            });
            _testProcess.ErrorOccurred += (s, e) => _dispatcher.Invoke(() => 
            {
                // The message is set directly and then again through AppendLog. Its [ERROR] prefix
                // routes it to the same error field, so the prefixed text is what remains.
                if (e.TestIndex == 0) { LeftStatus = "오류 발생"; LeftError = e.Message; AppendLog(true, $"[ERROR] {e.Message}"); }
                else { RightStatus = "오류 발생"; RightError = e.Message; AppendLog(false, $"[ERROR] {e.Message}"); }
            });
            // The clear methods also stamp the start time, so a clear request marks the start of a
            // new test on that side.
            _testProcess.ResultClearRequested += (s, testIndex) => _dispatcher.Invoke(() =>
            {
                if (testIndex == 0)
                    ClearLeftResult();
                else
                    ClearRightResult();
            });
            _testProcess.SensorReadComplete += (s, args) => _dispatcher.Invoke(() =>
            {
                var data = args.Data;
                if (args.TestIndex == 0) LeftId = data.ID;
                else RightId = data.ID;
            });
            _testProcess.TestCompleted += (s, e) => _dispatcher.Invoke(() =>
            {
                if (e.TestIndex == 0)
                {
                    LeftValue = e.MeasuredValue;
                    LeftJudgment = e.Judgment;
                    // Only the exact string "OK" sets the pass flag. Any other judgment, including
                    // an empty one, counts as not OK.
                    IsLeftOk = e.Judgment == "OK";
                    LeftStatus = "시험 완료";
                }
                else
                {
                    RightValue = e.MeasuredValue;
                    RightJudgment = e.Judgment;
                    IsRightOk = e.Judgment == "OK";
                    RightStatus = "시험 완료";
                }

                if (e.SpecMismatch)
                {
                    string mismatchMsg = $"SPEC 불일치 - 프로그램: {e.Judgment}, 센서: {e.SensorJudgment}";

                    if (e.TestIndex == 0) LeftError  = mismatchMsg;
                    else                  RightError = mismatchMsg;

                    // The box is shown inside Invoke, so the thread that raised TestCompleted
                    // stays blocked until the operator closes the warning.
                    _dialogService.ShowWarning("프로그램 스팩과 센서의 스팩이 서로 맞지 않습니다.", "SPEC 교차 검증 경고");
                }
            });
            _testProcess.Start();
        }

        private void ClearLeftResult()
        {
            LeftValue = "";
            LeftJudgment = "";
            IsLeftOk = false;
            LeftStartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            LeftId = "";
            LeftError = "";
        }

        private void ClearRightResult()
        {
            RightValue = "";
            RightJudgment = "";
            IsRightOk = false;
            RightStartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            RightId = "";
            RightError = "";
        }

        /// <summary>
        /// Channel "C01" or "1" goes to the left side, and "C02" or "2" to the right. Any other
        /// channel falls back to the side the test process reports as active. It is dropped when
        /// that index is neither 0 nor 1, or when there is no test process.
        /// </summary>
        private void UpdateMeasurement(ParsedData data)
        {
            _dispatcher.Invoke(() =>
            {
                if (data.ChannelNo == "C01" || data.ChannelNo == "1")
                {
                    LeftValue = data.MeasuredValueString;
                }
                else if (data.ChannelNo == "C02" || data.ChannelNo == "2")
                {
                    RightValue = data.MeasuredValueString;
                }
                else
                {
                    if (_testProcess is not null)
                    {
                        if (_testProcess.ActiveTestIndex == 0) LeftValue = data.MeasuredValueString;
                        else if (_testProcess.ActiveTestIndex == 1) RightValue = data.MeasuredValueString;
                    }
                }
            });
        }

        /// <summary>
        /// Runs the sensor test for the given index when a test process exists. Otherwise it
        /// completes at once.
        /// </summary>
        public async Task TestReadIdAsync(int testIndex)
        {
            if (_testProcess != null)
            {
                await _testProcess.ExecuteSensorTestAsync(testIndex);
            }
        }

        /// <summary>
        /// Messages containing "ERROR" or "Error" replace the side's error text, and others replace
        /// its status. Every call in this class passes such a marker, so all of them land in the
        /// error field. Because it is called from inside dispatcher callbacks, its own Invoke runs
        /// inline on the UI thread.
        /// </summary>
        private void AppendLog(bool isLeft, string message)
        {
            _dispatcher.Invoke(() =>
            {
                if (message.Contains("ERROR") || message.Contains("Error"))
                {
                    if (isLeft) LeftError = message; else RightError = message;
                }
                else
                {
                    if (isLeft) LeftStatus = message; else RightStatus = message;
                }
            });
        }

        /// <summary>
        /// The handler must be removed from the static event. Otherwise ConfigManager keeps this
        /// instance alive and rebuilds its connections on every later save.
        /// </summary>
        public void Dispose()
        {
            ConfigManager.ConfigChanged -= OnConfigChanged;
            CleanupAll();
        }
    }
}
