/*
 * Drives an ADLINK digital I/O card through the DASK API using named points from a configuration
 * parser. Initialize maps each point name to a bit index, registers the card and starts a
 * background task that reads input port 0 every 10 ms and raises InputChanged when a bit goes from
 * 0 to 1. ReadInput reads the port directly, and WriteOutput does a read-modify-write of output
 * port 0 under the lock the poll also takes. Dispose cancels and waits for the poll before
 * releasing the card, and until Initialize succeeds _cardNumber stays -1, so reads return false
 * and writes only update the cached value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using leak_test_project.Models;

namespace leak_test_project.Infrastructure
{
    public class RealDioBoard : IDioBoard
    {
        /// <summary>
        /// Card handle returned by Register_Card; -1 means not registered, and the read, write,
        /// poll and release paths check it before touching hardware.
        /// </summary>
        private short _cardNumber = -1;
        
        // 채널별 DIO 객체 매핑 (Ini 설정 파싱 후 채워짐)
        private readonly Dictionary<string, DioPoint> _inputs = new();
        private readonly Dictionary<string, DioPoint> _outputs = new();
        /// <summary>
        /// Keeps an output read-modify-write and a polling read of the card from interleaving.
        /// </summary>
        private readonly object _ioLock = new object();

        private bool _disposed;
        private CancellationTokenSource? _pollingCts;
        private Task? _pollingTask;

        // IDioBoard Event 구현
        public event EventHandler<DioEventArgs>? InputChanged;
        public event EventHandler<string>? ErrorOccurred;

        public RealDioBoard()
        {
        }

        public bool Initialize()
        {
            // 1. Load Configuration
            var config = Utils.DioConfigParser.LoadDefault();
            
            if (config != null)
            {
                // 파싱 및 Name-BitIndex 매핑 구성
                int bitCounter = 0;
                // Points without an explicit index take their list position, and the counter
                // advances for every point: with three inputs where the second has BitIndex 5,
                // they get 0, 5 and 2.
                foreach(var p in config.InputPoints) 
                {
                    if (p.BitIndex < 0)
                    {
                        // 명시적 지정 없으면 순서대로 할당
                        p.BitIndex = bitCounter;
                    }
                    // A repeated name overwrites the earlier entry, so only the last one is kept.
                    _inputs[p.Name] = p; // Ini Key는 DIO 설정의 Name임 (예: "FixtureClosed")
                    bitCounter++;
                }

                // Output numbering restarts at zero, independent of the inputs.
                bitCounter = 0;
                foreach(var p in config.OutputPoints)
                {
                    if (p.BitIndex < 0) p.BitIndex = bitCounter;
                    _outputs[p.Name] = p; // Ini Key는 DIO 설정의 Name임
                    bitCounter++;
                }

                // 2. 디바이스 초기화 (ADLink)
                ushort cardType = GetCardTypeFromConfig(config.BoardType);
                ushort cardId = (ushort)config.BoardNumber;

                try
                {
                    // DASK Register_Card 호출
                    short ret = DASK.Register_Card(cardType, cardId);
                    // A negative return is an error code; zero or more is the handle kept for
                    // every later call.
                    if (ret < 0)
                    {
                        Console.WriteLine($"[RealDioBoard] Error registering ADLINK Card {config.BoardType}. Error code: {ret}");
                        return false;
                    }
                    _cardNumber = ret;
                    Console.WriteLine($"[RealDioBoard] Registered ADLINK Card {config.BoardType} (Handle: {_cardNumber})");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[RealDioBoard] Critical error during HW Registration: " + ex.Message);
                    return false;
                }
            }
            else
            {
                Console.WriteLine("[RealDioBoard] No INI config found.");
                return false;
            }

            // 3. DI 폴링 루프 시작
            _pollingCts = new CancellationTokenSource();
            // Polling starts only after a successful registration, since every failure above
            // returns false first.
            _pollingTask = Task.Run(() => InputPollingLoop(_pollingCts.Token));

            return true;
        }

        /// <summary>
        /// Matching ignores case via ToUpper; an unrecognized name is logged and falls back to
        /// PCI_7432 rather than failing Initialize.
        /// </summary>
        private ushort GetCardTypeFromConfig(string boardType)
        {
            switch(boardType.ToUpper())
            {
                case "PCI_7230": return DASK.PCI_7230;
                case "PCI_7432": return DASK.PCI_7432;
                case "PCI_7433": return DASK.PCI_7433;
                case "PCI_7434": return DASK.PCI_7434;
                case "PCI_7250": return DASK.PCI_7250;
                default: 
                    Console.WriteLine($"[RealDioBoard] Unknown BoardType {boardType}. Defaulting to PCI_7432.");
                    return DASK.PCI_7432;
            }
        }

        public bool ReadInput(string pointName)
        {
            // An unregistered card, an unknown name and a failed read all return false, the same
            // as a low input.
            if (_cardNumber < 0) return false;

            if (_inputs.TryGetValue(pointName, out var p))
            {
                ushort port = 0; // 7432는 0번 포트부터 32비트 구성
                uint val;
                // The bit index selects within the 32-bit port value: BitIndex 3 with val 0b1000
                // gives true.
                short ret = DASK.DI_ReadPort((ushort)_cardNumber, port, out val);
                if (ret >= 0)
                {
                    // The cached Value is left to the polling loop, which raises InputChanged on
                    // its rising edge.
                    return ((val >> p.BitIndex) & 1) != 0;
                }
            }
            return false;
        }

        public void WriteOutput(string pointName, bool value)
        {
            // Unknown output names are ignored without any error.
            if (_outputs.TryGetValue(pointName, out var p))
            {
                // The cached value is set before the card check, so GetOutputPoints shows the
                // requested state even with no card registered.
                p.Value = value;

                if (_cardNumber < 0) return; 

                int bitIndex = p.BitIndex;
                ushort port = 0;
                
                lock (_ioLock)
                {
                    uint currentVal;
                    // Reading the current outputs first keeps the other bits: with currentVal
                    // 0b0101, setting bit 1 gives 0b0111 and clearing bit 0 gives 0b0100.
                    DASK.DO_ReadPort((ushort)_cardNumber, port, out currentVal);
                    
                    if (value) currentVal |= (uint)(1 << bitIndex);
                    else currentVal &= ~(uint)(1 << bitIndex);

                    DASK.DO_WritePort((ushort)_cardNumber, port, currentVal);
                }
            }
        }

        /// <summary>
        /// Each pass reads the port under the lock and compares every bit with the point's cached
        /// Value. Exceptions inside a pass are logged and reported, and the loop carries on until
        /// cancellation.
        /// </summary>
        private async Task InputPollingLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (_cardNumber >= 0)
                        {
                            ushort port = 0;
                            uint val;
                            short ret;
                            lock (_ioLock)
                            {
                                ret = DASK.DI_ReadPort((ushort)_cardNumber, port, out val);
                            }
                            
                            if (ret >= 0)
                            {
                                foreach (var point in _inputs.Values)
                                {
                                    bool bit = ((val >> point.BitIndex) & 1) != 0;
                                    // Only a 0-to-1 transition raises InputChanged; a 1-to-0
                                    // transition just clears the cache so the next rise is
                                    // reported again.
                                    if (bit && !point.Value) 
                                    {
                                        point.Value = true;
                                        // Handlers run on the polling task's thread, not on the
                                        // thread that called Initialize.
                                        InputChanged?.Invoke(this, new DioEventArgs(point.Name, true));
                                    }
                                    else if (!bit && point.Value)
                                    {
                                        point.Value = false;
                                    }
                                }
                            }
                            else
                            {
                                Utils.FileLogger.Log("ERROR", $"[RealDioBoard] DI_ReadPort Error: {ret}");
                                // A read failure is reported on every 10 ms pass for as long as it
                                // persists.
                                ErrorOccurred?.Invoke(this, $"DI_ReadPort Error: {ret}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.FileLogger.Log("ERROR", "[RealDioBoard] Inner Polling Error: " + ex.Message);
                        ErrorOccurred?.Invoke(this, "Inner Polling Error: " + ex.Message);
                    }

                    // Passing the token makes cancellation end the wait by throwing
                    // TaskCanceledException, which is caught below as normal shutdown.
                    await Task.Delay(10, token); // 10ms 폴링
                }
            }
            catch (TaskCanceledException)
            {
                // Expected on Dispose
            }
            catch (Exception ex)
            {
                Utils.FileLogger.Log("ERROR", "[RealDioBoard] Critical Polling Loop Error: " + ex.Message);
                ErrorOccurred?.Invoke(this, "Critical Polling Loop Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The list is new but holds the live DioPoint objects whose Value the poll keeps updating.
        /// </summary>
        public List<DioPoint> GetInputPoints()
        {
            return new List<DioPoint>(_inputs.Values);
        }

        public List<DioPoint> GetOutputPoints()
        {
            return new List<DioPoint>(_outputs.Values);
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!_disposed)
            {
                _disposed = true;
                if (_pollingCts != null)
                {
                    _pollingCts.Cancel();
                    // The loop ends before the card is released, so it never reads a released handle.
                    _pollingTask?.Wait();
                    _pollingCts.Dispose();
                }

                // Resetting to -1 after release makes later reads and writes skip the hardware.
                if (_cardNumber >= 0)
                {
                    DASK.Release_Card((ushort)_cardNumber);
                    Console.WriteLine("[RealDioBoard] Released ADLINK Card.");
                    _cardNumber = -1;
                }
            }
        }
    }
}
