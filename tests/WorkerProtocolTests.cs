/*
 * Checks the worker's standard-input protocol and the way result tables are printed. An unknown
 * WORKER_TYPE, input that closes early, or a missing parameter block each make the worker log a
 * reason and report FAILED "Canceled". A DateTime cell holding DBNull is written as an empty field
 * by both DumpTable methods and by SendResultTable.
 */
using System;
using System.Data;
using System.IO;
using ProcessUtil;
using Xunit;

namespace Tests
{
    public class WorkerProtocolTests
    {
        [Fact]
        public void UnknownWorkerTypeIsCanceled()
        {
            // The two empty lines end the parameter block; Run then answers SafeToExit once FAILED
            // appears.
            WorkerRun run = WorkerRun.Run("\"\"", "WORKER_TYPE=CONVERT_EVERYTHING", "SYSDB:x", "EXPORT_ROOT:y", "", "");
            Assert.Equal("Unknown WorkerType", run.Value("LOG"));
            Assert.Equal("Canceled", run.Value("FAILED"));
        }

        [Fact]
        public void ClosedInputEndsTheWorker()
        {
            // The input ends before the parameter block is complete.
            WorkerRun none = WorkerRun.RunAndCloseInput("WORKER_TYPE=CONVERT_SYSDB");
            // Exited is true only if the worker ended within 20 s without being answered
            // SafeToExit.
            Assert.True(none.Exited);
            Assert.Equal("No Param", none.Value("LOG"));
            Assert.Equal("Canceled", none.Value("FAILED"));
            // The input ends before SafeToExit.
            WorkerRun unknown = WorkerRun.RunAndCloseInput("WORKER_TYPE=CONVERT_EVERYTHING", "SYSDB:x", "EXPORT_ROOT:y", "", "");
            Assert.True(unknown.Exited);
            Assert.Equal("Canceled", unknown.Value("FAILED"));
        }

        [Fact]
        public void NullDatesAreEmptyInResultTables()
        {
            DataTable table = new DataTable("QueryResult");
            table.Columns.Add("Day", typeof(DateTime));
            table.Columns.Add("Rows", typeof(int));
            table.Rows.Add(new DateTime(2016, 1, 2, 3, 4, 5), 7);
            table.Rows.Add(DBNull.Value, 8);
            // Each row is printed as "  #" plus a four-digit index, and the DBNull date becomes an
            // empty field.
            Assert.EndsWith("  #0000: 2016-01-02 03:04:05,7\r\n  #0001: ,8\r\n", ProcessWorker.DumpTable(table));
            Assert.EndsWith("  #0001: ,8\r\n", ProcessManager.DumpTable(table));
            MemoryStream sent = new MemoryStream();
            ProcessWorker worker = new ProcessWorker();
            // Replacing _standardOutput routes what SendResultTable writes into memory instead of
            // the process output.
            worker._standardOutput = new StreamWriter(sent);
            worker.SendResultTable(table, ",");
            // TrimEnd removes the trailing line break; the row follows the tab after the
            // RESULT_ROW tag.
            Assert.EndsWith(" RESULT_ROW:\t,8", System.Text.Encoding.UTF8.GetString(sent.ToArray()).TrimEnd());
        }

        [Fact]
        public void MissingParameterBlockIsNoParam()
        {
            // A random upper-case GUID names no existing block, and no input lines are sent, so
            // the worker finds no parameters.
            WorkerRun run = WorkerRun.Run(Guid.NewGuid().ToString().ToUpper());
            Assert.Equal("No Param", run.Value("LOG"));
            Assert.Equal("Canceled", run.Value("FAILED"));
        }
    }
}
