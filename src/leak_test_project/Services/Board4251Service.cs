/*
 * Runs a request–reply text protocol over an ICommunication channel for the 4251 board.
 * SendCommandAsync holds a one-slot semaphore, clears the receive buffer, writes the command and
 * awaits a TaskCompletionSource. OnDataReceived completes that source once the accumulated text
 * shows a finish marker or a 16-character alphanumeric token. Each wait is bounded by TimeoutMs
 * and retried. CheckStatusAsync and ReadIdAsync build channel commands on top of it and interpret
 * the reply, while a one-shot timer reopens the channel about once a second between Connect and
 * Disconnect.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace leak_test_project.Services
{
    using leak_test_project.Infrastructure;

    /// <summary>
    /// Service for 4251 Sensor Board (OW ID / Status)
    /// </summary>
    public class Board4251Service : IDisposable
    {
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler<bool> ConnectionChanged;

        private readonly ICommunication _communication;
        private readonly StringBuilder _receiveBuffer = new StringBuilder();
        /// <summary>
        /// Serialises SendCommandAsync, so only one command and one pending _responseTcs exist at a
        /// time.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// SendCommandAsync sets this for each attempt and nulls it when it returns. OnDataReceived
        /// completes it from the communication thread.
        /// </summary>
        private TaskCompletionSource<string> _responseTcs;
        /// <summary>
        /// True between Connect and Disconnect. The timer and the connection handler only reopen
        /// the port while it is set.
        /// </summary>
        private bool _shouldBeConnected;
        private System.Timers.Timer _reconnectTimer;
        
        /// <summary>
        /// This is the reply wait for each attempt, in milliseconds. With four attempts and three
        /// 300 ms pauses, the default gives a worst case of about 20.9 s per command.
        /// </summary>
        public int TimeoutMs { get; set; } = 5000;
        /// <summary>
        /// Holds the trimmed text of the last reply that completed a command, and is cleared at the
        /// start of each attempt.
        /// </summary>
        public string LastResponse { get; private set; } = "";

        /// <summary>
        /// Returns the trimmed partial buffer when it holds anything, and otherwise the last
        /// completed reply. After a timed-out attempt, which clears both, it returns an empty
        /// string unless new data has arrived since.
        /// </summary>
        public string GetLastBuffer()
        {
            string current;
            lock (_receiveBuffer) current = _receiveBuffer.ToString().Trim();
            if (!string.IsNullOrEmpty(current)) return current;
            return LastResponse;
        }

        public Board4251Service(ICommunication communication)
        {
            _communication = communication;
            _communication.DataReceived += OnDataReceived;

            _communication.ConnectionStatusChanged += (s, isConnected) => 
            {
                ConnectionChanged?.Invoke(this, isConnected);
                // A drop while a connection is still wanted starts the reconnect timer. A drop
                // after Disconnect is only reported.
                if (!isConnected && _shouldBeConnected)
                {
                    StartReconnectTimer();
                }
            };
            
            _reconnectTimer = new System.Timers.Timer(1000);
            // The timer is one-shot, and each tick restarts it when it should continue, so ticks
            // never overlap.
            _reconnectTimer.AutoReset = false;
            _reconnectTimer.Elapsed += (s, e) => 
            {
                // While the port is wanted, a failed Open schedules another try in 1 s. If the
                // port is already open, the timer keeps running and will reopen the port on a
                // later tick if it closes.
                if (_shouldBeConnected && !_communication.IsOpen)
                {
                    if (!_communication.Open() && _shouldBeConnected)
                    {
                        _reconnectTimer.Start();
                    }
                }
                else if (_shouldBeConnected)
                {
                    _reconnectTimer.Start();
                }
            };
        }

        private void StartReconnectTimer()
        {
            // The Enabled check keeps a second caller from restarting a tick that is already
            // pending.
            if (_reconnectTimer != null && !_reconnectTimer.Enabled)
            {
                _reconnectTimer.Start();
            }
        }

        /// <summary>
        /// Returns the result of the first Open only. On failure the timer keeps retrying in the
        /// background, so false does not mean the board stays disconnected.
        /// </summary>
        public bool Connect()
        {
            _shouldBeConnected = true;
            bool opened = _communication.Open();
            if (!opened) StartReconnectTimer();
            return opened;
        }

        public void Disconnect()
        {
            // Clearing the flag first means a tick already in progress will not reschedule the
            // timer.
            _shouldBeConnected = false;
            _reconnectTimer?.Stop();
            _communication.Close();
        }

        public async Task<bool> CheckStatusAsync(int channel = 1)
        {
            string cmd = $"x00c_00{channel}101:owt28006727ea97c7801\r\n";
            var response = await SendCommandAsync(cmd);
            if (response == null) return false;

            // A reply that finished on "Fail", "<end>" or a bare ID token has no "Success" and
            // yields false. A null result after all retries also yields false.
            return response.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public async Task<string> ReadIdAsync(int channel = 1)
        {
            string cmd = $"x00c_00{channel}101:ow2800326003e\r\n";
            var response = await SendCommandAsync(cmd);
            
            if (response == null) return null;
            // This check is case-sensitive, unlike the finish detection in OnDataReceived, so a
            // reply with "FAIL" goes on to ExtractId.
            if (response.Contains("Fail")) return null;
            
            // Response could be "2800307e6e89ca25" and "Success"
            // We just extract the most likely 16-char alphanumeric token that isn't "Success" or "Fail"
            var id = ExtractId(response);

            if (string.IsNullOrEmpty(id)) return null;
            
            return id;
        }

        /// <summary>
        /// Example: the reply "x00c_...\r\n0123456789ABCDEF\r\nSuccess" skips the echo line and the
        /// Success line and returns "0123456789ABCDEF". A longer alphanumeric run yields only its
        /// first 16 characters, and a token on the same line as "Success" is never seen.
        /// </summary>
        private string ExtractId(string response)
        {
            if (string.IsNullOrEmpty(response)) return null;
            
            string[] lines = response.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                string cleanLine = line.Trim();
                if (cleanLine.Contains("x00c_")) continue; // Skip echoed command
                if (cleanLine.IndexOf("<end>", StringComparison.OrdinalIgnoreCase) >= 0) continue; // Skip <end>
                if (cleanLine.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0) continue; // Skip Success
                
                var match = Regex.Match(cleanLine, @"[A-Za-z0-9]{16}");
                if (match.Success) return match.Value;
            }
            
            return null;
        }

        public async Task<string> SendCommandAsync(string command)
        {
            // Concurrent callers queue here. Every exit, including a timeout, releases the
            // semaphore in the finally block.
            await _lock.WaitAsync();
            try
            {
                int retryCount = 0;
                const int maxRetries = 3;

                // retryCount runs from 0 to 3, giving up to four attempts. A failed Open uses up
                // one of them and pauses 300 ms without writing anything.
                while (retryCount <= maxRetries)
                {
                    // Ensure connection
                    if (!_communication.IsOpen)
                    {
                        if (!_communication.Open())
                        {
                            retryCount++;
                            await Task.Delay(300);
                            continue; // Skip the rest of the loop
                        }
                    }

                    // Both buffers are cleared before writing, so leftover text from an earlier
                    // command cannot complete this one.
                    lock (_receiveBuffer) _receiveBuffer.Clear();
                    LastResponse = "";
                    _responseTcs = new TaskCompletionSource<string>();

                    _communication.ClearBuffer();
                    _communication.Write(command);

                    using (var cts = new System.Threading.CancellationTokenSource(TimeoutMs))
                    {
                        // When TimeoutMs elapses, the pending wait is cancelled, which surfaces as
                        // the OperationCanceledException caught below.
                        cts.Token.Register(() => _responseTcs.TrySetCanceled());
                        try 
                        {
                            // The returned string is the whole untrimmed buffer that triggered
                            // completion, echoed command included.
                            return await _responseTcs.Task;
                        }
                        catch (OperationCanceledException) 
                        {
                            retryCount++;
                            string currentData;
                            lock (_receiveBuffer) currentData = _receiveBuffer.ToString().Trim();
                            leak_test_project.Utils.FileLogger.Log("WARNING", $"[Board4251] Timeout waiting for response (Retry {retryCount}/{maxRetries}). Command: {command.Trim()}, ReceivedSoFar: {currentData}");
                            // The partial reply is logged before it is dropped, so GetLastBuffer
                            // sees nothing from a timed-out attempt.
                            lock (_receiveBuffer) _receiveBuffer.Clear();
                            
                            if (retryCount <= maxRetries)
                            {
                                await Task.Delay(300); // Short delay before retry
                            }
                        }
                    }
                }

                string finalMsg = $"[Board4251] Failed to receive response after {maxRetries} retries: {command.Trim()}";
                leak_test_project.Utils.FileLogger.Log("ERROR", finalMsg);
                ErrorOccurred?.Invoke(this, finalMsg);
                return null;
            }
            finally
            {
                // Nulling the field before Release stops OnDataReceived from completing this
                // command's source before the next caller sets its own.
                _responseTcs = null;
                _lock.Release();
            }
        }

        private void OnDataReceived(object sender, string data)
        {
            // The serial thread and the command path both use the buffer, so each use holds its lock.
            string currentBuffer;
            lock (_receiveBuffer) currentBuffer = _receiveBuffer.Append(data).ToString();
            
            bool isFinished = false;
            // Example: once the echo "x00c_001101:..." and "Success" have arrived, the reply is
            // finished. Without a marker, any non-echo line with 16 alphanumeric characters in a
            // row also finishes it. Echo lines are skipped because the commands themselves contain
            // such runs.
            if (currentBuffer.IndexOf("<end>", StringComparison.OrdinalIgnoreCase) >= 0 ||
                currentBuffer.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0 ||
                currentBuffer.IndexOf("Fail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                currentBuffer.IndexOf("<ACK>OFF", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isFinished = true;
            }
            else
            {
                var lines = currentBuffer.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    string clean = line.Trim();
                    if (!clean.Contains("x00c_"))
                    {
                        var match = Regex.Match(clean, @"[A-Za-z0-9]{16}");
                        if (match.Success)
                        {
                            isFinished = true;
                            break;
                        }
                    }
                }
            }

            if (isFinished)
            {
                // Read once: the command path nulls the field when it gives up.
                var responseTcs = _responseTcs;
                if (responseTcs != null && !responseTcs.Task.IsCompleted)
                {
                    // LastResponse only changes for replies that complete a pending command.
                    LastResponse = currentBuffer.Trim();
                    responseTcs.TrySetResult(currentBuffer);
                }
                // The buffer is cleared whether or not a command was waiting, so finished text
                // arriving with no command pending is discarded.
                lock (_receiveBuffer) _receiveBuffer.Clear();
            }
        }

        /// <summary>
        /// Disconnect runs first, so the timer is stopped before it is disposed, and the semaphore
        /// is disposed last.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            _communication.DataReceived -= OnDataReceived;
            _reconnectTimer?.Dispose();
            _lock.Dispose();
        }
    }
}
