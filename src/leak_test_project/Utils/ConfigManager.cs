/*
 * Keeps one application-wide settings object that is loaded from an XML file beside the executable
 * and written back to it. The static constructor loads the file on first use, so Current is filled
 * before any caller reads it. A missing file is replaced by defaults, which are saved at once.
 * Save is the only place that raises ConfigChanged, so listeners hear about saved edits but not
 * about Load.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using leak_test_project.Models;

namespace leak_test_project.Utils
{
    public static class ConfigManager
    {
        public static event EventHandler? ConfigChanged;

        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.xml");
        public static AppConfig Current { get; private set; } = new AppConfig();

        static ConfigManager()
        {
            Load();
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var serializer = new XmlSerializer(typeof(AppConfig));
                    using (var stream = new FileStream(ConfigPath, FileMode.Open))
                    {
                        // Replaces the whole Current object, so code still holding the previous
                        // instance keeps its old values.
                        Current = (AppConfig)serializer.Deserialize(stream)!;
                    }
                }
                else
                {
                    Current = new AppConfig();
                    Save();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Config] Error loading config: {ex.Message}");
                // A read or parse failure falls back to defaults without writing them, so the
                // damaged file stays on disk.
                Current = new AppConfig();
            }
        }

        public static void Save()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(AppConfig));

                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "    ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace
                };

                var ns = new XmlSerializerNamespaces();
                // The empty prefix mapping stops the serializer from adding the default xsi and
                // xsd namespace declarations to the root element.
                ns.Add(string.Empty, string.Empty);

                using (var writer = XmlWriter.Create(ConfigPath, settings))
                {
                    serializer.Serialize(writer, Current, ns);
                }
                // Raised only after the file was written without an exception, and handlers run on
                // the thread that called Save.
                ConfigChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Config] Error saving config: {ex.Message}");
            }
        }
    }
}
