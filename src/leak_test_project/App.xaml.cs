/*
 * Creates a default Database.ini in the program's base directory only when none exists, then opens
 * the main window. Any failure while checking or writing the file is swallowed, so startup always
 * reaches the window.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Housing.Login;

namespace leak_test_project
{
    public partial class App : Application
    {
        public static StartupLoginWindowResult? LoginResult { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // 프로그램 실행 권한 상주 위치에 Database.ini 생성 보장
                string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.ini");
                // An existing file is never overwritten, so edited settings survive restarts.
                if (!File.Exists(iniPath))
                {
                    // The database keys sit above any section header; Procedure, ProcessName, the
                    // default account and OfflinePreview fall under [Login].
                    string defaultIni = @"; =====================================================================
; Elranex Leak Test System - 데이터베이스 및 로그인 설정 파일 (Database.ini)
; =====================================================================

; [데이터베이스 접속 상세 설정]
; Db_Server  : 중앙 MSSQL 데이터베이스 서버의 IP 주소 또는 호스트명
; Db_Name    : 검사 데이터를 저장할 대상 데이터베이스 이름
; Db_User    : 데이터베이스 접속 계정 ID (예: sa)
; Db_Password: 데이터베이스 접속 계정의 비밀번호
Db_Server=192.168.0.20
Db_Name=NE1aW_PT_SENSOR
Db_User=sa
Db_Password=CHANGE_ME

[Login]
; Procedure: 로그인 검증에 사용할 DB 저장 프로시저명입니다. (공란일 경우 기본 테이블 조회 쿼리 작동)
Procedure=dbo.CheckOperator

; ProcessName: 로그인 검증 시 전달할 공정 이름입니다.
ProcessName=EOL

; DefaultOperatorId, DefaultPassword: DB 없이 로그인할 수 있는 기본 계정입니다. (공란일 경우 사용 안 함)
DefaultOperatorId=test
DefaultPassword=test

; OfflinePreview: 오프라인 모드 활성화 여부 (true = DB 연결 없이 로그인 통과, false = 실제 DB 인증)
OfflinePreview=false
";
                    // Encoding.UTF8 writes a byte-order mark and keeps the Korean comment lines
                    // intact.
                    File.WriteAllText(iniPath, defaultIni, Encoding.UTF8);
                }
            }
            catch (Exception) { }

            // Runs whether or not the file was written, because the empty catch lets startup go
            // on.
            MainWindow mainWindow = new MainWindow();
            this.MainWindow = mainWindow;
            mainWindow.Show();
        }
    }
}
