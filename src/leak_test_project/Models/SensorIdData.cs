namespace leak_test_project.Models
{
    /// <summary>
    /// ID 센서에서 읽은 제품 정보
    /// </summary>
    public class SensorIdData
    {
        public string ID { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string Item { get; set; } = string.Empty;
    }
}
