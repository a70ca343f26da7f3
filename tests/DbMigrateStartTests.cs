/*
 * Drives the DbMigrate window through Gui against sample installations built by Sample.Build. Each
 * test writes the service list, starts the form in its own application domain, and polls list
 * boxes, message boxes or the UI thread until the expected state appears or a timeout passes. The
 * cases are a normal Access source, a MySQL source with no day files, a source of an older DB
 * version, and no source service at all.
 */
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>DbMigrate finds the source through its service, checks it and estimates the export.</summary>
    public class DbMigrateStartTests
    {
        [Fact]
        public void StartFindsChecksAndEstimatesTheSource()
        {
            string source = Sample.Build();
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                // WaitForLog polls every 100 ms for up to 120 s and gives up early if the UI
                // thread has ended. The failure message is the whole user log, so a timeout shows
                // what the program did log.
                Assert.True(gui.WaitForLog("checked; ready to export."), string.Join("\n", gui.Items("listBoxUserLog")));
                string[] log = gui.Items("listBoxUserLog");
                Assert.Contains(log, l => l.EndsWith("Migration tool started."));
                // The program reports the folder with backslashes and a trailing separator, so
                // "/tmp/x" is expected as "\tmp\x\".
                Assert.Contains(log, l => l.Contains("Found eco Sensors in " + source.Replace('/', '\\') + "\\"));
                string[] summary = gui.Items("listBoxSummary");
                Assert.Contains(summary, l => l.EndsWith("DB version 1.4.1.6"));
                Assert.Contains(summary, l => l.EndsWith("Devices: 2"));
                Assert.Contains(summary, l => l.EndsWith("DB type Access"));
                // The sample holds two days of data, Day1 and Day2.
                Assert.Contains(summary, l => l.Contains("Valid Days:2"));
                Assert.Equal(source.Replace('/', '\\') + "\\", gui.Text("comboBoxSource"));
                Assert.Equal("3", gui.Text("textBoxTotalDays"));
                // Estimate and free space depend on the machine, so only their presence is
                // checked.
                Assert.NotEqual("", gui.Text("textBoxEstimate"));
                Assert.NotEqual("", gui.Text("textBoxFreeSpace"));
                Assert.True(gui.Enabled("buttonStart"));

                // The source button checks the source again.
                gui.Click("buttonSource_Click");
                // Click only queues the handler with BeginInvoke and returns at once. This loop
                // waits up to 100 × 100 ms for a second version line, because a second check adds
                // lines rather than replacing them.
                for (int i = 0; i < 100 && gui.Items("listBoxSummary").Count(l => l.EndsWith("DB version 1.4.1.6")) < 2; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal(2, gui.Items("listBoxSummary").Count(l => l.EndsWith("DB version 1.4.1.6")));
                // A count of 2 is needed here, since the first "ready" line is already present and
                // would pass at once.
                Assert.True(gui.WaitForLog("checked; ready to export.", 2) && gui.Enabled("buttonStart"));
            }
        }

        [Fact]
        public void MySqlSourceTakesItsDaysFromTheDataDatabase()
        {
            string source = Sample.Build("mysql");
            // Emptying the datadb folder leaves no day files. The two valid days in the summary
            // must therefore come from the database named in the summary.
            System.IO.Directory.Delete(source + "/datadb", true);
            System.IO.Directory.CreateDirectory(source + "/datadb");
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                Assert.True(gui.WaitForLog("checked; ready to export."));
                string[] summary = gui.Items("listBoxSummary");
                Assert.Contains(summary, l => l.EndsWith("DB type MySQL"));
                Assert.Contains(summary, l => l.Contains("Database eco_sample @ 127.0.0.1:3306"));
                Assert.Contains(summary, l => l.EndsWith("[" + Sample.Day1.ToString("yyyyMMdd") + " ~ " + Sample.Day2.ToString("yyyyMMdd") + "], Valid Days:2"));
            }
        }

        [Fact]
        public void OldSourceVersionKeepsStartDisabled()
        {
            // The version reaches make-install.sh through the DB_VERSION environment variable.
            string source = Sample.Build("access", "1.4.0.9");
            using (Gui gui = Gui.Start(Gui.Monitor(source)))
            {
                // The UI thread runs a 100 ms timer that records each message box's text and
                // answers it OK. This loop polls up to 10 s for the first one.
                for (int i = 0; i < 100 && gui.Messages().Length == 0; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal(new[] { "This version of the source is not supported." }, gui.Messages());
                Assert.True(gui.WaitForLog("This version of the source is not supported."));
                Assert.False(gui.Enabled("buttonStart"));
            }
        }

        [Fact]
        public void NoSourceServiceEndsTheProgram()
        {
            // With no arguments Start writes an empty services.list, so no Monitor service line
            // exists.
            using (Gui gui = Gui.Start())
            {
                // Exited turns true once the UI thread has left Application.Run, which is how the
                // program ending is seen.
                for (int i = 0; i < 100 && !gui.Exited(); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.True(gui.Exited());
                Assert.Equal(new[] { "No source installation was found on this computer. The program will close." }, gui.Messages());
            }
        }
    }
}
