/*
 * Checks three things. LogParser searches the daily CSV logs that FileLogger writes, with its
 * filters. CsvExporter quotes fields. EolDatabaseService declines to save when it has no reachable
 * server or no data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using leak_test_project.Models;
using leak_test_project.Services;
using leak_test_project.Utils;
using Xunit;

namespace leak_test_project.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Builds a row whose serial fills both IcSn and PcbBarcode, with a spec of ±1.00 and a
        /// time of today plus the given hour.
        /// </summary>
        private static InspectData Row(string serial, string judgment, string op, string lot, string model, int hour)
        {
            return new InspectData
            {
                IcSn = serial, PcbBarcode = serial, Operator = op, LotNo = lot, Model = model, Channel = "LEFT",
                SpecUL = "1.00", SpecLL = "-1.00", MeasuredValue = "0.1000", Judgment = judgment,
                ProductionDate = DateTime.Today.AddHours(hour)
            };
        }

        [Fact]
        public void SearchReadsTheCsvFilesFilteredAndKeepsTheNewestRowOfASerial()
        {
            // A random tag keeps this run's serials, lot and model apart from rows earlier runs
            // left in the same daily log.
            string tag = Guid.NewGuid().ToString("N")[..8];
            string first = "S1" + tag, second = "S2" + tag, legacy = "OLD" + tag, model = "M" + tag;
            FileLogger.LogInspectData(Row(first, "OK", "opA", "LOTA" + tag, model, 8));
            // Same serial an hour later with NG: the search keeps only the newest row per serial,
            // so NG is expected.
            FileLogger.LogInspectData(Row(first, "NG", "opA", "LOTA" + tag, model, 9));
            FileLogger.LogInspectData(Row(second, "OK", "opB" + tag, "LOTB", model, 7));
            var oldDay = new DateTime(2020, 1, 15);
            // A log in an older eight-column layout, on a day far from today.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Logs", "2020-01-15.csv"),
                "date,time,id,ch,ul,ll,value,result\n2020-01-15,10:00:00," + legacy + ",RIGHT,1.00,-1.00,0.2000,OK\n");
            DateTime today = DateTime.Today;

            var byModel = LogParser.ParseLogs(today, today, modelFilter: model);
            // Sorted because the search promises no row order.
            Assert.Equal(new[] { first + ":NG", second + ":OK" }, byModel.Select(r => r.IcSn + ":" + r.Judgment).OrderBy(s => s));
            // The positional argument after the range filters by judgment.
            Assert.Equal(new[] { first }, LogParser.ParseLogs(today, today, "NG", modelFilter: model).Select(r => r.IcSn));
            Assert.Equal(new[] { second }, LogParser.ParseLogs(today, today, serialFilter: second).Select(r => r.IcSn));
            Assert.Equal(new[] { second }, LogParser.ParseLogs(today, today, opFilter: "opB" + tag).Select(r => r.IcSn));
            Assert.Equal(new[] { first }, LogParser.ParseLogs(today, today, lotFilter: "LOTA" + tag).Select(r => r.IcSn));

            // The old file lies outside today's range, so today's search never reads it.
            Assert.Empty(LogParser.ParseLogs(today, today, serialFilter: legacy));
            var old = Assert.Single(LogParser.ParseLogs(oldDay.AddDays(-1), oldDay.AddDays(1), serialFilter: legacy));
            // The 10:00:00 time column is combined with the file's day for ProductionDate.
            Assert.Equal(("RIGHT", "0.2000", "OK", oldDay.AddHours(10)), (old.Channel, old.MeasuredValue, old.Judgment, old.ProductionDate));
        }

        [Fact]
        public void CsvExportWritesMemberNamesAndEscapesCommasAndQuotes()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            var rows = new List<InspectData> { new InspectData { IcSn = "ID1", Model = "A,B \"x\"" } };

            Assert.True(CsvExporter.ExportToCsv(rows, path));

            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            // The header is InspectData's property names in declaration order.
            Assert.StartsWith("InspectDate,InspectTime,Channel,ProductId,IcSn,", lines[0]);
            Assert.Contains(",ID1,", lines[1]);
            // A field with a comma or quotes is wrapped in quotes with inner quotes doubled, so
            // A,B "x" becomes "A,B ""x""".
            Assert.Contains(",\"A,B \"\"x\"\"\",", lines[1]);
        }

        [Fact]
        public async Task EolRecordIsNotSavedWithoutAServerOrData()
        {
            // With a one-second connect timeout and no server answering, the save must return
            // false rather than throw.
            var service = new EolDatabaseService("Server=127.0.0.1;Database=EOL;User Id=u;Password=p;Connect Timeout=1");

            Assert.False(await service.SaveEolDataAsync(Row("S", "OK", "op", "lot", "m", 8), LeakStation.Login));
            Assert.False(await service.SaveEolDataAsync(null, LeakStation.Login));
        }
    }
}
