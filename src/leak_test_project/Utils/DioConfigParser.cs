/*
 * Reads and writes an INI-style file that describes one digital I/O board: a maker name, the board
 * type and number, and the input and output pins with their names and descriptions. Load walks the
 * file line by line and tracks the current bracketed section. It routes each key=value pair either
 * to the scalar properties or to ParsePointEntry, which builds the pin lists. Save writes the same
 * sections back. LoadDefault chooses which file to read, or builds a default pin set and writes it
 * when no file exists. The file also holds a dialog service that shows WPF message boxes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using leak_test_project.Models;

namespace leak_test_project.Utils
{
    public class DioConfigParser
    {
        public string CompanyName { get; set; } = "ADLink";
        public string BoardType { get; set; } = "PCI_7432";
        public int BoardNumber { get; set; } = 0;

        public List<DioPoint> InputPoints { get; private set; } = new List<DioPoint>();
        public List<DioPoint> OutputPoints { get; private set; } = new List<DioPoint>();

        /// <summary>
        /// Returns false when the file is missing or any exception occurs, and true otherwise, even
        /// when no known section was found. The pin lists are cleared first, but CompanyName,
        /// BoardType and BoardNumber keep their earlier values unless the file sets them.
        /// </summary>
        public bool Load(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            try
            {
                var lines = File.ReadAllLines(filePath);
                string currentSection = "";

                InputPoints.Clear();
                OutputPoints.Clear();

                foreach (var line in lines)
                {
                    // Everything from the first // or ; is dropped, so "0=LEFT_START,1,Start ;
                    // note" becomes "0=LEFT_START,1,Start". A description that contains either
                    // marker is cut at that point.
                    var trimmed = line.Split(new[] { "//", ";" }, StringSplitOptions.None)[0].Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;

                    if (trimmed.StartsWith("[") && trimmed.Contains("]"))
                    {
                        // Section names are upper-cased, so [board_1_in] matches BOARD_1_IN, but
                        // the keys below are still compared case-sensitively.
                        currentSection = trimmed.Substring(1, trimmed.IndexOf(']') - 1).ToUpper();
                        continue;
                    }

                    var eqIdx = trimmed.IndexOf('=');
                    if (eqIdx < 0) continue;

                    var key = trimmed.Substring(0, eqIdx).Trim();
                    // Trailing commas are removed, so "3=PC_ON,1," splits into just two parts and
                    // yields an empty description.
                    var val = trimmed.Substring(eqIdx + 1).Trim().TrimEnd(',');

                    // Lines in any other section, and unknown keys in these sections, are skipped
                    // without error.
                    switch (currentSection)
                    {
                        case "DIO":
                            if (key == "CompanyName") CompanyName = val;
                            break;
                        case "BOARD_1":
                            if (key == "BoardType") BoardType = val;
                            if (key == "BoardNumber" && int.TryParse(val, out int num)) BoardNumber = num;
                            break;
                        case "BOARD_1_IN":
                            ParsePointEntry(key, val, true);
                            break;
                        case "BOARD_1_OUT":
                            ParsePointEntry(key, val, false);
                            break;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The key is the pin number, and the value is name,level,description. The level field is
        /// passed over and not stored.
        /// </summary>
        private void ParsePointEntry(string index, string value, bool isInput)
        {
            // At most three parts, so a description keeps its commas.
            var parts = value.Split(new[] { ',' }, 3);
            // For "LEFT_START,1,start, left side" the parts are LEFT_START, 1 and "start, left
            // side", which give the name and the description.
            var point = new DioPoint
            {
                Name = parts[0].Trim(),
                Description = parts.Length > 2 ? parts[2].Trim() : "",
                IsInput = isInput
            };

            // A non-numeric key leaves BitIndex at the value DioPoint starts with, and the point
            // is still added.
            if (int.TryParse(index, out int bitIdx))
            {
                point.BitIndex = bitIdx;
            }

            if (isInput) InputPoints.Add(point);
            else OutputPoints.Add(point);
        }

        /// <summary>
        /// Creates the target folder when needed. Unlike Load, it has no try/catch, so I/O errors
        /// reach the caller.
        /// </summary>
        public void Save(string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (var writer = new StreamWriter(filePath))
            {
                writer.WriteLine("; =====================================================================");
                writer.WriteLine("; 하드웨어 디지털 입출력 설정 파일 (DioConfig.ini)");
                writer.WriteLine("; =====================================================================");
                writer.WriteLine();
                writer.WriteLine("[DIO]");
                writer.WriteLine($"CompanyName={CompanyName}      ; 입출력 보드 제조사명 (예: ADLink)");
                // BoardCnt and LogEnabled are written as fixed text, and Load never reads them
                // back.
                writer.WriteLine($"BoardCnt=1              ; 설치된 총 입출력 보드 개수");
                writer.WriteLine("LogEnabled=False        ; DIO 동작 로그 기록 여부 (True / False)");
                writer.WriteLine();
                writer.WriteLine("[BOARD_1]");
                writer.WriteLine($"BoardType={BoardType}      ; ADLINK DIO 보드 하드웨어 모델명");
                writer.WriteLine($"BoardNumber={BoardNumber}           ; 시스템 내 보드 식별 번호 (기본 0)");
                // The port counts come from the list sizes, so they match the pin lines written
                // below.
                writer.WriteLine($"InPortCnt={InputPoints.Count}             ; 입력에 사용할 접점 포트 개수");
                writer.WriteLine($"OutPortCnt={OutputPoints.Count}             ; 출력에 사용할 접점 포트 개수");
                writer.WriteLine();
                
                writer.WriteLine("[BOARD_1_IN]");
                writer.WriteLine("; [핀 번호]=[기능 이름],[신호 레벨],[설명]");
                for (int i = 0; i < InputPoints.Count; i++)
                {
                    // A negative BitIndex is replaced by the list position, and the level column
                    // is always written as 1.
                    writer.WriteLine($"{(InputPoints[i].BitIndex < 0 ? i : InputPoints[i].BitIndex)}={InputPoints[i].Name},1,{InputPoints[i].Description}");
                }
                writer.WriteLine();
                
                writer.WriteLine("[BOARD_1_OUT]");
                writer.WriteLine("; [핀 번호]=[기능 이름],[신호 레벨],[설명]");
                for (int i = 0; i < OutputPoints.Count; i++)
                {
                    writer.WriteLine($"{(OutputPoints[i].BitIndex < 0 ? i : OutputPoints[i].BitIndex)}={OutputPoints[i].Name},1,{OutputPoints[i].Description}");
                }
            }
        }

        /// <summary>
        /// Prefers the file under Settings beside the executable, then a fixed second path. The
        /// result of Load is ignored, so a file that fails to parse gives a parser with empty or
        /// partial pin lists.
        /// </summary>
        public static DioConfigParser LoadDefault()
        {
            var parser = new DioConfigParser();
            var activeIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "DioConfig.ini");
            var fallbackIni = @"C:\Users\Operator\Desktop\LeakTester\Settings\DioConfig.ini";

            if (File.Exists(activeIni))
            {
                parser.Load(activeIni);
            }
            else if (File.Exists(fallbackIni))
            {
                parser.Load(fallbackIni);
            }
            else
            {
                parser.InputPoints.Add(new DioPoint { Name = "LEFT_START", Description = "좌측 시험 시작 신호" });
                parser.InputPoints.Add(new DioPoint { Name = "RIGHT_START", Description = "우측 시험 시작 신호" });
                parser.OutputPoints.Add(new DioPoint { Name = "LEFT_OK", Description = "좌측 합격 출력" });
                parser.OutputPoints.Add(new DioPoint { Name = "RIGHT_OK", Description = "우측 합격 출력" });
                parser.OutputPoints.Add(new DioPoint { Name = "PC_ON", Description = "PC 가동 신호" });
                parser.OutputPoints.Add(new DioPoint { Name = "LEFT_NG", Description = "좌측 불합격 출력" });
                parser.OutputPoints.Add(new DioPoint { Name = "RIGHT_NG", Description = "우측 불합격 출력" });
                // Only this branch writes a file. It always targets the Settings path and creates
                // that folder, so later runs take the first branch.
                parser.Save(activeIni);
            }

            return parser;
        }
    }

    /// <summary>
    /// Shows information or warning boxes with a single OK button. Both calls block until the user
    /// closes the box.
    /// </summary>
    public class DefaultDialogService : IDialogService
    {
        public void ShowMessage(string message, string title = "알림")
        {
            System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        public void ShowWarning(string message, string title = "경고")
        {
            System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
