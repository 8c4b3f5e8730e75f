/*
 * Edits the SpecUL and SpecLL limits held in ConfigManager.Current, showing both with two
 * decimals. Saving stores each value that parses as a number, persists the configuration and
 * closes the window.
 */
using leak_test_project.Utils;
using System.Windows;
using leak_test_project.ViewModels.Core;

namespace leak_test_project.Views
{
    /// <summary>
    /// ParametersWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ParametersWindow : Window
    {
        public ParametersWindow()
        {
            InitializeComponent();

            var config = ConfigManager.Current;
            editSpecUL.Text = config.SpecUL.ToString("F2");
            editSpecLL.Text = config.SpecLL.ToString("F2");
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Text that is not a valid number for the current culture keeps the previous limit, so
            // a partial save is possible.
            if (double.TryParse(editSpecUL.Text, out double specUL))
                ConfigManager.Current.SpecUL = specUL;

            if (double.TryParse(editSpecLL.Text, out double specLL))
                ConfigManager.Current.SpecLL = specLL;

            ConfigManager.Save();
            MessageBox.Show("파라미터 설정이 저장되었습니다.");
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the limits unchanged, because only the save handler writes to the
            // configuration.
            Close();
        }
    }
}
