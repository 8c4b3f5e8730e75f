using System;

public delegate void CallbackDelegate();

namespace leak_test_project.Infrastructure
{
    /// <summary>
    /// Standard Communication Interface
    /// Supports Connect, Disconnect, Send, and Receive (Event).
    /// </summary>
    public interface ICommunication
    {
        string Name { get; } // e.g. "MainScanner", "IdSensor"
        bool IsOpen { get; }
        
        bool Open();
        void Close();
        
        /// <summary>
        /// Writes raw string data to the port.
        /// Call ClearBuffer() before this if needed.
        /// </summary>
        bool Write(string data);
        
        void ClearBuffer();

        /// <summary>
        /// Raised when data is received.
        /// Consumer should handle parsing/buffering incomplete data.
        /// </summary>
        event EventHandler<string> DataReceived;
        
        event EventHandler<bool> ConnectionStatusChanged;
    }
}
