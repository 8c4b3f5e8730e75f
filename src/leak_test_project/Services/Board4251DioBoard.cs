using System;
using System.Collections.Generic;
using leak_test_project.Infrastructure;
using leak_test_project.Models;
using leak_test_project.Utils;

namespace leak_test_project.Services
{
    /// <summary>
    /// Adapter for 4251 Sensor Board to implement IDioBoard.
    /// Useful when the 4251 board is controlled as a generic DIO board.
    /// </summary>
    public class Board4251DioBoard : IDioBoard, IDisposable
    {
        public event EventHandler<DioEventArgs> InputChanged;
        public event EventHandler<string> ErrorOccurred;

        private readonly Board4251Service _service;
        private readonly List<DioPoint> _inputs = new List<DioPoint>();
        private readonly List<DioPoint> _outputs = new List<DioPoint>();
        private bool _isDisposed;

        public Board4251DioBoard(Board4251Service service)
        {
            _service = service;
            _service.ErrorOccurred += (s, msg) => ErrorOccurred?.Invoke(this, msg);
            // 4251 OW ID board typically has no generic DIO, but we provide a structure
            InitializePoints();
        }

        private void InitializePoints()
        {
            var config = DioConfigParser.LoadDefault();
            _inputs.AddRange(config.InputPoints);
            _outputs.AddRange(config.OutputPoints);
        }

        public bool Initialize()
        {
            try
            {
                if (!_service.Connect())
                {
                    ErrorOccurred?.Invoke(this, "4251 Board: Failed to open serial port.");
                    return false;
                }
                
                // Basic status check
                var task = System.Threading.Tasks.Task.Run(async () => await _service.CheckStatusAsync());
                // The first try and three retries, each with its pause, may pass before the reply.
                if (!task.Wait((_service.TimeoutMs + 300) * 4))
                {
                    ErrorOccurred?.Invoke(this, "4251 Board: Initialization Timeout (CheckStatus).");
                    return false;
                }
                return task.Result;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"4251 Board: Initialization Error - {ex.Message}");
                return false;
            }
        }

        public bool ReadInput(string pointName)
        {
            // Not supported by 4251 board in this protocol
            return false;
        }

        public void WriteOutput(string pointName, bool value)
        {
            // Not supported by 4251 board in this protocol
        }

        public List<DioPoint> GetInputPoints() => _inputs;
        public List<DioPoint> GetOutputPoints() => _outputs;

        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                _service.Disconnect();
                _service.Dispose();
            }
        }
    }
}
