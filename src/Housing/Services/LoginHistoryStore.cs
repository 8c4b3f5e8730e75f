/*
 * Keeps short per-field lists of recently entered values and persists them as XML. The store is
 * created through Load, which reads the file once. Remember and Forget change only the in-memory
 * lists, and nothing reaches disk until Save rewrites the whole file. Field names are matched
 * ignoring case, and the serialized shape is <LoginHistory><Category
 * Name="Maker"><Value>…</Value></Category></LoginHistory>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Housing.Services
{
    [XmlRoot("LoginHistory")]
    public class LoginHistoryData
    {
        [XmlElement("Category")]
        public List<HistoryCategory> Categories { get; set; } = new List<HistoryCategory>();
    }

    public class HistoryCategory
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlElement("Value")]
        public List<string> Values { get; set; } = new List<string>();
    }

    public class LoginHistoryStore
    {
        private readonly string _filePath;
        private readonly Dictionary<string, List<string>> _history = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private LoginHistoryStore(string filePath)
        {
            _filePath = filePath;
        }

        public static LoginHistoryStore Load(string path)
        {
            var store = new LoginHistoryStore(path);
            store.LoadFromFile();
            return store;
        }

        /// <summary>
        /// Returns a copy, so callers can change the list without touching the store; an unknown
        /// field gives an empty list.
        /// </summary>
        public List<string> GetValues(string fieldName)
        {
            if (_history.TryGetValue(fieldName, out var values))
            {
                return new List<string>(values);
            }

            return new List<string>();
        }

        /// <summary>
        /// Keeps each list newest first, without case-insensitive duplicates and at most five long:
        /// with [B, A, C], remembering "a" gives [a, B, C], and a sixth distinct value drops the
        /// oldest.
        /// </summary>
        public void Remember(string fieldName, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            value = value.Trim();
            if (!_history.TryGetValue(fieldName, out var values))
            {
                values = new List<string>();
                _history[fieldName] = values;
            }

            values.RemoveAll(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
            values.Insert(0, value);
            if (values.Count > 5)
            {
                values.RemoveRange(5, values.Count - 5);
            }
        }

        /// <summary>
        /// Returns true only when at least one entry was removed, so the caller knows whether a
        /// Save is needed; blank values and unknown fields return false.
        /// </summary>
        public bool Forget(string fieldName, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            return _history.TryGetValue(fieldName, out var values)
                && values.RemoveAll(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public void Save()
        {
            try
            {
                string? dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var data = new LoginHistoryData();
                foreach (var kvp in _history)
                {
                    // The live lists are handed to the serializer, and StreamWriter then replaces
                    // the whole file with the current contents.
                    data.Categories.Add(new HistoryCategory { Name = kvp.Key, Values = kvp.Value });
                }

                var serializer = new XmlSerializer(typeof(LoginHistoryData));
                using (var writer = new StreamWriter(_filePath))
                {
                    serializer.Serialize(writer, data);
                }
            }
            catch (Exception)
            {
                // Ignore errors when saving history file
            }
        }

        private void LoadFromFile()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return;
                }

                var serializer = new XmlSerializer(typeof(LoginHistoryData));
                using (var reader = new StreamReader(_filePath))
                {
                    var data = (LoginHistoryData)serializer.Deserialize(reader);
                    if (data?.Categories != null)
                    {
                        // History is replaced only once a file has deserialized; entries are taken
                        // as written, so a hand-edited file may hold more than five values for a
                        // field until Remember next runs on it.
                        _history.Clear();
                        foreach (var category in data.Categories)
                        {
                            // Categories without a name are skipped, a repeated name keeps the
                            // last one read, and a missing value list becomes empty.
                            if (!string.IsNullOrEmpty(category.Name))
                            {
                                _history[category.Name] = category.Values ?? new List<string>();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore XML serialization, locking, or access errors
            }
        }
    }
}
