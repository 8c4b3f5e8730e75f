/*
 * Holds the pass band from SpecLL to SpecUL and the serial settings for the tester port and the
 * 4251 board. Each setting's initial value applies to a new instance.
 */
namespace leak_test_project.Models
{
    /// <summary>
    /// config.xml에 저장되는 검사 규격 및 통신 설정
    /// </summary>
    public class AppConfig
    {
        public double SpecUL { get; set; } = 1.0;
        public double SpecLL { get; set; } = -1.0;

        public string SensorPort { get; set; } = "COM1";
        public int SensorBaudRate { get; set; } = 9600;

        public string Board4251Port { get; set; } = "COM2";
        public int Board4251BaudRate { get; set; } = 9600;
        /// <summary>
        /// Used as the board service's TimeoutMs, so it is in milliseconds.
        /// </summary>
        public int Board4251Timeout { get; set; } = 5000;
    }
}
