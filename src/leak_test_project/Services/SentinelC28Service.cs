/*
 * Drives a Sentinel C28 leak tester over an ICommunication channel. SendCommand wraps each command
 * in a frame with a wrapping sequence number, the command length, a type code and a checksum.
 * OnDataReceived cuts incoming text into CR- or LF-terminated messages and dispatches them by data
 * type. Result and streaming messages are raised both raw and after parsing by SentinelParser,
 * while misc messages are only logged. Connect, Disconnect and a one-shot one-second timer keep
 * the channel reopened while a connection is wanted.
 */
using System;
using System.Timers;
using leak_test_project.Infrastructure;
using leak_test_project.Models;
using leak_test_project.Utils;

namespace leak_test_project.Services
{
    /// <summary>
    /// 실제 하드웨어(Sentinel C28 Leak Tester)와의 통신을 담당하는 서비스 클래스.
    /// PACKML_Communications_Specification_Rev_8.0 및 ICD 문서 기준으로 작성됨.
    /// </summary>
    public class SentinelC28Service : IDisposable
    {
        private readonly ICommunication _communication;
        /// <summary>
        /// One-shot timer. Its handler restarts it while a connection is wanted and reopens the
        /// channel on any tick where it is closed.
        /// </summary>
        private Timer _reconnectTimer;
        /// <summary>
        /// Connect sets this and Disconnect clears it, and it gates every reconnect attempt.
        /// </summary>
        private bool _shouldBeConnected = false;

        // 로깅 및 데이터 수신 이벤트
        public event EventHandler<string> RawDataReceived;
        public event EventHandler<string> ResultReceived;   // Final Result (result.spl)
        public event EventHandler<string> StreamingReceived; // Streaming Value (result.stm)
        public event EventHandler<bool> ConnectionChanged;

        // 파싱된 유의미한 데이터 전달
        public event EventHandler<ParsedData> OnFinalResultParsed;
        public event EventHandler<ParsedData> OnStreamingParsed;

        /// <summary>
        /// Frame sequence number, which SendCommand keeps between 1 and 255.
        /// </summary>
        private int _sequence = 1;
        /// <summary>
        /// Holds text received after the last line terminator until the rest of its message
        /// arrives.
        /// </summary>
        private string _receiveBuffer = string.Empty;

        public SentinelC28Service(ICommunication communication)
        {
            _communication = communication;
            _communication.DataReceived += OnDataReceived;
            
            _communication.ConnectionStatusChanged += (s, isConnected) => 
            {
                ConnectionChanged?.Invoke(this, isConnected);
                // A drop while the connection is still wanted starts reconnecting. After
                // Disconnect the change is only reported.
                if (!isConnected && _shouldBeConnected)
                {
                    StartReconnectTimer();
                }
            };
            
            // 1초 간격으로 재연결 시도
            _reconnectTimer = new Timer(1000);
            _reconnectTimer.AutoReset = false;
            _reconnectTimer.Elapsed += (s, e) => 
            {
                if (_shouldBeConnected && !_communication.IsOpen)
                {
                    Console.WriteLine($"[Service] Attempting to reconnect to {_communication.Name}...");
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

        /// <summary>연결 시도</summary>
        public bool Connect()
        {
            _shouldBeConnected = true;
            bool opened = _communication.Open();
            if (!opened) StartReconnectTimer();
            return opened;
        }

        /// <summary>연결 해제</summary>
        public void Disconnect()
        {
            // Clearing the flag before stopping the timer keeps a tick already in progress from
            // rescheduling it.
            _shouldBeConnected = false;
            _reconnectTimer.Stop();
            _communication.Close();
        }
        
        private void StartReconnectTimer()
        {
            if (!_reconnectTimer.Enabled)
            {
                _reconnectTimer.Start();
            }
        }


        public void SendCommand(string command, string dataTypeCode)
        {
            // While the channel is closed, the command is dropped silently and the sequence number
            // stays where it is.
            if (!_communication.IsOpen) return;
            try
            {
                string seqHex = _sequence.ToString("X2");
                // The length counts only the command, not the type code or the frame, and X3 pads
                // it to at least three hex digits. Example: sequence 10 and a five-character
                // command give a body beginning "0A005 ", followed by the type code, a tab and the
                // command.
                string lenHex = command.Length.ToString("X3");
                
                // 바디 구성 : [seqHex][lenHex] [dataTypeCode]\t[command]
                string body = $"{seqHex}{lenHex} {dataTypeCode}\t{command}";
                
                // The checksum covers the body only, not the line ending.
                string checksum = SentinelCrc8.CalculateHex(body);
                
                // 최종 프레임 : [checksum][body][CRLF]
                string frame = checksum + body + "\r\n";
                
                if (!_communication.Write(frame))
                {
                    FileLogger.Log("ERROR", "[SentinelC28] Failed to send command: Communication channel closed.");
                }
                
                // The number advances even when Write reports failure, and after 255 it wraps to
                // 1, so 0 is never sent.
                _sequence = _sequence >= 0xFF ? 1 : _sequence + 1;
            }
            catch (Exception ex)
            {
                FileLogger.Log("ERROR", $"[SentinelC28] Error sending command: {ex.Message}");
            }
        }

        private void OnDataReceived(object sender, string rawData)
        {
            try
            {
                // Every chunk is raised exactly as received, before the empty check and before any
                // framing.
                RawDataReceived?.Invoke(this, rawData);

                if (string.IsNullOrEmpty(rawData)) return;

                _receiveBuffer += rawData;

                // Sentinel C28 프로토콜은 각 메시지가 CR/LF(\r, \n)로 종료됨
                while (_receiveBuffer.Contains("\n") || _receiveBuffer.Contains("\r"))
                {
                    int lfIdx = _receiveBuffer.IndexOf('\n');
                    int crIdx = _receiveBuffer.IndexOf('\r');
                    
                    int endIdx = -1;
                    if (lfIdx >= 0 && crIdx >= 0) endIdx = Math.Min(lfIdx, crIdx);
                    else if (lfIdx >= 0) endIdx = lfIdx;
                    else endIdx = crIdx;

                    string message = _receiveBuffer.Substring(0, endIdx);
                    // The buffer moves past the message before it is parsed, so a message that
                    // throws is dropped rather than retried.
                    _receiveBuffer = _receiveBuffer.Substring(endIdx + 1);

                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        string body = SentinelParser.ExtractBody(message, out char dataType);

                        // Data types other than R, S and M are ignored.
                        switch (dataType)
                        {
                            case 'R': // Final Result (result.spl)
                                ResultReceived?.Invoke(this, message);
                                var finalData = SentinelParser.ParseFinalResult(message);
                                OnFinalResultParsed?.Invoke(this, finalData);
                                break;
                                
                            case 'S': // Streaming Value (result.stm)
                                StreamingReceived?.Invoke(this, message);
                                var streamData = SentinelParser.ParseStreamingValue(message);
                                OnStreamingParsed?.Invoke(this, streamData);
                                break;
                                
                            case 'M': // Misc Message (ACK, ID, Err, Log)
                                FileLogger.Log("INFO", $"[SentinelC28 Message] {body}");
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, and messages still in the buffer are handled when
                // the next chunk arrives.
                FileLogger.Log("ERROR", $"[SentinelC28] Error parsing received data: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Disconnect already stops the timer. The lines after it dispose the timer and null
            // the field.
            Disconnect();
            _reconnectTimer?.Stop();
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
        }
    }
}
