namespace leak_test_project.Utils
{
    /// <summary>
    /// Provides CRC-8 calculation for SENTINEL-1 protocol frames.
    /// The CRC is the 2-digit ASCII hex value of the XOR of all data characters.
    /// </summary>
    public static class SentinelCrc8
    {
        /// <summary>
        /// Calculates CRC-8 formatted as 2-digit uppercase hexadecimal string (e.g. "A4")
        /// by XOR-ing the byte values of all characters.
        /// </summary>
        public static string CalculateHex(string data)
        {
            byte crc = 0;
            foreach (char c in data)
            {
                crc ^= (byte)c;
            }
            return crc.ToString("X2");
        }
    }
}
