/*
 * Wraps a SerialPort as an ICommunication channel. Open and Close raise ConnectionStatusChanged
 * when the port actually opens, and when a Close call finds the port open. Incoming text is read
 * on the port's DataReceived event and passed on through this class's DataReceived event. Open and
 * Write report failures as a false result, and failures of any step are logged to the console
 * rather than thrown. Dispose closes the port, unhooks the handler and disposes the port, and
 * after that Open only returns false.
 */
using System;
using System.IO.Ports;

namespace leak_test_project.Infrastructure
{
    /// <summary>
    /// System.IO.Ports.SerialPort 기반 ICommunication 구현.
    /// Dispose 이후에는 다시 열리지 않습니다.
    /// </summary>
    public class SerialProvider : ICommunication, IDisposable
    {
        private readonly SerialPort _port;
        private bool _disposed;

        public event EventHandler<string> DataReceived;
        public event EventHandler<bool> ConnectionStatusChanged;

        public string Name => _port.PortName;
        /// <summary>
        /// Reports false once disposed, whatever the port itself says.
        /// </summary>
        public bool IsOpen => !_disposed && _port.IsOpen;

        public SerialProvider(string portName, int baudRate)
        {
            _port = new SerialPort(portName, baudRate);
            // Hooked once here and unhooked only in Dispose.
            _port.DataReceived += OnPortDataReceived;
        }

        public bool Open()
        {
            if (_disposed) return false;
            // An already open port returns true without raising ConnectionStatusChanged a second
            // time.
            if (_port.IsOpen) return true;

            try
            {
                _port.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SerialProvider] {Name} open failed: {ex.Message}");
                return false;
            }

            // Raised only after a successful open; the failure path returns false with no event.
            ConnectionStatusChanged?.Invoke(this, true);
            return true;
        }

        public void Close()
        {
            // A port that is not open raises no event, so repeated Close calls stay silent.
            if (!_port.IsOpen) return;

            try
            {
                _port.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SerialProvider] {Name} close failed: {ex.Message}");
            }

            // Raised even when Close threw, so listeners still see the channel as disconnected.
            ConnectionStatusChanged?.Invoke(this, false);
        }

        /// <summary>
        /// The port state is not checked here; SerialPort throws when written while closed, and
        /// that lands in the catch as false.
        /// </summary>
        public bool Write(string data)
        {
            try
            {
                _port.Write(data);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SerialProvider] {Name} write failed: {ex.Message}");
                return false;
            }
        }

        public void ClearBuffer()
        {
            // SerialPort throws on DiscardInBuffer and DiscardOutBuffer when the port is closed,
            // so a closed or disposed provider skips both.
            if (!IsOpen) return;

            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        /// <summary>
        /// Runs on a SerialPort worker thread, so subscribers are called off the UI thread.
        /// ReadExisting returns whatever is buffered, so one line can arrive split over several
        /// events.
        /// </summary>
        private void OnPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                string data = _port.ReadExisting();
                if (data.Length > 0)
                {
                    DataReceived?.Invoke(this, data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SerialProvider] {Name} read failed: {ex.Message}");
            }
        }

        public void Dispose()
        {
            if (_disposed) return;

            // Set before Close so that IsOpen already reports false and Open refuses from here on.
            _disposed = true;
            Close();
            _port.DataReceived -= OnPortDataReceived;
            _port.Dispose();
        }
    }
}
