/*
 * Reads login switches from the same key=value file format as DatabaseSettings, with its own
 * static cache keyed on path and last write time under a lock. The result tells callers whether to
 * skip the database check (OfflinePreview) and which stored procedure and process name to use for
 * it. It also gives the default ID and password that LoginAccountRepository accepts before any
 * database lookup.
 */
using System;
using System.IO;

namespace Housing.Services
{
    public class LoginSettings
    {
        private static readonly object _loginLock = new object();
        private static LoginSettings? _cachedSettings;
        private static DateTime _lastWriteTime;
        private static string? _cachedPath;

        public static LoginSettings Load(string path)
        {
            lock (_loginLock)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        DateTime currentWriteTime = File.GetLastWriteTime(path);
                        // An unchanged file at the same path returns the same instance to every
                        // caller without rereading.
                        if (_cachedSettings != null && _cachedPath == path && _lastWriteTime == currentWriteTime)
                        {
                            return _cachedSettings;
                        }

                        var settings = new LoginSettings();
                        string[] lines = File.ReadAllLines(path);
                        foreach (var line in lines)
                        {
                            var trimmedLine = line.Trim();
                            // Keys match by case-insensitive prefix on the trimmed line and split
                            // on the first '=', so a value may itself contain '='; lines matching
                            // no key, including ; or # comments, are ignored.
                            if (trimmedLine.StartsWith("OfflinePreview", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    // Accepts true or false in any case, or an integer:
                                    // OfflinePreview=True or =1 turns it on, =0 turns it off, =2
                                    // also turns it on, and =yes leaves the previous value.
                                    if (bool.TryParse(parts[1].Trim(), out bool val))
                                    {
                                        settings.OfflinePreview = val;
                                    }
                                    else if (int.TryParse(parts[1].Trim(), out int intVal))
                                    {
                                        settings.OfflinePreview = intVal != 0;
                                    }
                                }
                            }
                            else if (trimmedLine.StartsWith("Procedure", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.Procedure = parts[1].Trim();
                                }
                            }
                            else if (trimmedLine.StartsWith("ProcessName", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.ProcessName = parts[1].Trim();
                                }
                            }
                            else if (trimmedLine.StartsWith("DefaultOperatorId", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.DefaultOperatorId = parts[1].Trim();
                                }
                            }
                            else if (trimmedLine.StartsWith("DefaultPassword", StringComparison.OrdinalIgnoreCase))
                            {
                                var parts = trimmedLine.Split(new[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    settings.DefaultPassword = parts[1].Trim();
                                }
                            }
                        }

                        // The cache is replaced only after the whole file has been parsed.
                        _cachedSettings = settings;
                        _lastWriteTime = currentWriteTime;
                        _cachedPath = path;

                        return settings;
                    }
                }
                catch (Exception)
                {
                    // Ignore exceptions
                }

                // A missing or unreadable file gives the last cached settings, whichever path they
                // came from, or defaults: preview off and every string empty, which disables the
                // default account.
                return _cachedSettings ?? new LoginSettings();
            }
        }

        /// <summary>
        /// Each default stands when its key is absent or, for OfflinePreview, unparsable.
        /// </summary>
        public bool OfflinePreview { get; set; } = false;
        public string Procedure { get; set; } = string.Empty;
        public string ProcessName { get; set; } = string.Empty;
        public string DefaultOperatorId { get; set; } = string.Empty;
        public string DefaultPassword { get; set; } = string.Empty;
    }
}
