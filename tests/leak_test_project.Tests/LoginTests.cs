/*
 * Checks that DatabaseSettings and LoginSettings read the same ini. It also covers how
 * LoginAccountRepository decides without a database server, and how LoginHistoryStore keeps,
 * orders and forgets recent values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Housing.Services;
using Xunit;

namespace leak_test_project.Tests
{
    public class LoginTests
    {
        // The Database.ini text that App.OnStartup writes, with its server pointed at this machine.
        private const string AppIni = @"; [데이터베이스 접속 상세 설정]
; Db_Server  : 중앙 MSSQL 데이터베이스 서버의 IP 주소 또는 호스트명
Db_Server=127.0.0.1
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

        /// <summary>
        /// Each call writes a new file under a random name, so tests never share one.
        /// </summary>
        private static string TempFile(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SettingsAreReadFromTheIniThatAppWrites()
        {
            string path = TempFile(AppIni);

            var db = DatabaseSettings.Load(path);
            var login = LoginSettings.Load(path);

            // The connection string joins the four Db_ keys as Server, Database, User Id and
            // Password.
            Assert.Equal("Server=127.0.0.1;Database=NE1aW_PT_SENSOR;User Id=sa;Password=CHANGE_ME;", db.ConnectionString);
            // OfflinePreview=false is read as the boolean false.
            Assert.Equal(("dbo.CheckOperator", "EOL", false), (login.Procedure, login.ProcessName, login.OfflinePreview));

            // DatabaseSettings hands its last file to a path that is missing: leave it one with no
            // server, so that other tests' missing Database.ini still means no database.
            DatabaseSettings.Load(TempFile("[Login]"));
        }

        [Fact]
        public async Task AccountsAreCheckedWithoutAServer()
        {
            // A default DatabaseSettings names no server, so only the ini's default account or
            // offline mode can pass.
            var noServer = new DatabaseSettings();
            var online = new LoginAccountRepository(noServer, LoginSettings.Load(TempFile(AppIni)));
            var offline = new LoginAccountRepository(noServer, new LoginSettings { OfflinePreview = true });

            // The default account's ID matches regardless of case.
            Assert.True(await online.ExistsAsync("TEST", "test"));
            Assert.True(await offline.ExistsAsync("anyone", "pw"));
            // Online with no server, any other account fails.
            Assert.False(await online.ExistsAsync("anyone", "pw"));
        }

        [Fact]
        public async Task NoAccountPassesWhenTheIniNamesNoDefaultAccountOrOfflineMode()
        {
            // With no default account and no offline setting, nothing can pass.
            var settings = LoginSettings.Load(TempFile("[Login]\nProcedure=dbo.CheckOperator\n"));
            var repository = new LoginAccountRepository(new DatabaseSettings(), settings);

            Assert.False(await repository.ExistsAsync("test", "test"));
            Assert.False(await repository.ExistsAsync("anyone", "pw"));
        }

        [Fact]
        public void HistoryKeepsFiveNewestValuesOnceWhateverTheirCase()
        {
            // A new directory, so Load starts with no history.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "LoginHistory.xml");
            var store = LoginHistoryStore.Load(path);
            foreach (string value in new[] { "a", "b", "c", "d", "e", "f", "C" })
            {
                // Newest first with at most five values per key. After a to f the list is
                // f,e,d,c,b, and a is dropped. C then replaces c in its new case at the front.
                store.Remember("Operator", value);
            }
            Assert.Equal(new[] { "C", "f", "e", "d", "b" }, store.GetValues("Operator"));

            // Forget matches case-insensitively and returns true when it removed a value.
            Assert.True(store.Forget("Operator", "F"));
            store.Save();

            // The saved order survives a reload, and the key lookup ignores case.
            Assert.Equal(new[] { "C", "e", "d", "b" }, LoginHistoryStore.Load(path).GetValues("operator"));
        }
    }
}
