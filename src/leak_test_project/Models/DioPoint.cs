namespace leak_test_project.Models
{
    /// <summary>
    /// DioConfig.ini에 정의된 단일 DIO 접점
    /// </summary>
    public class DioPoint
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsInput { get; set; }

        /// <summary>
        /// 핀 번호. 0 미만이면 미지정이며 RealDioBoard.Initialize에서 순서대로 할당됩니다.
        /// </summary>
        public int BitIndex { get; set; } = -1;

        public bool Value { get; set; }
    }
}
