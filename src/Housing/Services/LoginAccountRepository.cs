/*
 * Decides whether an operator ID and password are accepted, combining a configured default
 * account, the offline preview switch and a SQL Server lookup. ExistsAsync checks them in that
 * order. It opens a connection only when the first two do not already accept and a connection
 * string is set.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Housing.Services
{
    public class LoginAccountRepository
    {
        private readonly DatabaseSettings _dbSettings;
        private readonly LoginSettings _loginSettings;

        public LoginAccountRepository(DatabaseSettings dbSettings, LoginSettings loginSettings)
        {
            _dbSettings = dbSettings;
            _loginSettings = loginSettings;
        }

        /// <summary>
        /// A blank connection string rejects the login rather than throwing, so the window reports
        /// it as a wrong ID or password.
        /// </summary>
        public async Task<bool> ExistsAsync(string operatorId, string password)
        {
            if (IsDefaultAccount(operatorId, password))
            {
                return true;
            }

            if (_loginSettings.OfflinePreview)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(_dbSettings.ConnectionString))
            {
                return false;
            }

            try
            {
                using (var conn = new SqlConnection(_dbSettings.ConnectionString))
                {
                    await conn.OpenAsync();

                    // A configured Procedure replaces the Users table query entirely; it receives
                    // the ID, password and ProcessName, with a missing ProcessName sent as an
                    // empty string.
                    if (!string.IsNullOrWhiteSpace(_loginSettings.Procedure))
                    {
                        using (var cmd = new SqlCommand(_loginSettings.Procedure, conn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@OperatorId", operatorId);
                            cmd.Parameters.AddWithValue("@Password", password);
                            cmd.Parameters.AddWithValue("@ProcessName", _loginSettings.ProcessName ?? string.Empty);
                            var result = await cmd.ExecuteScalarAsync();
                            // The scalar is accepted only when it parses as an integer above zero:
                            // 1 or "3" accepts, while 0, DBNull, null or "yes" rejects.
                            return result != null && result != DBNull.Value && int.TryParse(result.ToString(), out int val) && val > 0;
                        }
                    }

                    // Without a procedure, the login passes when the Users table holds at least
                    // one row with this exact ID and password pair.
                    using (var cmd = new SqlCommand("SELECT COUNT(*) FROM [Users] WHERE [OperatorId] = @Id AND [Password] = @Pw", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", operatorId);
                        cmd.Parameters.AddWithValue("@Pw", password);
                        var count = (int)await cmd.ExecuteScalarAsync();
                        return count > 0;
                    }
                }
            }
            catch (Exception)
            {
                // A database failure is not a wrong ID or password: the login window shows its cause.
                throw;
            }
        }

        private bool IsDefaultAccount(string operatorId, string password)
        {
            // The account comes from DefaultOperatorId and DefaultPassword in Database.ini; none when blank.
            return !string.IsNullOrEmpty(_loginSettings.DefaultOperatorId)
                && string.Equals(operatorId, _loginSettings.DefaultOperatorId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(password, _loginSettings.DefaultPassword, StringComparison.OrdinalIgnoreCase);
        }
    }
}
