/*
 * Edits the serial settings for the sensor and the 4251 board, namely the port name and baud rate
 * of each. Loading fills both port lists from the ports found on the system and selects the values
 * stored in ConfigManager.Current. Saving writes back only the fields that have a valid selection,
 * persists the configuration and closes with a true dialog result.
 */
using leak_test_project.Utils;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using leak_test_project.ViewModels.Core;

namespace leak_test_project.Views
{
    /// <summary>
    /// CommunicationWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class CommunicationWindow : Window
    {
        public CommunicationWindow()
        {
            InitializeComponent();
            LoadSettings();
        }

        private void LoadSettings()
        {
            var config = ConfigManager.Current;

            // 포트 콤보박스 목록 채우기
            var portNames = SerialPort.GetPortNames();
            cbSensorPort.ItemsSource = portNames;
            // Both combo boxes share one array of port names read once when the window opens;
            // ports attached later will not appear until the window is reopened.
            cbBoard4251Port.ItemsSource = portNames;

            // 현재 포트 선택
            cbSensorPort.SelectedItem = config.SensorPort;
            // If the saved port is not among the ports currently present, the combo box is left
            // with no selection.
            cbBoard4251Port.SelectedItem = config.Board4251Port;

            // 현재 전송속도 선택
            foreach (ComboBoxItem item in cbSensorBaudRate.Items)
            {
                // Baud items are matched by their displayed text against the stored number, so a
                // stored rate that has no item leaves nothing selected.
                if (item.Content.ToString() == config.SensorBaudRate.ToString())
                {
                    cbSensorBaudRate.SelectedItem = item;
                    break;
                }
            }

            foreach (ComboBoxItem item in cbBoard4251BaudRate.Items)
            {
                if (item.Content.ToString() == config.Board4251BaudRate.ToString())
                {
                    cbBoard4251BaudRate.SelectedItem = item;
                    break;
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var config = ConfigManager.Current;

            // An empty selection keeps the stored value instead of clearing it.
            if (cbSensorPort.SelectedItem != null)
                config.SensorPort = cbSensorPort.SelectedItem.ToString();

            if (cbBoard4251Port.SelectedItem != null)
                config.Board4251Port = cbBoard4251Port.SelectedItem.ToString();

            // Baud text that is not an integer is ignored, and the old rate is kept.
            if (cbSensorBaudRate.SelectedItem is ComboBoxItem sensorBaudItem && 
                int.TryParse(sensorBaudItem.Content.ToString(), out int sensorBaud))
            {
                config.SensorBaudRate = sensorBaud;
            }

            if (cbBoard4251BaudRate.SelectedItem is ComboBoxItem boardBaudItem && 
                int.TryParse(boardBaudItem.Content.ToString(), out int boardBaud))
            {
                config.Board4251BaudRate = boardBaud;
            }

            ConfigManager.Save();
            MessageBox.Show("통신 설정이 저장되었습니다.");
            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing without saving leaves ConfigManager.Current unchanged, because only the save
            // handler writes to it.
            Close();
        }
    }
}
