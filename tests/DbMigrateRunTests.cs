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
        private static readonly string Ymd1 = Sample.Day1.ToString("yyyyMMdd");
        private static readonly string Ymd2 = Sample.Day2.ToString("yyyyMMdd");

        private static string ExportFolder(Gui gui)
        {
            return gui.Field("_exportTo").Replace('\\', '/');
        }

        /// <summary>Clicks Start on a checked source and waits until the run has ended by itself.</summary>
        private static void RunToEnd(Gui gui)
        {
            Assert.True(gui.WaitForLog("checked; ready to export."));
            gui.Click("buttonStart_Click");
            Assert.True(gui.WaitFor("listBoxSummary", "Total rows converted"), string.Join("\n", gui.Items("listBoxUserLog")));
        }

        /// <summary>The entries of a daily backup: its header block, RC4-encrypted zip and MD5 trailer.</summary>
        public static List<string> BackupEntries(string file, out string header)
        {
            byte[] bytes = File.ReadAllBytes(file);
            byte[] head = bytes.Take(1024).ToArray();
            header = System.Text.Encoding.ASCII.GetString(head);
            Assert.Equal(MD5.Create().ComputeHash(bytes, 0, bytes.Length - 16), bytes.Skip(bytes.Length - 16).ToArray());
            byte[] zip = new EncryptUtil.RC4(MD5.Create().ComputeHash(head)).Cipher(bytes, 1024, bytes.Length - 1024 - 16);
            List<string> entries = new List<string>();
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
                    Assert.Contains("\u001eBAKTYPE=DAILYDB", header);
                    Assert.Contains("\u001eDBDATETIME=" + day.ToString("yyyy-MM-dd") + " 00:00:00", header);
                    Assert.Contains("DEV_MIN_PW_PD_" + day.ToString("yyyyMMdd") + ".csv", entries);
                    Assert.Contains("RCI_DAY_" + day.ToString("yyyyMMdd") + ".csv", entries);
                    Assert.Single(entries, e => e.StartsWith("LOG") && e.EndsWith(".log"));
                    Assert.True(gui.WaitForLog("Exported " + day.ToString("yyyy-MM-dd") + "."));
                }
                Dictionary<string, string> status = Common.LoadConfig(export + ".migrate/data_status.xml");
                Assert.Equal("OK", status[Ymd1]);
                Assert.Equal("OK", status[Ymd2]);
                Assert.Equal(Ymd2, status["HISTORY_END"]);
                Assert.Equal("6", Common.LoadTreeConfig(export + ".migrate/log_status.xml")[Ymd2]["LOG_LAST_ID"]);
                Assert.NotNull(Common.LoadConfig(export + ".migrate/config.xml"));
                Assert.False(Directory.Exists(export + "datadb"));
                Assert.True(gui.WaitForLog("History is exported; ready to export today and the system database."));
                Assert.Equal("1", gui.Text("textBoxDaysLeft"));
                Assert.Contains(gui.WorkerLog(0), l => l.Contains(": Succeeded, type=CONVERT_DATADB"));
            }
        }
    }
}
