using System;
using System.Threading.Tasks;
using leak_test_project.Models;

namespace leak_test_project.Services
{
    public interface IIdSensorService : IDisposable
    {
        // 진행 상태 메시지
        event EventHandler<string> ProgressMessage;
        event EventHandler<string> ErrorMessage;
        event EventHandler<bool> ConnectionChanged;

        /// <summary>
        /// 센서 연결 시도 (Open Port)
        /// </summary>
        bool Connect();

        /// <summary>
        /// 연결 해제
        /// </summary>
        void Disconnect();

        /// <summary>
        /// ID 읽기 (비동기)
        /// </summary>
        /// <returns>성공 시 SensorIdData 객체, 실패 시 null</returns>
        Task<SensorIdData?> ReadSensorAsync();
    }
}
