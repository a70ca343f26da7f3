/*
 * Drives the program through its migrate mode. Each test starts it with a destination service
 * entry and a monitor of a source built by Sample, then checks what the window shows, asks and
 * logs. History takes a run through the history export and returns the export folder with forward
 * slashes, which later steps extend with package and status file names. After history, a second
 * Start click either finalizes, with the migrate checkbox cleared, or migrates, with it set.
 * Either way a Yes answer is queued with Answer before the click. The tests cover the destination
 * version gate, the migration package's entries, the exit after a migration and the failure when
 * the package is damaged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PublicUtil;
using Xunit;

namespace Tests
{
    /// <summary>Migrate mode: the system package and the destination's migration utility (stand-in).</summary>
    public class DbMigrateMigrateTests
    {
        /// <summary>Runs the history export and waits for the run's end.</summary>
        private static string History(Gui gui)
        {
            // The order matters: the source check ends, Start begins the history run, the summary
            // total marks the end of conversion, and the last log line confirms the program is
            // ready to migrate.
            Assert.True(gui.WaitForLog("checked; ready to export."));
            gui.Click("buttonStart_Click");
            Assert.True(gui.WaitFor("listBoxSummary", "Total rows converted"));
            // On failure the user log is joined into the assertion message, so the cause shows in
            // the test output.
            Assert.True(gui.WaitForLog("The export is complete; ready to migrate."), string.Join("\n", gui.Items("listBoxUserLog")));
            // _exportTo ends with a backslash, so after the slashes are turned around callers can
            // append file names such as migration.tbk straight to it.
            return gui.Field("_exportTo").Replace('\\', '/');
        }

        [Fact]
        public void DestinationBindsTheExportFolderAndItsVersionIsChecked()
        {
            string source = Sample.Build(), destination = Gui.Destination("1.0.095");
            // Destination gives a tab-separated services.list line whose third field is the
            // PathName. Cutting off /dc/ecoDCservice.exe leaves the install folder, written with
            // backslashes as the text box shows it.
            string parent = destination.Split('\t')[2].Replace("/dc/ecoDCservice.exe", "/").Replace('/', '\\');
            using (Gui gui = Gui.Start(destination, Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                // With a supported destination, the export folder is fixed to migGardeRo under the
                // install folder, and the button to choose another is disabled.
                Assert.Equal(parent + "migGardeRo\\", gui.Text("textBoxExportTo"));
                Assert.False(gui.Enabled("buttonExportTo"));
                // A supported version raises no message box.
                Assert.Empty(gui.Messages());
            }
            // Version 1.0.010 is rejected, so the same source is now checked against a destination
            // it can't migrate to.
            using (Gui gui = Gui.Start(Gui.Destination("1.0.010"), Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                Assert.Equal(new[] { "The installed destination version is not supported; it can not be migrated to." }, gui.Messages());
                // The field's text is mapped to a flag, so a value of False gives 0.
                Assert.Equal("0", gui.Field("_ecoDCSupported") == "False" ? "0" : "1");
                gui.Click("buttonStart_Click");
                Assert.True(gui.WaitFor("listBoxSummary", "Total rows converted"));
                // The history export still runs, but the migrate checkbox stays hidden.
                Assert.True(gui.WaitForLog("History is exported; ready to export today and the system database."));
                Assert.False(gui.Visible("checkBoxMigrate"));
            }
        }

        [Fact]
        public void FinalizeExportsTodayAndTheSystemPackage()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Destination("1.0.095"), Gui.Monitor(source)))
            {
                string export = History(gui);
                // HISTORY_END is the day before today in yyyyMMdd, so the history run ends at
                // yesterday.
                Assert.Equal(DateTime.Today.AddDays(-1).ToString("yyyyMMdd"), Common.LoadConfig(export + ".migrate/data_status.xml")["HISTORY_END"]);
                // With the migrate checkbox cleared, the second Start only exports today and the
                // system database, and the migration utility is not called.
                gui.SetChecked("checkBoxMigrate", false);
                // The answer is queued before the click, so the confirmation box the click raises
                // gets Yes.
                gui.Answer("Yes");
                gui.Click("buttonStart_Click");
                Assert.True(gui.WaitForLog("Today and the system database are exported."), string.Join("\n", gui.Items("listBoxUserLog")));
                Assert.Contains("History is exported. Export today and the system database now? The source should be stopped first.", gui.Messages());
                string header;
                // The migration package has the daily-backup layout, so BackupEntries checks its
                // MD5 trailer and lists the decrypted zip's entries.
                var entries = DbMigrateRunTests.BackupEntries(export + "migration.tbk", out header);
                Assert.Contains("SYSUSER.csv", entries);
                Assert.Contains("DATELIST", entries);
                // Finalizing leaves the program open, unlike a migration.
                Assert.False(gui.Exited());
            }
        }

        [Fact]
        public void MigrateCallsTheUtilityAndEndsTheProgram()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Destination("1.0.095"), Gui.Monitor(source)))
            {
                History(gui);
                // After history, the migrate checkbox is shown and checked by default, which turns
                // Start into Migrate.
                Assert.True(gui.Visible("checkBoxMigrate"));
                Assert.Equal("Migrate", gui.Text("buttonStart"));
                gui.Answer("Yes");
                gui.Click("buttonStart_Click");
                // Polls up to 600 times at 100 ms, about one minute, for the program to exit.
                for (int i = 0; i < 600 && !gui.Exited(); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(gui.Exited());
                Assert.Equal("The migration succeeded.", gui.Messages().Last());
                // The window is gone, so the user log is read as it stood when the last message
                // was shown.
                string[] log = gui.LogAtLastMessage();
                Assert.Contains(log, l => l.EndsWith("Stopping the destination service..."));
                Assert.Contains(log, l => l.EndsWith("Migration of the database succeeded."));
                Assert.Contains(log, l => l.EndsWith("The migration succeeded."));
            }
        }

        [Fact]
        public void InvalidPackageFailsTheMigration()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Destination("1.0.095"), Gui.Monitor(source)))
            {
                string tbk = History(gui) + "migration.tbk";
                gui.Answer("Yes");
                gui.Click("buttonStart_Click");
                // Breaks the package's MD5 trailer as soon as DbMigrate has written it.
                for (bool broken = false; !broken; Thread.Sleep(2))
                {
                    // Opening with FileShare.None throws an IOException while the program still
                    // holds the file or before the file exists, so the loop retries every 2 ms.
                    try
                    {
                        using (FileStream stream = new FileStream(tbk, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            // One byte appended at the end shifts the final 16 bytes, so they no
                            // longer match the MD5 of what precedes them.
                            stream.Seek(0, SeekOrigin.End);
                            stream.WriteByte(0);
                            broken = true;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
                // The failure is reported in the log, but the program stays open and idle:
                // _running is 0 and Start can be clicked again.
                Assert.True(gui.WaitForLog("The migration failed."), string.Join("\n", gui.Items("listBoxUserLog")));
                Assert.Contains(gui.Items("listBoxUserLog"), l => l.EndsWith("The migration file is invalid."));
                Assert.False(gui.Exited());
                Assert.Equal("0", gui.Field("_running"));
                Assert.True(gui.Enabled("buttonStart"));
            }
        }
    }
}
