using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace leak_test_project.Tests
{
    /// <summary>
    /// The far end of a serial link: a pseudo-terminal whose device the program opens by name as
    /// its COM port, while the test reads and writes the other side. Each line the program sends
    /// is handed to the answer function, and what that returns is sent back.
    /// </summary>
    internal sealed class SerialFarEnd : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);

        private readonly int _master;
        private readonly int _slave;
        private readonly Func<string, string?> _answer;
        private readonly Thread _reader;
        private volatile bool _disposed;

        public string PortName { get; }

        public SerialFarEnd(Func<string, string?>? answer = null)
        {
            if (openpty(out _master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new InvalidOperationException("openpty failed: " + Marshal.GetLastWin32Error());
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
            _answer = answer ?? (line => null);
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "FarEnd " + PortName };
            _reader.Start();
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            write(_master, bytes, bytes.Length);
        }

        private void ReadLoop()
        {
            var buffer = new byte[256];
            var pending = new StringBuilder();
            while (!_disposed)
            {
                nint count = read(_master, buffer, buffer.Length);
                if (count <= 0)
                {
                    // The slave end is held open here until Dispose, so a failed read means closing.
                    break;
                }

                pending.Append(Encoding.ASCII.GetString(buffer, 0, (int)count));
                string text = pending.ToString();
                int end;
                while ((end = text.IndexOf('\n')) >= 0)
                {
                    string line = text.Substring(0, end).Trim();
                    text = text.Substring(end + 1);
                    string? reply = line.Length > 0 ? _answer(line) : null;
                    if (reply != null)
                    {
                        Send(reply);
                    }
                }
                pending.Clear().Append(text);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            close(_slave);
            // The master is closed only once the reader has left it, so its number is not reused
            // under a read.
            _reader.Join(1000);
            close(_master);
        }
    }
}
