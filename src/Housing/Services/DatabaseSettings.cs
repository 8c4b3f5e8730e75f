/*
 * Reads database connection details from a file of key=value lines and caches the result in static
 * fields keyed on the file path and its last write time. Load parses the file only when the path
 * or write time changes, under a lock so concurrent callers share one parse. ConnectionString then
 * either assembles a connection string from the four Db_ values or falls back to a raw
 * ConnectionString line.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace Housing.Services
{
    public class DatabaseSettings
    {
        /// <summary>
        /// Guards the three static cache fields; Load reads and writes them only inside this lock.
        /// </summary>
        private static readonly object _dbLock = new object();
        private string _rawConnectionString = string.Empty;

        public string ConnectionString
        {
            get
            {
                // The four Db_ values win only when all are non-blank: Db_Server=srv, Db_Name=lab,
                // Db_User=op and Db_Password=pw yield "Server=srv;Database=lab;User
                // Id=op;Password=pw;", while leaving any one blank returns the raw
                // ConnectionString line instead.
                if (!string.IsNullOrWhiteSpace(Db_Server) && !string.IsNullOrWhiteSpace(Db_Name) && !string.IsNullOrWhiteSpace(Db_User) && !string.IsNullOrWhiteSpace(Db_Password))
                {
                    return $"Server={Db_Server};Database={Db_Name};User Id={Db_User};Password={Db_Password};";
                }
                return _rawConnectionString;
            }
            set
            {
                _rawConnectionString = value;
            }
        }

        private static DatabaseSettings? _cachedSettings;
        private static DateTime _lastWriteTime;
        private static string? _cachedPath;

        public static DatabaseSettings Load(string path)
        {
            lock (_dbLock)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        DateTime currentWriteTime = File.GetLastWriteTime(path);
                        // The same instance is returned to every caller until the path or the
                        // file's write time changes.
                        if (_cachedSettings != null && _cachedPath == path && _lastWriteTime == currentWriteTime)
                        {
                            return _cachedSettings;
                        }

                        var settings = new DatabaseSettings();
                        string[] lines = File.ReadAllLines(path);
                        foreach (var line in lines)
                        {
                            var trimmedLine = line.Trim();
                            // Lines starting with ; or # are comments; blank lines and unknown
                            // keys fall through every branch and are ignored.
                            if (trimmedLine.StartsWith(";") || trimmedLine.StartsWith("#"))
                            {
                                continue;
                            }

                            // Keys match by case-insensitive prefix and the split is on the first
                            // '=' only, so ConnectionString=Server=a;Database=b keeps
                            // "Server=a;Database=b" whole; a later line with the same key
                            // overwrites an earlier one.
                            if (trimmedLine.StartsWith("ConnectionString", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.ConnectionString = parts[1].Trim();
                                }
                            }
                            else if (trimmedLine.StartsWith("Db_Server", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.Db_Server = parts[1].Trim();
                                }
                            }
                            else if (trimmedLine.StartsWith("Db_Name", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.Db_Name = parts[1].Trim();
                                }
                            }
                            else if (trimmedLine.StartsWith("Db_User", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.Db_User = parts[1].Trim();
                                }
                            }
                            else if (trimmedLine.StartsWith("Db_Password", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.Db_Password = parts[1].Trim();
                                }
                            }
                        }

                        // The cache is replaced only after a complete parse.
                        _cachedSettings = settings;
                        _lastWriteTime = currentWriteTime;
                        _cachedPath = path;

                        return settings;
                    }
                }
                catch (Exception)
                {
                    // Ignore errors
                }

                // A missing or unreadable file yields the last cached settings, whichever path
                // they came from, or an empty instance when nothing was ever loaded.
                return _cachedSettings ?? new DatabaseSettings();
            }
        }

        public string Db_Server { get; set; } = string.Empty;
        public string Db_Name { get; set; } = string.Empty;
        public string Db_User { get; set; } = string.Empty;
        public string Db_Password { get; set; } = string.Empty;
    }
}
