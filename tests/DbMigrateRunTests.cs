/*
 * Tests the program's export run against sample sources. Each test builds a source with Sample,
 * starts the window on a monitor of it, and drives it with Gui clicks and queued answers. It then
 * checks the daily backup packages, the status files under .migrate and the user log.
 * BackupEntries reads a package's layout and is also used by the migrate tests: a 1024-byte ASCII
 * header, an RC4-encrypted zip keyed by the header's MD5, and a 16-byte MD5 trailer over
 * everything before it. The tests cover a full history run, stopping and resuming, reset, a chosen
 * folder, the daily timer, refusals while running, and days that fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using PublicUtil;
using Xunit;

namespace Tests
{
    /// <summary>DbMigrate's export run, with MigrateTask.exe as the worker.</summary>
    public class DbMigrateRunTests
    {
        /// <summary>
        /// The sample source's two past days in yyyyMMdd form. This is the key form of
        /// data_status.xml and the prefix of each package name.
        /// </summary>
        private static readonly string Ymd1 = Sample.Ymd1, Ymd2 = Sample.Ymd2;

        private static string ExportFolder(Gui gui)
        {
            // _exportTo ends with a separator, so package and status file names are appended
            // straight to the result.
            return gui.Field("_exportTo").Replace('\\', '/');
        }

        /// <summary>Clicks Start on a checked source and waits until the run has ended by itself.</summary>
        private static void RunToEnd(Gui gui)
        {
            // Start is clicked only after the check has ended, and the run counts as ended once
            // the summary shows the converted total.
            Assert.True(gui.WaitForLog("checked; ready to export."));
            gui.Click("buttonStart_Click");
            Assert.True(gui.WaitFor("listBoxSummary", "Total rows converted"), string.Join("\n", gui.Items("listBoxUserLog")));
        }

        /// <summary>The entries of a daily backup: its header block, RC4-encrypted zip and MD5 trailer.</summary>
        public static List<string> BackupEntries(string file, out string header)
        {
            // The file must hold at least the 1024-byte header and the 16-byte trailer for the
            // slices below to be valid.
            byte[] bytes = File.ReadAllBytes(file);
            byte[] head = bytes.Take(1024).ToArray();
            // The header string keeps the whole block, so fields are searched in it rather than
            // parsed exactly.
            header = System.Text.Encoding.ASCII.GetString(head);
            // The trailer is the MD5 of every byte before it, header included. For a 5000-byte
            // file, bytes 0 to 4983 are hashed and compared with bytes 4984 to 4999.
            Assert.Equal(MD5.Create().ComputeHash(bytes, 0, bytes.Length - 16), bytes.Skip(bytes.Length - 16).ToArray());
            // The RC4 key is the MD5 of the header block. The cipher runs over the bytes between
            // header and trailer: for 5000 bytes, 5000 - 1024 - 16 = 3960 bytes starting at offset
            // 1024.
            byte[] zip = new EncryptUtil.RC4(MD5.Create().ComputeHash(head)).Cipher(bytes, 1024, bytes.Length - 1024 - 16);
            List<string> entries = new List<string>();
            // Only entry names are gathered, in zip order; their contents are not read.
            using (ZipInputStream input = new ZipInputStream(new MemoryStream(zip)))
            {
                ZipEntry entry;
                while ((entry = input.GetNextEntry()) != null)
                {
                    entries.Add(entry.Name);
                }
            }
            return entries;
        }

        [Fact]
        public void DailyBackupKeepsSubfoldersAndReadsBackItsHeader()
        {
            string root = Sample.NewFolder(), output = Sample.NewFolder();
            Directory.CreateDirectory(root + "/20160101/sysdb");
            File.WriteAllText(root + "/20160101/DATELIST", "20151231");
            File.WriteAllText(root + "/20160101/sysdb/DEVICE.csv", "1,\"PDU\"\r\n");
            // The day folder holds one top-level file and one in a subfolder. The call must
            // succeed and write the day's package, named for the day followed by dailybackup.bak.
            Assert.True(DbUtil.DbAPI.BuildDailyBackup(output, root, "20160101", "DAT", new Dictionary<string, string>() { { "SOURCE", "sample" } }));
            string header;
            // Entry names keep their path below the day folder with forward slashes, in the order
            // shown: the subfolder's file comes first.
            Assert.Equal(new[] { "sysdb/DEVICE.csv", "DATELIST" }, BackupEntries(output + "/20160101dailybackup.bak", out header));
            System.Collections.Hashtable read = DbUtil.DbAPI.DecryptHeader(output + "/20160101dailybackup.bak");
            // Header fields are separated by U+001E, and each part holding = gives the key before
            // it. DecryptHeader must return exactly those keys.
            Assert.Equal(header.Split('\u001e').Where(p => p.Contains("=")).Select(p => p.Substring(0, p.IndexOf('='))).OrderBy(k => k), read.Keys.Cast<string>().OrderBy(k => k));
            // BAKTYPE is written by the backup itself, while SOURCE comes from the dictionary
            // passed in.
            Assert.Equal("DAILYDB", read["BAKTYPE"]);
            Assert.Equal("sample", read["SOURCE"]);
        }

        /// <summary>
        /// The same test runs once against each kind of sample source.
        /// </summary>
        [Theory]
        [InlineData("access")]
        [InlineData("mysql")]
        public void HistoryRunPacksEveryPastDay(string kind)
        {
            string source = Sample.Build(kind);
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                RunToEnd(gui);
                string export = ExportFolder(gui);
                foreach (DateTime day in new[] { Sample.Day1, Sample.Day2 })
                {
                    string header;
                    List<string> entries = BackupEntries(export + day.ToString("yyyyMMdd") + "dailybackup.bak", out header);
                    // The U+001E separator is included, so a whole key is matched and not the tail
                    // of another one.
                    Assert.Contains("\u001eBAKTYPE=DAILYDB", header);
                    Assert.Contains("\u001eDBDATETIME=" + day.ToString("yyyy-MM-dd") + " 00:00:00", header);
                    Assert.Contains("DEV_MIN_PW_PD_" + day.ToString("yyyyMMdd") + ".csv", entries);
                    Assert.Contains("RCI_DAY_" + day.ToString("yyyyMMdd") + ".csv", entries);
                    // Each day's package holds exactly one log file.
                    Assert.Single(entries, e => e.StartsWith("LOG") && e.EndsWith(".log"));
                    Assert.True(gui.WaitForLog("Exported " + day.ToString("yyyy-MM-dd") + "."));
                }
                Dictionary<string, string> status = Common.LoadConfig(export + ".migrate/data_status.xml");
                Assert.Equal("OK", status[Ymd1]);
                Assert.Equal("OK", status[Ymd2]);
                // HISTORY_END is the last packed day, here the second one.
                Assert.Equal(Ymd2, status["HISTORY_END"]);
                // log_status.xml keeps one node per day; the second day's LOG_LAST_ID is 6 for
                // this sample.
                Assert.Equal("6", Common.LoadTreeConfig(export + ".migrate/log_status.xml")[Ymd2]["LOG_LAST_ID"]);
                Assert.NotNull(Common.LoadConfig(export + ".migrate/config.xml"));
                // No datadb folder is left in the export folder after the run.
                Assert.False(Directory.Exists(export + "datadb"));
                Assert.True(gui.WaitForLog("History is exported; ready to export today and the system database."));
                // Days left is 1, which matches the log line saying only today remains.
                Assert.Equal("1", gui.Text("textBoxDaysLeft"));
                Assert.EndsWith("Value: 100", gui.Field("progressBar"));
                Assert.NotEqual("00:00:00.000", gui.Text("textBoxElapsed"));
                // The first worker's log records each finished task with its type.
                Assert.Contains(gui.WorkerLog(0), l => l.Contains(": Succeeded, type=CONVERT_DATADB"));
            }
        }
    
        private static long RowsToConvert(Gui gui)
        {
            Assert.True(gui.WaitFor("listBoxSummary", "Total rows to be converted: "));
            string line = gui.Items("listBoxSummary").Last(l => l.Contains("Total rows to be converted: "));
            // The number starts two characters after ': '. For example, 'Total rows to be
            // converted: 1234' gives 1234. Last picks the newest such line.
            return Convert.ToInt64(line.Substring(line.IndexOf(": ") + 2));
        }

        [Fact]
        public void StopKeepsPackedDaysAndTheNextRunResumes()
        {
            string source = Sample.Build();
            // A large second day keeps its worker busy while the test stops the run, longer than
            // the 3 seconds a stopped worker is given to end by itself.
            Sample.Sql(source + "/datadb/ndatadb_" + Ymd2 + ".mdb", "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1000000) "
                + "INSERT INTO dev_min_pw_pd_ SELECT 1, 1.5, 0.1, '" + Sample.Day2.ToString("yyyy-MM-dd") + " 00:02:00' FROM n");
            // Both values outlive the first program start, so they can be compared with the second
            // one.
            string export;
            long allRows;
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                gui.Click("buttonStart_Click");
                // The first day is packed before the stop, so the stop must keep it.
                Assert.True(gui.WaitForLog("Exported " + Sample.Day1.ToString("yyyy-MM-dd") + "."));
                // Read before the stop, this is the total for the whole history.
                allRows = RowsToConvert(gui);
                // While the run goes on, the Start button acts as Stop, and the queued Yes answers
                // its confirmation.
                gui.Answer("Yes");
                gui.Click("buttonStart_Click");
                Assert.True(gui.WaitForLog("The export was canceled."));
                Assert.Contains("Stop the running export?", gui.Messages());
                // No worker may remain after the cancel.
                Assert.Empty(Sample.Workers());
                export = ExportFolder(gui);
                Dictionary<string, string> status = Common.LoadConfig(export + ".migrate/data_status.xml");
                // Besides ELAPSED_TIME, only the first day and HISTORY_END are recorded. The
                // unfinished second day gets neither a status entry nor a package.
                Assert.Equal(new[] { Ymd1, "HISTORY_END" }, status.Keys.Where(k => k != "ELAPSED_TIME").OrderBy(k => k));
                Assert.Equal(Ymd1, status["HISTORY_END"]);
                Assert.False(File.Exists(export + Ymd2 + "dailybackup.bak"));
            }
            // The program starts again: the packed day is skipped and the log export goes on after
            // the packed day's last record (ids 1 to 3 of 5), so 24 data and 3 log rows are not counted again.
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                RunToEnd(gui);
                Assert.Equal(allRows - 24 - 3, RowsToConvert(gui));
                Assert.True(gui.WaitForLog("Exported " + Sample.Day2.ToString("yyyy-MM-dd") + "."));
                // The new window's log only shows the new run, so the skipped first day must not
                // appear in it.
                Assert.DoesNotContain(gui.Items("listBoxUserLog"), l => l.Contains("Exported " + Sample.Day1.ToString("yyyy-MM-dd")));
                Assert.Equal("OK", Common.LoadConfig(export + ".migrate/data_status.xml")[Ymd2]);
            }
        }
    
        [Fact]
        public void ResetRemovesTheExportAndChecksAgain()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                RunToEnd(gui);
                string export = ExportFolder(gui);
                // Both sample days were packed before the reset.
                Assert.Equal(2, Directory.GetFiles(export, "*.bak").Length);
                gui.Answer("Yes");
                gui.Click("buttonReset_Click");
                // The check line is awaited a second time, because its first occurrence came from
                // the program's start.
                Assert.True(gui.WaitForLog("checked; ready to export.", 2));
                Assert.Contains("This clears the export folder and the export status. Continue?", gui.Messages());
                Assert.Empty(Directory.GetFiles(export, "*.bak"));
                // The status file goes with the packages, so the next run starts from no exported
                // day.
                Assert.False(File.Exists(export + ".migrate/data_status.xml"));
                Assert.True(gui.Enabled("buttonStart"));
            }
        }

        [Fact]
        public void ChosenExportFolderTakesTheNextRun()
        {
            string source = Sample.Build(), chosen = Sample.NewFolder();
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                // Here the folder button is enabled, unlike with a supported destination in
                // migrate mode.
                Assert.True(gui.Enabled("buttonExportTo"));
                // The folder is queued before the click, so the folder dialog returns it.
                gui.AnswerFolder(chosen);
                gui.Click("buttonExportTo_Click");
                // The folder is bound to the source, which is checked again with it.
                Assert.True(gui.WaitForLog("checked; ready to export.", 2));
                // The text box shows the chosen folder in Windows form, ending in a backslash.
                Assert.Equal(chosen.Replace('/', '\\') + "\\", gui.Text("textBoxExportTo"));
                RunToEnd(gui);
                Assert.True(File.Exists(chosen + "/" + Ymd1 + "dailybackup.bak"));
                Assert.True(File.Exists(chosen + "/" + Ymd2 + "dailybackup.bak"));
            }
        }

        [Fact]
        public void NewDayStartsTheNextExportByItself()
        {
            // The program waits until 1 o'clock before its daily run.
            if (DateTime.Now.Hour < 1)
            {
                // Before 1 o'clock the test returns without checking anything.
                return;
            }
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                RunToEnd(gui);
                // The status as the run of a day before left it: history up to the day before yesterday.
                string export = ExportFolder(gui), manage = export + ".migrate/";
                Dictionary<string, string> status = Common.LoadConfig(manage + "data_status.xml");
                // The second day is dropped from both status files and its package is deleted, so
                // only that day looks unexported.
                status.Remove(Ymd2);
                status["HISTORY_END"] = Ymd1;
                Common.SaveConfig(manage + "data_status.xml", status, "DataStatus");
                Dictionary<string, Dictionary<string, string>> logStatus = Common.LoadTreeConfig(manage + "log_status.xml");
                logStatus.Remove(Ymd2);
                Common.SaveTreeConfig(manage + "log_status.xml", logStatus, "LogStatus");
                File.Delete(export + Ymd2 + "dailybackup.bak");
                // The program sat idle since yesterday; no click follows.
                gui.SetField("lastTimer", DateTime.Now.AddDays(-1).ToString());
                // A lastTimer one day back makes the timer see a new day, and the second day is
                // exported again without any click.
                Assert.True(gui.WaitForLog("Exported " + Sample.Day2.ToString("yyyy-MM-dd") + ".", 2));
                Assert.True(File.Exists(export + Ymd2 + "dailybackup.bak"));
                // The first day stays recorded as done, so its Exported line comes only from the
                // first run and appears once.
                Assert.Single(gui.Items("listBoxUserLog"), l => l.Contains("Exported " + Sample.Day1.ToString("yyyy-MM-dd")));
                Assert.True(gui.WaitForLog("History is exported; ready to export today and the system database.", 2));
            }
        }

        [Fact]
        public void CloseIsRefusedWhileTheRunGoesOn()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                gui.Click("buttonStart_Click");
                // Close is tried right after Start, while the run is going on.
                gui.Close();
                // WaitFor fails at once if the window has closed.
                Assert.True(gui.WaitFor("listBoxSummary", "Total rows converted"));
                Assert.Contains("Stop the export before closing the program.", gui.Messages());
                string export = ExportFolder(gui);
                // The refused close lets the run finish both days.
                Assert.True(File.Exists(export + Ymd1 + "dailybackup.bak"));
                Assert.True(File.Exists(export + Ymd2 + "dailybackup.bak"));
            }
        }

        [Fact]
        public void UnreadableDayFailsAndTheRunEnds()
        {
            string source = Sample.Build();
            // The second day's source is broken before the program starts, so its export fails.
            Sample.BreakDay(source, Ymd2);
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                RunToEnd(gui);
                Assert.True(gui.WaitForLog("Export of " + Sample.Day2.ToString("yyyy-MM-dd") + " failed."));
                // The first day still completes, so one failing day does not end the run early.
                Assert.True(gui.WaitForLog("Exported " + Sample.Day1.ToString("yyyy-MM-dd") + "."));
                // The failed day is packed with what it has: its log.
                string header;
                List<string> entries = BackupEntries(ExportFolder(gui) + Ymd2 + "dailybackup.bak", out header);
                Assert.Single(entries, e => e.StartsWith("LOG") && e.EndsWith(".log"));
                // The failed day's package holds its log but none of its data tables.
                Assert.DoesNotContain("DEV_MIN_PW_PD_" + Ymd2 + ".csv", entries);
            }
        }

        [Fact]
        public void DayWhosePackageCannotBeWrittenIsReportedAndNotRecorded()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                // Before any run, the text box already holds the export folder, and its trailing
                // backslash becomes a slash.
                string export = gui.Text("textBoxExportTo").Replace('\\', '/');
                // A folder takes the name of the second day's package.
                Directory.CreateDirectory(export + Ymd2 + "dailybackup.bak");
                RunToEnd(gui);
                Assert.True(gui.WaitForLog("Export of " + Sample.Day2.ToString("yyyy-MM-dd") + " failed."));
                Assert.DoesNotContain(gui.Items("listBoxUserLog"), l => l.Contains("Exported " + Sample.Day2.ToString("yyyy-MM-dd")));
                Dictionary<string, string> status = Common.LoadConfig(export + ".migrate/data_status.xml");
                Assert.Equal("OK", status[Ymd1]);
                // The day whose package failed gets no status entry at all, not even a failure
                // mark.
                Assert.False(status.ContainsKey(Ymd2));
            }
        }

        [Fact]
        public void NewDayDuringARunWaitsForItsEnd()
        {
            // The program waits until 1 o'clock before its daily rescan.
            if (DateTime.Now.Hour < 1)
            {
                // Before 1 o'clock the test returns without checking anything.
                return;
            }
            string source = Sample.Build();
            Sample.Sql(source + "/datadb/ndatadb_" + Ymd2 + ".mdb", "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1000000) "
                + "INSERT INTO dev_min_pw_pd_ SELECT 1, 1.5, 0.1, '" + Sample.Day2.ToString("yyyy-MM-dd") + " 00:02:00' FROM n");
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                gui.Click("buttonStart_Click");
                Assert.True(gui.WaitForLog("Exported " + Sample.Day1.ToString("yyyy-MM-dd") + "."));
                // The clock passes into a new day while the second day is exported.
                gui.SetField("lastTimer", DateTime.Now.AddDays(-1).ToString());
                // The day change waits for the run: the second day still finishes and its package
                // is written.
                Assert.True(gui.WaitForLog("Exported " + Sample.Day2.ToString("yyyy-MM-dd") + "."));
                Assert.True(File.Exists(ExportFolder(gui) + Ymd2 + "dailybackup.bak"));
            }
        }

        [Fact]
        public void WorkerCountMustBeANumber()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                // A worker count that is not a number must be refused when Start is clicked.
                gui.SetText("textBoxWorkers", "two");
                gui.Click("buttonStart_Click");
                // Waits up to about 10 seconds, 100 times 100 ms, for the message box.
                for (int i = 0; i < 100 && gui.Messages().Length == 0; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal(new[] { "A setting is empty or not valid." }, gui.Messages());
                // The run does not start, so Start stays enabled and a corrected count is taken on
                // the next click.
                Assert.True(gui.Enabled("buttonStart"));
                gui.SetText("textBoxWorkers", "1");
                RunToEnd(gui);
                Assert.True(File.Exists(ExportFolder(gui) + Ymd2 + "dailybackup.bak"));
            }
        }
    }
}
