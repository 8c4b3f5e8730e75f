using System;
using System.Collections.Generic;
using leak_test_project.Models;

namespace leak_test_project.Infrastructure
{
    public interface IDioBoard : IDisposable
    {
        /// <summary>
        /// 보드 초기화 및 설정(DIO0~31 등) 로드
        /// </summary>
        bool Initialize();

        /// <summary>
        /// 단일 입력 포인트 읽기 (Ini 이름 기반)
        /// </summary>
        bool ReadInput(string pointName);

        /// <summary>
        /// 단일 출력 포인트 쓰기 (Ini 이름 기반)
        /// </summary>
        void WriteOutput(string pointName, bool value);
        
        /// <summary>
        /// 현재 설정된 입력 포인트 목록 (UI 표시용)
        /// </summary>
        List<DioPoint> GetInputPoints();
        
        /// <summary>
        /// 현재 설정된 출력 포인트 목록 (UI 표시용)
        /// </summary>
        List<DioPoint> GetOutputPoints();

        /// <summary>
        /// 입력 변화 감지 전송 (외부 인터럽트용)
        /// </summary>
        event EventHandler<DioEventArgs>? InputChanged;
        
        /// <summary>
        /// 에러 발생 시 전송 (폴링 루프 등)
        /// </summary>
        event EventHandler<string>? ErrorOccurred;
    }
}
