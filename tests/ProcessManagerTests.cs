/*
 * Tests ProcessManager starting MigrateTask.exe child processes from ProcessContext objects.
 * Context turns a task dictionary from WorkerRun.Task into a context, and every key the worker
 * reports goes into the shared _keys queue. Each test calls Start(0), queues contexts with
 * AddContext and polls IsAllDone. It then reads status codes, result tables, worker logs and
 * timing by identity, and ends with Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ProcessUtil;
using Xunit;

namespace Tests
{
    /// <summary>ProcessManager running MigrateTask.exe workers through ProcessCaller, as DbMigrate uses it.</summary>
    public class ProcessManagerTests
    {
        private static readonly string Ymd1 = Sample.Ymd1, Ymd2 = Sample.Ymd2;
        /// <summary>
        /// Each reported key is kept as "identity key=value", for example "ConvertDataDB#" + Ymd2 +
        /// " DATADBDONE=" + Ymd2, which the assertions match literally.
        /// </summary>
        private readonly ConcurrentQueue<string> _keys = new ConcurrentQueue<string>();

        /// <summary>
        /// useMMF true hands parameters over in a memory block and false over standard input, as
        /// the comment in RunsLogAndDayTasksTwoAtATime states.
        /// </summary>
        private ProcessContext Context(string identity, Dictionary<string, object> task, bool useMMF = true)
        {
            ProcessContext ctx = new ProcessContext();
            ctx.cbOnKeyValue = (slot, key, value) => _keys.Enqueue(identity + " " + key + "=" + value);
            ctx._UseMMF = useMMF;
            // Every task must carry "WORKER_TYPE=" as a string; without it the lookup throws.
            ctx._WorkerType = (string)task["WORKER_TYPE="];
            ctx._TaskIdentity = identity;
            ctx._ExePath = Path.Combine(WorkerRun.Folder, "MigrateTask.exe");
            foreach (KeyValuePair<string, object> p in task)
            {
                // Keys ending in "=" configure the context itself. All other keys, such as
                // "DATA_DATE:", become parameter lines passed to the worker.
                if (!p.Key.EndsWith("="))
                {
                    ctx._ProcessParamLines[p.Key] = p.Value;
                }
            }
            return ctx;
        }

        private ProcessContext DayContext(string source, string export, string book, string ymd)
        {
            // The identity "ConvertDataDB#" + ymd is what status and result lookups use later. The
            // connect string points at that day's ndatadb file.
            Dictionary<string, object> task = WorkerRun.Task("CONVERT_DATADB", source, export, book);
            task["DATA_DATE:"] = ymd;
            task["DATA_CONNECT:"] = Sample.Connect(source + "/datadb/ndatadb_" + ymd + ".mdb");
            return Context("ConvertDataDB#" + ymd, task);
        }

        private static void WaitAllDone(ProcessManager manager)
        {
            // The loop allows 1200 × 100 ms = 120 s. The assertion after it makes a timeout fail
            // rather than pass unnoticed.
            for (int i = 0; i < 1200 && !manager.IsAllDone(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(manager.IsAllDone());
        }

        [Fact]
        public void RunsLogAndDayTasksTwoAtATime()
        {
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            string book;
            // The code book block stays available only inside this using; workers find it by the
            // generated name in book.
            using (Sample.CodeBook(source, out book))
            {
                ProcessManager manager = new ProcessManager();
                manager.Start(0);
                Dictionary<string, object> log = WorkerRun.Task("CONVERT_LOGDB", source, export, book);
                log["DATA_DATE:"] = DateTime.Today.ToString("yyyyMMdd");
                // The log task hands its parameters over standard input, the day tasks in a block.
                manager.AddContext(Context("ConvertLogDB", log, false));
                manager.AddContext(DayContext(source, export, book, Ymd1));
                manager.AddContext(DayContext(source, export, book, Ymd2));
                WaitAllDone(manager);

                foreach (string id in new[] { "ConvertLogDB", "ConvertDataDB#" + Ymd1, "ConvertDataDB#" + Ymd2 })
                {
                    Assert.Equal(ProcessManager.STATUS_RESULT_SUCCESS, manager.GetStatusCode(id));
                }
                // TakeoutResultTable hands a table out once: the second call for the same identity
                // returns null.
                Assert.Equal(17, manager.TakeoutResultTable("ConvertDataDB#" + Ymd1).Rows.Count);
                Assert.Null(manager.TakeoutResultTable("ConvertDataDB#" + Ymd1));
                Assert.Equal(2, manager.TakeoutResultTable("ConvertLogDB").Rows.Count);
                List<string> keys = _keys.ToList();
                Assert.Contains("ConvertDataDB#" + Ymd2 + " DATADBDONE=" + Ymd2, keys);
                // The log task reports WORKINGLOGDATE values in this order: Day1, Day2, then
                // "2100-01-01" last.
                Assert.Equal(new[] { Sample.Day1.ToString("yyyy-MM-dd"), Sample.Day2.ToString("yyyy-MM-dd"), "2100-01-01" },
                    keys.Where(k => k.StartsWith("ConvertLogDB WORKINGLOGDATE=")).Select(k => k.Split('=')[1]));
                Assert.Contains(manager.getWorkerLog(0).Concat(manager.getWorkerLog(1)), l => l.Contains(": Succeeded, type=CONVERT_DATADB"));
                // Timing entries for worker 0 come in pairs, so the count is even and at least 2.
                Assert.True(manager.GetTiming(0).Count >= 2 && manager.GetTiming(0).Count % 2 == 0);
                Assert.True(File.Exists(export + "datadb/" + Ymd2 + "/DEV_HOUR_PD_" + Ymd2 + ".csv"));
                Assert.Single(Directory.GetFiles(export + "datadb/" + Ymd2, "LOG*.log"));
                manager.Stop();
            }
        }

        [Fact]
        public void FailedAndUnstartableTasksDoNotStopTheOthers()
        {
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            // BreakDay replaces a table with a single-column one, so the Ymd1 task starts but
            // fails.
            Sample.BreakDay(source, Ymd1);
            ProcessManager manager = new ProcessManager();
            manager.Start(0);
            // This context reuses Ymd2's parameters under its own identity so it does not clash
            // with the real Ymd2 task. Its program path does not exist.
            ProcessContext missing = DayContext(source, export, "", Ymd2);
            missing._TaskIdentity = "NoProgram";
            missing._ExePath = Path.Combine(WorkerRun.Folder, "NoSuchTask.exe");
            manager.AddContext(missing);
            manager.AddContext(DayContext(source, export, "", Ymd1));
            manager.AddContext(DayContext(source, export, "", Ymd2));
            WaitAllDone(manager);
            Assert.Equal(ProcessManager.STATUS_START_FAILED, manager.GetStatusCode("NoProgram"));
            Assert.Equal(ProcessManager.STATUS_RESULT_FAILED, manager.GetStatusCode("ConvertDataDB#" + Ymd1));
            Assert.Equal(ProcessManager.STATUS_RESULT_SUCCESS, manager.GetStatusCode("ConvertDataDB#" + Ymd2));
            // GetFailedIdentity includes both result failures and start failures. Its order is not
            // fixed, so it is sorted before comparing.
            Assert.Equal(new[] { "ConvertDataDB#" + Ymd1, "NoProgram" }, manager.GetFailedIdentity().OrderBy(s => s));
            manager.Stop();
        }

        [Fact]
        public void StopCancelsRunningWorkers()
        {
            string source = Sample.Build(), export = Sample.NewFolder() + "/";
            // The recursive query inserts rows with ids 10 to 400000, which is 399,991 rows dated
            // Day1. This keeps the log task busy long enough to be stopped while running.
            Sample.Sql(source + "/logdb.mdb", "WITH RECURSIVE n(i) AS (SELECT 10 UNION ALL SELECT i + 1 FROM n WHERE i < 400000) "
                + "INSERT INTO logrecords SELECT i, '" + Sample.Day1.ToString("yyyy-MM-dd") + " 09:00:00', '101', 'row' FROM n");
            ProcessManager manager = new ProcessManager();
            manager.Start(0);
            Dictionary<string, object> log = WorkerRun.Task("CONVERT_LOGDB", source, export, "");
            log["DATA_DATE:"] = Ymd2;
            manager.AddContext(Context("ConvertLogDB", log));
            // This waits up to 300 × 50 ms = 15 s for the worker to report any progress.
            for (int i = 0; i < 300 && manager.GetProgress("ConvertLogDB") == 0; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(ProcessManager.STATUS_RUNNING, manager.GetStatusCode("ConvertLogDB"));
            // After Stop(3000) the task must read as canceled, and /proc must show no
            // MigrateTask.exe child of this process still alive.
            manager.Stop(3000);
            Assert.Equal(ProcessManager.STATUS_CANCELED, manager.GetStatusCode("ConvertLogDB"));
            Assert.Empty(Sample.Workers());
        }
    }
}
