/*
 * Base for view models. SetProperty assigns a field and raises PropertyChanged only when the value
 * differs, and CallerMemberName fills in the calling property's name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace leak_test_project.ViewModels.Core
{
    /// <summary>
    /// 속성 변경 알림을 제공하는 ViewModel 기본 클래스
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the type's default equality; a false return lets the caller skip work that
            // depends on a change.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
