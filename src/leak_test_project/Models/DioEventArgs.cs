/*
 * Carries the name of a DIO point and its new level, as passed to a board's InputChanged handlers.
 */
using System;

namespace leak_test_project.Models
{
    /// <summary>
    /// DIO 입력 변화 이벤트 인자
    /// </summary>
    public class DioEventArgs : EventArgs
    {
        public string PointName { get; }
        public bool NewValue { get; }

        public DioEventArgs(string pointName, bool newValue)
        {
            PointName = pointName;
            NewValue = newValue;
        }
    }
}
