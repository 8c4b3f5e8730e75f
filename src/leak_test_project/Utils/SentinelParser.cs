using System;
using System.Globalization;
using System.Text.RegularExpressions;
using leak_test_project.Models;

namespace leak_test_project.Utils
{
    /// <summary>
    /// Provides parsing of SENTINEL-1 Liquid Leak Tester Check data.
    /// Follows the 7-char address + type code format (e.g. SR01297 M +0.001 mL).
    /// </summary>
    public static class SentinelParser
    {
        /// <summary>
        /// Regex to extract pressure/vacuum/measured values from body data.
        /// Example matches: "AD +0.1000 kPa", "SL 100.0 kPa", "MV -0.1000 kPa"
        /// </summary>
        private static readonly Regex BodyValueRegex = new Regex(
            @"(?<id>[A-Z]{2})\s+(?<value>[-+]?\d+\.?\d*)\s+(?<unit>\w+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Extracts the body data from the raw line.
        /// A line of 7-char address + type code + body yields the body and the type code;
        /// otherwise the type code is inferred (R: tab-delimited result, S: value data, M: other).
        /// </summary>
        public static string ExtractBody(string input, out char typeCode)
        {
            typeCode = '\0';
            if (string.IsNullOrWhiteSpace(input)) return input;

            // 7-char address, type code, then body
            if (input.Length >= 8)
            {
                Match match = Regex.Match(input.TrimStart(), @"^.{7}[\s\t]+([a-zA-Z])[\s\t]+(.*)$", RegexOptions.Singleline);
                if (match.Success)
                {
                    typeCode = char.ToUpper(match.Groups[1].Value[0]);
                    return match.Groups[2].Value.Trim();
                }
            }

            // Fallback (R mode, direct value, etc.)
            string[] tabParts = input.Split('\t');
            if (tabParts.Length > 7) { typeCode = 'R'; return input.Trim(); }

            if (tabParts.Length > 2)
            {
                string thirdPart = tabParts[2];
                while (thirdPart.IndexOf("  ") >= 0) thirdPart = thirdPart.Replace("  ", " ");

                if (thirdPart.Trim().Split(' ').Length >= 4) { typeCode = 'R'; return input.Trim(); }
            }

            if (BodyValueRegex.IsMatch(input)) { typeCode = 'S'; return input.Trim(); }

            typeCode = 'M';
            return input.Trim();
        }

        /// <summary>
        /// Parses S (Streaming) mode running data, extracting the measured value and unit from the body.
        /// </summary>
        public static ParsedData ParseStreamingValue(string input)
        {
            var parsed = new ParsedData { RawData = input };
            string body = ExtractBody(input, out char typeCode);

            Match match = BodyValueRegex.Match(body);
            if (match.Success)
            {
                double val = double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture);
                parsed.MeasuredValue = val;
                parsed.MeasuredValueString = val.ToString("F4", CultureInfo.InvariantCulture);
                parsed.Unit = match.Groups["unit"].Value;
            }

            return parsed;
        }

        /// <summary>
        /// Parses the final result / summary message sent at end of test or triggered result blocks.
        /// Extracts values from both tab-delimited R-mode and space-delimited results.
        /// </summary>
        public static ParsedData ParseFinalResult(string input)
        {
            var parsed = new ParsedData { RawData = input };

            try
            {
                string body = ExtractBody(input, out char typeCode);
                string[] parts = body.Split('\t');

                // Check if tab-delimited R-mode response format
                if (parts.Length >= 8)
                {
                    // Extract fields dynamically from tab-delimited fields
                    parsed.ChannelNo = parts[0].Trim();
                    parsed.ProgramNo = parts[2].Trim();
                    parsed.TestTime = parts[4].Trim();
                    parsed.TestDate = parts[5].Trim();
                    parsed.UniqueId = parts[6].Trim();
                    parsed.SerialNo = parsed.UniqueId.Length > 5
                        ? parsed.UniqueId.Substring(parsed.UniqueId.Length - 5)
                        : parsed.UniqueId;

                    // Map sensor judgment codes
                    string sensorCode = parts[7].Trim();
                    parsed.Judgment = sensorCode == "A" ? "OK" : "NG";
                    parsed.SensorJudgment = sensorCode;

                    // Search remaining parts for the identifier (e.g. "SE +0.1000 kPa")
                    for (int i = 9; i < parts.Length; i++)
                    {
                        Match match = BodyValueRegex.Match(parts[i]);
                        if (match.Success)
                        {
                            double val = double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture);
                            parsed.MeasuredValue = val;
                            parsed.MeasuredValueString = val.ToString("F4", CultureInfo.InvariantCulture);
                            parsed.Unit = match.Groups["unit"].Value;
                            break;
                        }
                    }
                }
                else
                {
                    // Space-delimited result: judgment in the 2nd field, value in the 4th, unit in the 5th
                    string targetPart = parts.Length > 2 ? parts[2] : parts[parts.Length - 1];
                    while (targetPart.IndexOf("  ") >= 0) targetPart = targetPart.Replace("  ", " ");

                    targetPart = targetPart.Trim();
                    string[] spaceParts = targetPart.Split(' ');

                    if (spaceParts.Length >= 4)
                    {
                        parsed.SensorJudgment = spaceParts[1];
                        parsed.Judgment = (parsed.SensorJudgment == "P" || parsed.SensorJudgment == "A") ? "OK" : "NG";

                        if (double.TryParse(spaceParts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
                        {
                            parsed.MeasuredValue = val;
                            parsed.MeasuredValueString = val.ToString("F4", CultureInfo.InvariantCulture);
                        }

                        if (spaceParts.Length > 4)
                        {
                            parsed.Unit = spaceParts[4];
                        }
                    }
                    else
                    {
                        parsed.SensorJudgment = "F";
                        parsed.Judgment = "NG";
                        parsed.MeasuredValue = -999.9;
                        parsed.MeasuredValueString = "-999.9000";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[C28 Parse Error] " + ex.Message);
            }

            return parsed;
        }

        /// <summary>
        /// Evaluate if measured leak value falls within specified limits
        /// </summary>
        public static string EvaluateJudgment(double value, double ul, double ll)
        {
            if (value >= ll && value <= ul)
                return "OK";
            else
                return "NG";
        }
    }
}
