/*
 * Models one named DIO point for data binding. Address, name and description are plain properties,
 * and Value raises a change notification.
 */
using System.ComponentModel;

namespace leak_test_project.Models
{
    /// <summary>
    /// 단일 DIO 입/출력 포인트 모델
    /// </summary>
    public class InOutItem : INotifyPropertyChanged
    {
        private bool _value;

        public string Address { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public bool Value
        {
            get => _value;
            set
            {
                // Notifies only on a real change, so rewriting the same state does not refresh
                // bindings.
                if (_value != value)
                {
                    _value = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
