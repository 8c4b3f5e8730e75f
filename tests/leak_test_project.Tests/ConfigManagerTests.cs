/*
 * Saves ConfigManager.Current, changes it in memory, loads it back, and checks both the values
 * read back and how often ConfigChanged fired.
 */
using System;
using leak_test_project.Utils;
using Xunit;

namespace leak_test_project.Tests
{
    public class ConfigManagerTests
    {
        [Fact]
        public void SaveThenLoadKeepsSpecAndPortsAndRaisesConfigChanged()
        {
            int changed = 0;
            EventHandler onChanged = (s, e) => changed++;
            ConfigManager.ConfigChanged += onChanged;
            try
            {
                var config = ConfigManager.Current;
                config.SpecUL = 2.5;
                config.SpecLL = -0.75;
                config.SensorPort = "COM7";
                config.SensorBaudRate = 19200;
                config.Board4251Port = "COM8";
                config.Board4251BaudRate = 115200;
                ConfigManager.Save();
                // Changed after the save so the assertions prove Load re-read the file rather than
                // keeping memory.
                config.SpecUL = 0;

                ConfigManager.Load();

                var loaded = ConfigManager.Current;
                // Save and Load together raise ConfigChanged exactly once.
                Assert.Equal(1, changed);
                Assert.Equal((2.5, -0.75), (loaded.SpecUL, loaded.SpecLL));
                Assert.Equal(("COM7", 19200, "COM8", 115200), (loaded.SensorPort, loaded.SensorBaudRate, loaded.Board4251Port, loaded.Board4251BaudRate));
            }
            finally
            {
                // ConfigChanged is static, so the handler is removed in finally; otherwise it
                // would outlive the test.
                ConfigManager.ConfigChanged -= onChanged;
            }
        }
    }
}
