/*
 * Runs MigrateTask.exe on a freshly built sample installation, then checks the CSV and log files
 * it writes, the tagged lines it prints and the result table it leaves in shared memory. Each task
 * goes to the worker through WorkerRun in one of two ways. One is standard-input lines, using Run
 * with an empty argument and AsLines. The other is a shared-memory block whose name becomes the
 * argument, using RunWithBlock. Every test uses its own source and export folders, so runs share
 * no files. Parameter keys carry their own ":" or "=", because AsLines joins key and value with
 * nothing between them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using PublicUtil;
using Xunit;

namespace Tests
{
    /// <summary>MigrateTask.exe's exports on the sample installation, started as DbMigrate starts it.</summary>
    public class WorkerExportTests
    {
        private static readonly string Ymd1 = Sample.Ymd1, Ymd2 = Sample.Ymd2;

        /// <summary>
        /// Backslashes become forward slashes, so "sysdb\\DEVICE.csv" and "sysdb/DEVICE.csv" read
        /// the same file under the export root.
        /// </summary>
        private static string Csv(string export, string relative)
        {
            return File.ReadAllText(Path.Combine(export, relative.Replace('\\', '/')));
        }

        [Fact]
        public void SysdbExportOverStandardInputMapsIDs()
        {
            // The export root ends in "/" because later paths are built by plain concatenation, as
            // in export + "sysdb".
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            // Parameters without an SNMP version, with the trap's authentication and privacy.
            Sample.Sql(source + "/sysdb.mdb", "DELETE FROM sys_para WHERE para_name = 'SNMP_VER'; INSERT INTO sys_para VALUES ('TAUTHEN', 'MD5'), ('TPRIVACY', 'AES');");
            string book;
            // The code book's path comes back in book. The using scope stays open until every
            // check is done, and the worker receives the path as CODE_BOOK.
            using (Sample.CodeBook(source, out book))
            {
                // The empty quoted argument names no shared-memory block, so the parameters go
                // over standard input; the two empty lines from AsLines end the block.
                WorkerRun run = WorkerRun.Run("\"\"", WorkerRun.AsLines(WorkerRun.Task("CONVERT_SYSDB", source, export, book)));
                Assert.Equal("Success", run.Value("SUCCESS"));
                // A standalone system export reports the date 2100-01-01 rather than a data day;
                // on failure the same date is followed by ",false".
                Assert.Equal("2100-01-01", run.Value("-_-SYSDBDONE"));
                string[] expected = { "SYSTEMPARAMETER", "HISTORYPWD", "DATACENTER", "BUILDING", "FLOOR", "ROOM", "INSTALL_TOPO", "DEVICE", "BANK",
                    "LINE", "PORT", "SENSOR", "DOORSENSOR", "SMTP", "DEVICEDEFINE", "RACK", "IDMAC", "DATAGROUP", "GROUPDETAIL", "SYSUSER", "USERDEVICEMAP", "USERGROUPMAP" };
                List<string> files = Directory.GetFiles(export + "sysdb").Select(f => Path.GetFileNameWithoutExtension(f)).ToList();
                // Except only checks that every expected table produced a file; extra files do not
                // fail the test.
                Assert.Empty(expected.Except(files));
                // Device 40000 is above the kept range and becomes 2; its bank (serial 1) is 1 << 16 | 2.
                Assert.StartsWith("1,\"PDU \"\"A\"\"\",", Csv(export, "sysdb/DEVICE.csv"));
                // The second row follows a real CR LF, which shows that LINE_FEED "\\r\\n" is
                // turned into control characters.
                Assert.Contains("\r\n2,\"PDU B\",", Csv(export, "sysdb/DEVICE.csv"));
                // 1 << 16 is 65536, and adding device 2 gives 65538.
                Assert.Contains("65538,", Csv(export, "sysdb/BANK.csv"));
                Assert.Contains("2,\"00-10-74-00-00-02\"", Csv(export, "sysdb/IDMAC.csv"));
                string parameters = Csv(export, "sysdb/SYSTEMPARAMETER.csv");
                // TAUTHEN 'MD5' inserted above is expected as "1", and TPRIVACY 'AES' as "2".
                Assert.Contains("\"EventSNMPAuthProt\",\"1\"", parameters);
                Assert.Contains("\"EventSNMPPrivProt\",\"2\"", parameters);
                // SNMP_VER was deleted from sys_para, so no agent-version row may appear.
                Assert.DoesNotContain("snmpagtversion", parameters);
                // The result table reaches this process through its RESULT_SHM block.
                DataRow device = run.Result.Select("TableName = 'DEVICE'").Single();
                // Both sides are compared as objects, so this passes only if the deserialized Rows
                // column holds an Int32.
                Assert.Equal(2, device["Rows"]);
                Assert.True((int)device["CsvSize"] > 0);
                // The columns must arrive in this order.
                Assert.Equal(new[] { "TableName", "Rows", "CsvSize", "Columns", "FailedRows", "Date" }, run.Result.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            }
        }

        [Fact]
        public void LogdbExportWritesDaysAndResumesAfterTheLastRecord()
        {
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            // Record 4 falls on day 1 and has a non-numeric event id.
            Sample.Sql(source + "/logdb.mdb", "INSERT INTO logrecords VALUES (4, '" + Sample.Day1.ToString("yyyy-MM-dd") + " 18:00:00', 'x1', 'not a number')");
            Dictionary<string, object> task = WorkerRun.Task("CONVERT_LOGDB", source, export, "");
            task["DATA_DATE:"] = DateTime.Today.ToString("yyyyMMdd");
            // The shared-memory block exists only inside RunWithBlock's using scope, which covers
            // the whole run.
            WorkerRun run = WorkerRun.RunWithBlock(task);
            Assert.Equal("Success", run.Value("SUCCESS"));
            // Values keeps every WORKINGLOGDATE line in order: one per exported day, then the
            // 2100-01-01 closing date.
            Assert.Equal(new[] { Sample.Day1.ToString("yyyy-MM-dd"), Sample.Day2.ToString("yyyy-MM-dd"), "2100-01-01" }, run.Values("-_-WORKINGLOGDATE"));
            string day1 = File.ReadAllText(Directory.GetFiles(export + "datadb/" + Ymd1, "LOG*.log").Single());
            // Record 4 has no numeric event id and is left out; "^" inside a text is doubled.
            Assert.Equal(3, day1.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("~310~^temp^^high^~~", day1);
            Assert.Contains("~205~^PDU \"A\"\u001eOutlet 1\u001eOn^~~", day1);
            // Record 4 is counted as day 1's single failed row.
            Assert.Equal(1, run.Result.Select("TableName = 'LOGRECORDS" + Ymd1 + "'").Single()["FailedRows"]);

            // log_status.xml is keyed by day, and the entry for the last day holds the position to
            // resume from.
            Dictionary<string, string> status = Common.LoadTreeConfig(export + ".migrate/log_status.xml")[Ymd2];
            // Id 6 was the last record exported, so record 7, inserted next, is the only new one.
            Assert.Equal("6", status["LOG_LAST_ID"]);
            Sample.Sql(source + "/logdb.mdb", "INSERT INTO logrecords VALUES (7, '" + Sample.Day2.ToString("yyyy-MM-dd") + " 23:59:59', '103', 'later')");
            // With the old output gone, the resumed file holds only what the second run writes.
            Directory.Delete(export + "datadb", true);
            foreach (string key in new[] { "LOG_LAST_FILE", "LOG_LAST_COUNT", "LOG_LAST_ID", "LOG_LAST_TUID" })
            {
                // The saved resume state replaces the task's "-1" and empty defaults.
                task[key + ":"] = status[key];
            }
            // The same task now goes over standard input, so both ways of handing over a task are
            // exercised.
            WorkerRun again = WorkerRun.Run("\"\"", WorkerRun.AsLines(task));
            Assert.Equal("Success", again.Value("SUCCESS"));
            string resumed = File.ReadAllText(export + "datadb/" + Ymd2 + "/" + status["LOG_LAST_FILE"]);
            // The new line's first field continues from LOG_LAST_TUID; for example, a saved 5
            // makes the line "6~103~^later^~~".
            Assert.Equal(new[] { (Convert.ToInt64(status["LOG_LAST_TUID"]) + 1) + "~103~^later^~~" }, resumed.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void LogdbDayAfterAFullBlockGetsItsOwnFile()
        {
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            // The first day's last record fills the 4 MB write block, which is written at once.
            Sample.Sql(source + "/logdb.mdb", "UPDATE logrecords SET logpara = hex(zeroblob(2100000)) WHERE id = 3");
            Dictionary<string, object> task = WorkerRun.Task("CONVERT_LOGDB", source, export, "");
            task["DATA_DATE:"] = DateTime.Today.ToString("yyyyMMdd");
            Assert.Equal("Success", WorkerRun.RunWithBlock(task).Value("SUCCESS"));
            // Single() requires exactly one LOG file per day, and day 1 still has its three
            // records after the early block write.
            Assert.Equal(3, File.ReadAllText(Directory.GetFiles(export + "datadb/" + Ymd1, "LOG*.log").Single()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
            // Day 2's two records go to their own file and are not carried into day 1's file by
            // the full block.
            Assert.Equal(2, File.ReadAllText(Directory.GetFiles(export + "datadb/" + Ymd2, "LOG*.log").Single()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Theory]
        [InlineData("access")]
        [InlineData("mysql")]
        public void DatadbExportWritesTheDaysTables(string kind)
        {
            string source = Sample.Build(kind), export = Sample.NewFolder() + "/";
            string book;
            using (Sample.CodeBook(source, out book))
            {
                Dictionary<string, object> task = WorkerRun.Task("CONVERT_DATADB", source, export, book);
                task["DATA_DATE:"] = Ymd1;
                // For MySQL this Access connection string is overwritten below.
                task["DATA_CONNECT:"] = Sample.Connect(source + "/datadb/ndatadb_" + Ymd1 + ".mdb");
                if (kind == "mysql")
                {
                    task["DATADB_TYPE:"] = "MySQL";
                    task["DATADB_NAME:"] = "eco_sample";
                    task["DATA_CONNECT:"] = "Database=eco_sample;Data Source='127.0.0.1';Port=3306;User Id=backend;Password=backend;charset=utf8";
                }
                WorkerRun run = WorkerRun.RunWithBlock(task);
                Assert.Equal("Success", run.Value("SUCCESS"));
                // On success DATADBDONE carries the day itself, with no ",false".
                Assert.Equal(Ymd1, run.Value("-_-DATADBDONE"));
                string day = "datadb/" + Ymd1 + "/";
                // Device 777 is in no code book: its row is left out; 40000 becomes 2.
                Assert.Equal("1,120.5,0.002,\"" + Sample.Day1.ToString("yyyy-MM-dd") + " 00:01:00\",,\r\n2,98,0.0016,\"" + Sample.Day1.ToString("yyyy-MM-dd") + " 00:01:00\",,\r\n",
                    Csv(export, day + "DEV_MIN_PW_PD_" + Ymd1 + ".csv"));
                Assert.StartsWith("-7595,215000,302500,87500,", Csv(export, day + "RACK_HOUR_THERMAL_" + Ymd1 + ".csv"));
                // Without the system database, the stamp row ends with the day's midnight time;
                // compare the empty field in the INCLUDE_SYSDB test.
                Assert.EndsWith(",\"" + Sample.Day1.ToString("yyyy-MM-dd") + " 00:00:00\"\r\n", Csv(export, day + "DATA_STAMPS_" + Ymd1 + ".csv"));
                // Counting '\n' gives the number of rows, here exactly two, each ending with CR
                // LF.
                Assert.Equal(2, Csv(export, day + "RCI_HOUR_" + Ymd1 + ".csv").Split('\n').Length - 1);
                Assert.Contains(",\"13\"\r\n", Csv(export, day + "RCI_HOUR_" + Ymd1 + ".csv"));
                // RCI values are scaled, then made whole: 0.95 and 0.9 give 9500 and 9000.
                Assert.StartsWith("-2546,9500,9000,", Csv(export, day + "RCI_HOUR_" + Ymd1 + ".csv"));
                // The daily RCI table is checked with the same scaling as the hourly one.
                Assert.StartsWith("-2546,9600,9100", Csv(export, day + "RCI_DAY_" + Ymd1 + ".csv"));
                Assert.True(File.Exists(export + day + "RCI_DAY_" + Ymd1 + ".csv"));
                // The result table has one row per exported table of the day.
                Assert.Equal(17, run.Result.Rows.Count);
            }
        }

        [Fact]
        public void RowCountTakesTablesOfAnyName()
        {
            string mdb = Sample.Build() + "/datadb/ndatadb_" + Ymd1 + ".mdb";
            long before = DbUtil.AccessAPI.GetTotalRowCount(Sample.Connect(mdb), Ymd1);
            // The table name contains a space and must be bracketed; its two rows should raise the
            // total by exactly 2.
            Sample.Sql(mdb, "CREATE TABLE [my table] (ID INTEGER); INSERT INTO [my table] VALUES (1), (2);");
            Assert.Equal(before + 2, DbUtil.AccessAPI.GetTotalRowCount(Sample.Connect(mdb), Ymd1));
        }

        [Fact]
        public void DatadbWithSysdbAddsSysdbAndDateList()
        {
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            Directory.CreateDirectory(export + ".migrate");
            // The status marks Ymd1 as done and as the end of history, so the DATELIST written for
            // Ymd2 holds just Ymd1.
            Common.SaveConfig(export + ".migrate/data_status.xml", new Dictionary<string, string>() { { Ymd1, "OK" }, { "HISTORY_END", Ymd1 } }, "DataStatus");
            Dictionary<string, object> task = WorkerRun.Task("CONVERT_DATADB", source, export, "");
            task["DATA_DATE:"] = Ymd2;
            task["DATA_CONNECT:"] = Sample.Connect(source + "/datadb/ndatadb_" + Ymd2 + ".mdb");
            // With INCLUDE_SYSDB, the system tables are written into the day's folder, and
            // SYSDBDONE reports Ymd2 instead of 2100-01-01.
            task["INCLUDE_SYSDB:"] = "1";
            WorkerRun run = WorkerRun.Run("\"\"", WorkerRun.AsLines(task));
            Assert.Equal("Success", run.Value("SUCCESS"));
            Assert.Equal(Ymd2, run.Value("-_-SYSDBDONE"));
            // DATELIST has no file extension.
            Assert.Equal(Ymd1, Csv(export, "datadb/" + Ymd2 + "/DATELIST"));
            Assert.True(File.Exists(export + "datadb/" + Ymd2 + "/SYSUSER.csv"));
            // With the system database the day's stamp has no daily-backup time.
            Assert.EndsWith(",\r\n", Csv(export, "datadb/" + Ymd2 + "/DATA_STAMPS_" + Ymd2 + ".csv"));
        }

        [Fact]
        public void UnreadableTableAndMissingSysdbFail()
        {
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            Dictionary<string, object> task = WorkerRun.Task("CONVERT_DATADB", source, export, "");
            task["DATA_DATE:"] = Ymd1;
            task["DATA_CONNECT:"] = Sample.Connect(source + "/datadb/ndatadb_" + Ymd1 + ".mdb");
            // Once one table is unreadable the whole day fails, and DATADBDONE reports the day
            // followed by ",false".
            Sample.BreakDay(source, Ymd1);
            WorkerRun day = WorkerRun.RunWithBlock(task);
            Assert.Equal("Failed", day.Value("FAILED"));
            Assert.Equal(Ymd1 + ",false", day.Value("-_-DATADBDONE"));

            // A day without a data file (today in migrate mode) still carries the RCI tables; the
            // stand-in makes no file for it.
            File.Delete(source + "/datadb/ndatadb_" + Ymd1 + ".mdb");
            // The same task is reused after the data file was deleted; only the two RCI tables are
            // reported, hour first.
            WorkerRun noFile = WorkerRun.RunWithBlock(task);
            Assert.Equal("Success", noFile.Value("SUCCESS"));
            Assert.Equal(new[] { "RCI_HOUR_" + Ymd1, "RCI_DAY_" + Ymd1 }, noFile.Result.Rows.Cast<DataRow>().Select(r => (string)r["TableName"]));
            // The run must not create the missing source file.
            Assert.False(File.Exists(source + "/datadb/ndatadb_" + Ymd1 + ".mdb"));

            File.Delete(source + "/sysdb.mdb");
            // Without sysdb.mdb the system export reports FAILED "Failed", not "Canceled".
            WorkerRun sysdb = WorkerRun.RunWithBlock(WorkerRun.Task("CONVERT_SYSDB", source, export, ""));
            Assert.Equal("Failed", sysdb.Value("FAILED"));
            Assert.Equal("2100-01-01,false", sysdb.Value("-_-SYSDBDONE"));
        }
    }
}
