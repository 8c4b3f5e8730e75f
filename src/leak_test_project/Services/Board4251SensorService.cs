/*
 * Reads an ID from one channel of a shared 4251 board through Board4251Service and exposes it as
 * an IIdSensorService. ReadSensorAsync sends a preliminary command, checks the channel's status,
 * then reads the ID with up to three attempts, each raced against a 15 s guard. Progress and
 * failures go out through events, and failure messages carry the command text and the last
 * received text. Connect and Disconnect pass straight to the shared service, and its connection
 * changes are re-raised with this object as sender. Instances built on one service share one port
 * and one command lock.
 */
using System;
using System.Threading.Tasks;
using leak_test_project.Models;

namespace leak_test_project.Services
{
    using leak_test_project.Infrastructure;
    public class Board4251SensorService : IIdSensorService, IDisposable
    {
        private readonly Board4251Service _service;
        private readonly int _sensorIndex; // 0-based index (0 or 1), channel = _sensorIndex + 1

        public event EventHandler<string> ProgressMessage;
        public event EventHandler<string> ErrorMessage;
        public event EventHandler<bool> ConnectionChanged;

        public Board4251SensorService(Board4251Service service, int sensorIndex)
        {
            _service = service;
            _sensorIndex = sensorIndex;

            // Every connection change of the shared service is forwarded, so each sensor instance
            // on that service reports the same state.
            _service.ConnectionChanged += (s, isConnected) => 
            {
                ConnectionChanged?.Invoke(this, isConnected);
            };
        }

        public bool Connect()
        {
            return _service.Connect();
        }

        public void Disconnect()
        {
            _service.Disconnect();
        }

        public async Task<SensorIdData> ReadSensorAsync()
        {
            try
            {
                int channel = _sensorIndex + 1;
                ProgressMessage?.Invoke(this, "4251 보드 초기화 중...");

                // The reply is not examined. SendCommandAsync still waits for a finish marker, and
                // with no reply it can retry for about 20.9 s at the default 5000 ms timeout (four
                // 5 s waits plus three 300 ms pauses) before returning null and letting this
                // method go on.
                await _service.SendCommandAsync("x00o\r\n");
                await Task.Delay(350);

                ProgressMessage?.Invoke(this, "4251 보드 데이터 읽는 중...");
                int extendedTimeout = 15000; // 15 seconds to let serial commands finish

                // 1. Check Status
                string statusCmd = $"x00c_00{channel}101:owt28006727ea97c7801";
                bool statusOk = false;
                using (var cts = new System.Threading.CancellationTokenSource(extendedTimeout))
                {
                    var statusTask = _service.CheckStatusAsync(channel);
                    var delayTask = Task.Delay(extendedTimeout, cts.Token);
                    // If the 15 s delay wins, statusTask keeps running and still holds the
                    // service's command lock, so later commands queue behind its remaining
                    // retries.
                    if (await Task.WhenAny(statusTask, delayTask) == delayTask)
                    {
                        var lastBuffer = _service.GetLastBuffer();
                        string lastBufferStr = string.IsNullOrEmpty(lastBuffer) ? "수신된 데이터 없음" : lastBuffer;
                        
                        ErrorMessage?.Invoke(this, $"통신 실패 (4251 보드 CH{channel} 상태 타임아웃)\r\n[송신값]: {statusCmd}\r\n[수신값]: {lastBufferStr}");
                        return null;
                    }
                    // Cancelling the token ends the delay task early, so its timer does not
                    // outlive this wait.
                    cts.Cancel();
                    statusOk = await statusTask;
                }

                if (!statusOk)
                {
                    var lastStatusBuffer = _service.GetLastBuffer();
                    string lastStatusStr = string.IsNullOrEmpty(lastStatusBuffer) ? "수신된 데이터 없음" : lastStatusBuffer;
                    
                    ErrorMessage?.Invoke(this, $"통신 실패 (4251 보드 CH{channel} 상태 이상 또는 Fail)\r\n[송신값]: {statusCmd}\r\n[수신값]: {lastStatusStr}");
                    return null;
                }

                // 2. Read ID
                string idCmd = $"x00c_00{channel}101:ow2800326003e";
                string rawId = null;
                int maxAttempts = 3;

                // Example: a first reply ending in 'F' waits 350 ms and retries, and a second
                // reply not ending in 'F' breaks out. If the third reply also ends in 'F', it is
                // accepted. Timeouts and empty replies before the last attempt retry at once, with
                // no pause and no message.
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    using (var cts = new System.Threading.CancellationTokenSource(extendedTimeout))
                    {
                        var idTask = _service.ReadIdAsync(channel);
                        var delayTask = Task.Delay(extendedTimeout, cts.Token);
                        if (await Task.WhenAny(idTask, delayTask) == delayTask)
                        {
                            if (attempt == maxAttempts)
                            {
                                var lastBuffer = _service.GetLastBuffer();
                                string lastBufferStr = string.IsNullOrEmpty(lastBuffer) ? "수신된 데이터 없음" : lastBuffer;
                                
                                ErrorMessage?.Invoke(this, $"통신 실패 (4251 보드 CH{channel} ID 대기 타임아웃)\r\n[송신값]: {idCmd}\r\n[수신값]: {lastBufferStr}");
                                return null;
                            }
                            continue;
                        }
                        cts.Cancel();
                        rawId = await idTask;
                    }

                    if (string.IsNullOrEmpty(rawId))
                    {
                        if (attempt == maxAttempts)
                        {
                            var lastBuffer = _service.GetLastBuffer();
                            string lastBufferStr = string.IsNullOrEmpty(lastBuffer) ? "수신된 데이터 없음" : lastBuffer;
                            
                            ErrorMessage?.Invoke(this, $"통신 실패 (4251 보드 CH{channel} ID 응답 없거나 파싱 오류)\r\n[송신값]: {idCmd}\r\n[수신값]: {lastBufferStr}");
                            return null;
                        }
                    }
                    else
                    {
                        // The check ignores case, so an ID ending in 'f' is retried as well.
                        if (!rawId.EndsWith("F", StringComparison.OrdinalIgnoreCase))
                        {
                            break; // Success!
                        }
                        else if (attempt < maxAttempts)
                        {
                            ProgressMessage?.Invoke(this, $"ID 읽기 재시도 중... ({attempt}/{maxAttempts})");
                            await Task.Delay(350); // short delay before retrigger
                        }
                        else
                        {
                            ProgressMessage?.Invoke(this, $"최대 재시도(2회 추가) 초과. 끝자리가 F인 ID({rawId})를 사용합니다.");
                            break;
                        }
                    }
                }

                // Every path that reaches this point has left the loop with a non-empty rawId.
                // Serial is left empty and Item is fixed.
                var data = new SensorIdData
                {
                    ID = rawId,
                    Serial = "",
                    Item = "N/A"
                };

                ProgressMessage?.Invoke(this, "ID 읽기 성공");
                return data;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by an event handler, becomes an ErrorMessage
                // and a null result, like the other failures.
                ErrorMessage?.Invoke(this, $"4251 보드 읽기 중 예외 발생: {ex.Message}");
                return null;
            }
        }

        public void Dispose()
        {
            // 4251 보드 서비스 Disposes are handled globally, skipping here to avoid multiple disposals of shared singleton connection.
        }
    }
}
