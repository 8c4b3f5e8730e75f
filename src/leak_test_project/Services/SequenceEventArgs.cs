using System;
using leak_test_project.Models;

namespace leak_test_project.Services
{
    /// <summary>
    /// Event arguments for test progress updates
    /// </summary>
    public class TestProgressEventArgs : EventArgs
    {
        public int TestIndex { get; set; }
        public string Message { get; set; }
        public string ColorHint { get; set; }
    }

    /// <summary>
    /// Event arguments for test result updates
    /// </summary>
    public class TestResultEventArgs : EventArgs
    {
        public int TestIndex { get; set; }
        public SensorIdData SensorData { get; set; }
        public string MeasuredValue { get; set; }
        public string Judgment { get; set; }
        public string SensorJudgment { get; set; }
        public bool SpecMismatch { get; set; }
    }
}
