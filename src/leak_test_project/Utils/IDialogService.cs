/*
 * Shows informational and warning messages, each with a default Korean title.
 */
using System.Windows;

namespace leak_test_project.Utils
{
    public interface IDialogService
    {
        void ShowMessage(string message, string title = "알림");
        void ShowWarning(string message, string title = "경고");
    }
}
