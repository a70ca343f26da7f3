/*
 * Schedules ProcessContext jobs onto a fixed number of ProcessCaller slots from one background
 * thread. It keeps per-task status, progress, text, logs and result tables for callers to poll.
 * Start sizes the slots, creates the queue and dictionaries, and releases start tokens into
 * _semProcess. AddContext then queues work, and the scheduler loop alternates between polling
 * running slots (collecting logs, storing results, freeing the slot and returning its token) and
 * spending a token to start the next queued context. An exclusive context makes the loop wait
 * until every slot is idle and run it alone; Stop signals _semStopManager and waits for the loop
 * to exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using PublicUtil;

namespace ProcessUtil
{
    public class ProcessManager
    {
        /// <summary>
        /// Codes kept per task in _taskStatus: 0 waiting, 1 running, 2 success, and negative values
        /// for start failure, result failure and cancellation.
        /// </summary>
        public const long STATUS_IDLE = 0;
        public const long STATUS_RUNNING = 1;
        public const long STATUS_RESULT_SUCCESS = 2;
        public const long STATUS_START_FAILED = -1;
        public const long STATUS_RESULT_FAILED = -2;
        public const long STATUS_CANCELED = -3;

        private Thread _ManagerThread;

        /// <summary>
        /// 1 while no scheduler loop runs; Start sets 0, the loop sets 1 on exit, and Stop polls
        /// this value.
        /// </summary>
        private long _Stopped = 1; //default:stopped
        /// <summary>
        /// Above 0, only one start token stays in circulation; the scheduler clears it on the next
        /// normal dequeue and sets it to 1 after starting an exclusive context.
        /// </summary>
        public long _SingleMode = 0; //all threads processing one job

        /// <summary>
        /// Slot count; set it before Start, which sizes the slot, log and timing lists and the
        /// semaphore maximum from it.
        /// </summary>
        public int _MaxProcess = 2; // Max process thread number.
        public string _ManagerName = "Process Manager Thread";
        /// <summary>
        /// Start tokens: each running slot holds one, and the maximum count is _MaxProcess, so a
        /// release beyond it throws SemaphoreFullException.
        /// </summary>
        private SemaphoreSlim _semProcess = null;
        /// <summary>
        /// Holds at most one signal; Stop releases it, and the scheduler polls it on every loop.
        /// </summary>
        private SemaphoreSlim _semStopManager = null;
        private WaitHandle[] _semWaitFor = null;

        private ConcurrentQueue<ProcessContext> _contextQueue = null;
        /// <summary>
        /// Both counters grow with each AddContext and reset in Start; _Finished, _Success and
        /// _Failed grow as tasks end or fail to start.
        /// </summary>
        private long _totalScheduled = 0; //for upper modules' tracking.
        private int _Total = 0;
        private int _Finished = 0;
        private int _Success = 0;
        private int _Failed = 0;
        private readonly object _lockManager = new object();
        /// <summary>
        /// Index i is worker slot i; null means the slot is free.
        /// </summary>
        private List<ProcessCaller> _RunningProcess = new List<ProcessCaller>(); // Current running task, both for consumer and current running task monitor
        /// <summary>
        /// Per-slot log lines, capped at 256 by dropping the oldest.
        /// </summary>
        private List<ConcurrentQueue<String>> _WorkerLogQueue = new List<ConcurrentQueue<string>>();
        /// <summary>
        /// Per-slot tick lists alternating start and end; an odd count means a task in that slot is
        /// still running.
        /// </summary>
        private List<List<Int64>> _WorkerTiming = new List<List<Int64>>();
        /// <summary>
        /// Per-task log lines keyed by identity, capped at 128.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<String>> _TaskLogQueue = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        /// <summary>
        /// Identities that ended with a result code of 0 or less, or that failed to start;
        /// GetFailedIdentity drains it.
        /// </summary>
        private ConcurrentQueue<string> _failedIdentity = null;
        private Dictionary<string, long> _lastProgress = null;
        private Dictionary<string, string> _lastInfo = null;
        private Dictionary<string, Int64> _taskStatus = null;
        private Dictionary<string, DataTable> _ResultTables = null;
        /// <summary>
        /// The exclusive context held back while the scheduler waits for every slot to empty.
        /// </summary>
        private ProcessContext _exclusiveContext = null;
        /// <summary>
        /// Context the scheduler is about to start; only ProcessScheduler writes it.
        /// </summary>
        private ProcessContext ctx;

        static string _sRunPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The dictionaries and the queue stay null until Start, so GetIdentityList, GetStatusCode
        /// and AddContext throw if called first.
        /// </summary>
        public ProcessManager()
        {
            _SingleMode = 0;
            _MaxProcess = 2;
            _ManagerName = "Process Manager Thread";
            _semProcess = null;
            _Stopped = 1; //default:stopped
            _contextQueue = null;
            _totalScheduled = 0;
            _Total = 0;
            _Finished = 0;
            _Success = 0;
            _Failed = 0;

            _RunningProcess = new List<ProcessCaller>();
            _WorkerLogQueue = new List<ConcurrentQueue<String>>();
            _WorkerTiming = new List<List<Int64>>();
            _TaskLogQueue = new ConcurrentDictionary<string, ConcurrentQueue<String>>();
            _lastInfo = null;
            _taskStatus = null;
            _ResultTables = null;
        }

        /// <summary>
        /// Start manager 
        /// </summary>
        /// <param name="singleMode">greater than 0 starts with a single processing slot</param>
        public bool Start(int singleMode = 0)
        {
            _SingleMode = singleMode;
            // On a restart the previous semaphores are disposed before new ones replace them.
            if (_semProcess != null)
            {
                _semProcess.Dispose();
                _semStopManager.Dispose();
            }

            _totalScheduled = 0;
            _Total = 0;
            _Finished = 0;
            _Success = 0;
            _Failed = 0;
            // Both semaphores start at 0, so the scheduler thread can take nothing until the
            // release at the end of Start.
            _semProcess = new SemaphoreSlim(0, _MaxProcess);
            _semStopManager = new SemaphoreSlim(0, 1);
            _semWaitFor = new WaitHandle[2] { _semStopManager.AvailableWaitHandle, _semProcess.AvailableWaitHandle };

            _contextQueue = new ConcurrentQueue<ProcessContext>();
            _failedIdentity = new ConcurrentQueue<string>();
            _exclusiveContext = null;

            _RunningProcess.Clear();
            _WorkerLogQueue.Clear();
            _WorkerTiming.Clear();
            _TaskLogQueue.Clear();

            // Lists get exactly _MaxProcess entries, so slot indices 0.._MaxProcess-1 are valid
            // everywhere.
            for (int i = 0; i < _MaxProcess; i++)
            {
                _RunningProcess.Add(null);
                _WorkerLogQueue.Add(new ConcurrentQueue<string>());
                _WorkerTiming.Add(new List<long>());
            }

            _lastProgress = new Dictionary<string, long>();
            _lastInfo = new Dictionary<string, string>();
            _taskStatus = new Dictionary<string, long>();
            _ResultTables = new Dictionary<string, DataTable>();

            // _Stopped is set to 0 before the thread starts, so a Stop right after Start sees the
            // loop as running.
            Interlocked.Exchange(ref _Stopped, 0);
            _ManagerThread = new Thread(ProcessScheduler);
            _ManagerThread.Name = _ManagerName;
            _ManagerThread.IsBackground = true;
            _ManagerThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            // The manager itself is the thread argument and is cast back in ProcessScheduler.
            _ManagerThread.Start(this);

            // Example with _MaxProcess 2: normal mode gives 2 tokens, so two contexts can run at
            // once; single mode gives 1.
            if (_SingleMode > 0)
                _semProcess.Release(); // adding one processing start;
            else
                _semProcess.Release(_MaxProcess); // adding max(2) processing start;
            return true;
        }

        private void FinallyDebugView()
        {
            foreach (var v in _taskStatus)
            {
            }

            foreach (var v in _ResultTables)
            {
                var dt = v.Value;
            }
        }

        /// <summary>
        /// Renders a table as text lines: column names, types, primary-key order, defaults, row
        /// count, then one line per row. Each line is built with a leading delimiter that Substring
        /// removes, e.g. columns Id and Name give 'Id,Name'.
        /// </summary>
        public static string DumpTable(DataTable tbl, string strDelimiter = ",")
        {
            StringBuilder str = new StringBuilder();
            string strColumnName = "";
            foreach (DataColumn s in tbl.Columns)
            {
                strColumnName += strDelimiter;
                strColumnName += s.ColumnName;
            }
            if (strColumnName != "")
                strColumnName = strColumnName.Substring(strDelimiter.Length);
            str.Append("Column Name: " + strColumnName + "\r\n");

            strColumnName = "";
            foreach (DataColumn s in tbl.Columns)
            {
                strColumnName += strDelimiter;
                strColumnName += s.DataType;
            }
            if (strColumnName != "")
                strColumnName = strColumnName.Substring(strDelimiter.Length);
            str.Append("Column Type: " + strColumnName + "\r\n");


            List<string> lkeys = new List<string>();
            for (int i = 0; i < tbl.PrimaryKey.Length; i++)
            {
                lkeys.Add(tbl.PrimaryKey[i].ColumnName);
            }

            strColumnName = "";
            foreach (DataColumn s in tbl.Columns)
            {
                strColumnName += strDelimiter;
                // Key order is the 1-based position in PrimaryKey, matched case-insensitively, or
                // 0 otherwise; with key (Id), columns Id and Name read '1,0'.
                string strKeyOrder = "0";
                for (int i = 0; i < lkeys.Count; i++)
                {
                    if (s.ColumnName.Equals(lkeys[i], StringComparison.CurrentCultureIgnoreCase))
                    {
                        strKeyOrder = String.Format("{0}", i + 1);
                        break;
                    }
                }
                strColumnName += strKeyOrder;
            }
            if (strColumnName != "")
                strColumnName = strColumnName.Substring(strDelimiter.Length);
            str.Append("Column Unique: " + strColumnName + "\r\n");

            strColumnName = "";
            foreach (DataColumn s in tbl.Columns)
            {
                strColumnName += strDelimiter;
                strColumnName += s.DefaultValue;
            }
            if (strColumnName != "")
                strColumnName = strColumnName.Substring(strDelimiter.Length);
            str.Append("Column Default: " + strColumnName + "\r\n");

            str.Append("Row Count: " + tbl.Rows.Count + "\r\n");
            for (int i = 0; i < tbl.Rows.Count; i++)
            {
                strColumnName = "";
                for (int j = 0; j < tbl.Columns.Count; j++)
                {
                    strColumnName += strDelimiter;
                    // Non-null DateTime values use a fixed 24-hour format; a DBNull value prints
                    // as an empty string.
                    if (tbl.Columns[j].DataType == Type.GetType("System.DateTime") && !tbl.Rows[i].IsNull(j))
                    {
                        strColumnName += ((DateTime)tbl.Rows[i].ItemArray[j]).ToString("yyyy-MM-dd HH:mm:ss"); // 2015-11-28 15:39:21
                    }
                    else
                        strColumnName += tbl.Rows[i].ItemArray[j].ToString();
                }
                if (strColumnName != "")
                    strColumnName = strColumnName.Substring(strDelimiter.Length);
                // The row index is zero-padded to four digits, e.g. '  #0007: ...'.
                str.Append(String.Format("  #{0:0000}: {1}", i, strColumnName) + "\r\n");
            }

            return str.ToString();
        }

        /// <summary>
        /// Drains the queue, so each failed identity is returned once; a later call gets only
        /// failures recorded since.
        /// </summary>
        public List<string> GetFailedIdentity()
        {
            List<string> ret = new List<string>();
            String s = "";
            while (_failedIdentity.TryDequeue(out s))
            {
                ret.Add(s);
            }
            return ret;
        }

        /// <summary>
        /// waiting and clean manager, for multiple use.
        /// </summary>
        public void Stop(int timeout = 3000)
        {
            // Calling Stop before Start throws, because _semStopManager is still null.
            _semStopManager.Release(); //to stop manager thread.

            int i = 0;
            // Polls every 50 ms; with the default 3000 the limit is passed after 61 sleeps (i =
            // 3050), and then the slots are terminated and the thread aborted.
            while (_Stopped == 0)
            {
                System.Threading.Thread.Sleep(50);

                i += 50;
                if (i > timeout) // wait max 3 senconds
                {
                    try
                    {
                        if (_ManagerThread != null)
                        {
                            KillAll();
                            _ManagerThread.Abort();
                        }
                    }
                    catch (Exception e) { }
                    break;
                }
            }

            FinallyDebugView();
        }

        /// <summary>
        /// Needs Start first. The status becomes STATUS_IDLE, and a fresh log queue replaces any
        /// earlier one for the same identity; a duplicate identity still counts as a separate task
        /// in _Total.
        /// </summary>
        public bool AddContext(ProcessContext context)
        {
            SetStatusCode(context._TaskIdentity, 0);
            _TaskLogQueue[context._TaskIdentity] = new ConcurrentQueue<String>();
            _contextQueue.Enqueue(context);

            Interlocked.Increment(ref _totalScheduled);
            Interlocked.Increment(ref _Total);
            return true;
        }

        public long GetFinishedCount()
        {
            return _Finished;
        }

        public long GetTotalCount()
        {
            return _Total;
        }

        public long GetScheduled()
        {
            return _totalScheduled;
        }

        /// <summary>
        /// Also true when nothing was added, since both counts are then 0.
        /// </summary>
        public bool IsAllDone()
        {
            return _Finished == _Total;
        }

        public List<String> GetIdentityList()
        {
            List<String> ret = new List<string>();
            lock (_lockManager)
            {
                foreach (var v in _taskStatus.Keys)
                {
                    ret.Add(v);
                }
            }
            return ret;
        }

        public Int64 GetStatusCode(String identity)
        {
            lock (_lockManager)
            {
                if (_taskStatus.ContainsKey(identity))
                    return _taskStatus[identity];
                return STATUS_IDLE;
            }
        }

        /// <summary>
        /// Returns a copy of the slot's ticks; while a task runs, the current tick is appended so
        /// each pair gives a duration. E.g. [1000,1500,2000] at tick 2600 gives 500 ms finished and
        /// 600 ms so far. An index out of range gives an empty list.
        /// </summary>
        public List<Int64> GetTiming(int index)
        {
            List<Int64> ret = new List<long>();
            lock (_lockManager)
            {
                if (_WorkerTiming.Count > index)
                {
                    foreach (var v in _WorkerTiming[index])
                    {
                        ret.Add(v);
                    }
                    if ((ret.Count & 1) != 0) // running: add current tick
                        ret.Add(Environment.TickCount);
                }
            }

            return ret;
        }

        // caller query progress
        public long GetProgress(String identity)
        {
            const long dft = 0;
            lock (_lockManager)
            {
                if (_lastProgress == null)
                    return dft;
                // The identity is trimmed to match the trimmed keys the scheduler writes; before
                // Start the default 0 is returned.
                String name = identity.Trim();
                if (!_lastProgress.ContainsKey(name))
                    return dft;
                return _lastProgress[name];
            }
        }

        /// <summary>
        /// Also returns null before Start or when the finished task produced no table.
        /// </summary>
        public DataTable TakeoutResultTable(String identity)
        {
            lock (_lockManager)
            {
                if (_ResultTables == null)
                    return null;
                var name = identity.Trim();
                if (_ResultTables.ContainsKey(name))
                {
                    var dt = _ResultTables[name];
                    _ResultTables.Remove(name); // only once
                    return dt;
                }
                return null; // no valid result
            }
        }

        private void SetStatusCode(String identity, Int64 statusCode)
        {
            lock (_lockManager)
            {
                // Null or empty identities are ignored; Monitor locks are re-entrant, so callers
                // already holding _lockManager can call this.
                if (!String.IsNullOrEmpty(identity))
                    _taskStatus[identity] = statusCode;
            }
        }

        /// <summary>
        /// for debug view only
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public List<String> getWorkerLog(int index)
        {
            List<String> ret = new List<string>();
            lock (_lockManager)
            {
                // Drains the slot's queue under the lock; an index out of range returns null
                // rather than an empty list.
                if (_WorkerLogQueue.Count > index)
                {
                    while (_WorkerLogQueue[index].Count > 0)
                    {
                        try
                        {
                            String s;
                            _WorkerLogQueue[index].TryDequeue(out s);
                            ret.Add(s);
                        }
                        catch (Exception) { ; }
                    }
                }
                else
                    return null;
            }
            return ret;
        }

        public string GetLastInfo(string identity)
        {
            lock (_lockManager)
            {
                if (_lastInfo == null)
                    return "";
                // Returns an empty string before Start or for an unknown identity.
                String name = identity.Trim();
                if (!_lastInfo.ContainsKey(name))
                    return "";
                return _lastInfo[name];
            }
        }

        /// <summary>
        /// Cancels every occupied slot: status STATUS_CANCELED, Terminate with a 3000 ms wait, slot
        /// cleared, and any open timing pair closed with the current tick. The scheduler calls it
        /// on stop, and Stop calls it after its timeout.
        /// </summary>
        private void KillAll()
        {
            for (int i = 0; i < _MaxProcess; i++)
            {
                lock (_lockManager)
                {
                    if (_RunningProcess[i] != null)
                    {
                        SetStatusCode(_RunningProcess[i]._Identity, STATUS_CANCELED);
                        _RunningProcess[i].Terminate(3000);
                        _RunningProcess[i] = null;
                    }

                    if (_WorkerTiming.Count > i && (_WorkerTiming[i].Count & 1) != 0) // started but not finished
                        _WorkerTiming[i].Add(Environment.TickCount);
                }
            }
        }

        /// <summary>
        /// When Scheduler trigger,
        /// </summary>
        /// <param name="obj"></param>
        private void ProcessScheduler(object obj)
        {
            // Phases: NORMAL takes contexts from the queue; INIT waits for every slot to empty
            // after an exclusive context is found; EXCLUSIVE starts that context; EXCLUSIVE_DONE
            // waits for it to end before NORMAL resumes.
            const int SCHEDULER_INIT = 0;
            const int SCHEDULER_EXCLUSIVE = 1;
            const int SCHEDULER_EXCLUSIVE_DONE = 2;
            const int SCHEDULER_NORMAL = -1;

            ProcessManager manager = (ProcessManager)obj;

            int schedulerStep = SCHEDULER_NORMAL; // default: normal operation
            while (true)
            {
                // The 10 ms wait also paces the loop; a stop signal cancels running slots and
                // leaves the loop.
                if (manager._semStopManager.Wait(10)) //wait for stop flag,10ms 
                {
                    KillAll();
                    break;
                }

                // Stays true only if every slot is free after this pass; the INIT and
                // EXCLUSIVE_DONE phases wait on it.
                bool totalInactive = true;
                // Manage running process
                for (int i = 0; i < manager._MaxProcess; i++)
                {
                    if (_RunningProcess[i] == null) //NO processing task
                        continue;

                    ProcessCaller process = _RunningProcess[i];
                    // Records that _Finished was already incremented, so the catch block does not
                    // count the same task twice, e.g. when the finish callback throws.
                    bool counted = false;

                    try
                    {
                        // The exit state is read before the logs are drained, so output of a
                        // process that has just exited is still collected this pass.
                        bool finished = process.isProcessExited();

                        String identity = process._Identity.Trim();

                        // log part
                        lock (_lockManager)
                        {
                            String nextLog = "";
                            while (true)
                            {
                                // An empty string means no more log lines for now.
                                nextLog = process.ReadNextLog(true);
                                if (nextLog.Length <= 0) // EOF
                                    break;
                                if (_WorkerLogQueue != null)
                                {
                                    if (_WorkerLogQueue[i] != null)
                                    {
                                        _WorkerLogQueue[i].Enqueue(nextLog);
                                        // The oldest line is dropped past 256 entries, so each
                                        // slot keeps its latest lines.
                                        if (_WorkerLogQueue[i].Count > 256)
                                        {
                                            try
                                            {
                                                String s;
                                                _WorkerLogQueue[i].TryDequeue(out s);
                                            }
                                            catch (Exception) { ; }
                                        }
                                    }
                                }

                                if (_TaskLogQueue != null)
                                {
                                    // Only identities registered by AddContext have a task queue;
                                    // lines for other identities are not logged per task.
                                    if (_TaskLogQueue.ContainsKey(identity))
                                    {
                                        _TaskLogQueue[identity].Enqueue(nextLog);
                                        if (_TaskLogQueue[identity].Count > 128)
                                        {
                                            try
                                            {
                                                String s;
                                                _TaskLogQueue[identity].TryDequeue(out s);
                                            }
                                            catch (Exception) { ; }
                                        }
                                    }
                                }
                            }

                            // Progress and last info are refreshed on every pass, so polling
                            // callers see values at most one loop old.
                            if (_lastProgress != null)
                                _lastProgress[identity] = process.getProgress();

                            if (_lastInfo != null)
                                _lastInfo[identity] = process.GetLastInfo();
                        }

                        // result part
                        if (finished)
                        {
                            var resultCode = process.getResultCode();
                            // Only a result code above 0 counts as success; 0 and negative codes
                            // mark the task failed.
                            if (resultCode > 0)
                            {
                                Interlocked.Increment(ref manager._Success);
                                SetStatusCode(identity, STATUS_RESULT_SUCCESS);
                            }
                            else
                            {
                                _failedIdentity.Enqueue(identity);
                                Interlocked.Increment(ref manager._Failed);
                                SetStatusCode(identity, STATUS_RESULT_FAILED);
                            }

                            DataTable tbl = process.getResultTable();
                            lock (_lockManager)
                            {
                                if ((tbl != null) && (_ResultTables != null))
                                    _ResultTables[identity] = tbl;
                            }
                            // Counted once its status and result are stored, so IsAllDone never
                            // holds before they can be read.
                            Interlocked.Increment(ref manager._Finished);
                            counted = true;

                            // fetch all log before clean;
                            String rest;
                            do
                            {
                                rest = process.ReadNextLog(true);
                            } while (rest.Length > 0);

                            // Callbacks run synchronously on the scheduler thread, so a slow
                            // handler delays polling of the other slots.
                            if(_cbOnTaskFinished != null)
                            {
                                _cbOnTaskFinished(identity, "");
                            }

                            lock (_lockManager)
                            {
                                // The end tick closes the slot's timing pair before the slot is
                                // freed.
                                _WorkerTiming[i].Add(Environment.TickCount);
                                process.Terminate(3000);
                                _RunningProcess[i] = null;
                            }
                            // Returning the token lets the waiting-list section start another
                            // context.
                            manager._semProcess.Release();
                        }
                    }
                    catch (Exception e)
                    {
                        // On any exception the slot is cancelled and freed, its timing pair closed
                        // and its token returned, so a failing process does not keep its slot.
                        lock (_lockManager)
                        {
                            if (_RunningProcess[i] != null)
                            {
                                SetStatusCode(_RunningProcess[i]._Identity, STATUS_CANCELED);
                                _RunningProcess[i].Terminate(3000);
                            }
                            _RunningProcess[i] = null;
                            if ((_WorkerTiming[i].Count & 1) != 0) // started but not finished
                                _WorkerTiming[i].Add(Environment.TickCount);
                        }
                        if (!counted)
                            Interlocked.Increment(ref manager._Finished);
                        manager._semProcess.Release();
                    }

                    // sanity
                    if (_RunningProcess[i] != null)
                        totalInactive = false;
                }

                // INIT: once an exclusive context is held, no new work starts until every slot is
                // free, checked every 100 ms.
                if (schedulerStep == SCHEDULER_INIT)
                {
                    if (!totalInactive)
                    {
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    schedulerStep = SCHEDULER_EXCLUSIVE; // enter exclusive step
                }
                else if (schedulerStep == SCHEDULER_EXCLUSIVE_DONE) // exclusive thread done: # exclusive == 1
                {
                    // EXCLUSIVE_DONE: waits for the exclusive task's slot to be freed before
                    // normal scheduling resumes.
                    if (!totalInactive)
                    {
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }

                    schedulerStep = SCHEDULER_NORMAL; // exclusive done, back to normal mode
                }

                // Manage waiting list
                if (manager._semProcess.Wait(100))
                {
                    // With nothing queued, the token is given back. In normal mode this happens
                    // only while the count is below _MaxProcess, e.g. 2 drops to 1 and returns to
                    // 2. In single mode it happens only when no token is left, which keeps exactly
                    // one in circulation.
                    if ((schedulerStep <= SCHEDULER_NORMAL) && (manager._contextQueue.Count <= 0))
                    {
                        if(_SingleMode > 0)
                        {
                            if(manager._semProcess.CurrentCount == 0)
                                manager._semProcess.Release();
                        }
                        else
                        {
                            if (manager._semProcess.CurrentCount < manager._MaxProcess)
                                manager._semProcess.Release(); // refill token when whole was not fully occupied by the _contextQueue poped before
                        }
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }

                    if (schedulerStep <= SCHEDULER_NORMAL)
                    {
                        // A failed dequeue also returns the token.
                        if (!manager._contextQueue.TryDequeue(out ctx))
                        {
                            manager._semProcess.Release(); // refill token:
                            System.Threading.Thread.Sleep(100);
                            continue;
                        }

                        // Find exclusive context and setup 'exclusive' signal for works;
                        if (ctx._Exclusive)
                        {
                            // The exclusive context is kept aside and its token returned; the INIT
                            // phase then waits for running slots to drain.
                            _exclusiveContext = ctx;
                            manager._semProcess.Release();
                            schedulerStep = SCHEDULER_INIT; // switch to SCHEDULER_INIT next round;
                            continue;
                        }

                        // The first normal context after single mode clears that mode and, if the
                        // count is below _MaxProcess - 1, adds a token so more slots can start;
                        // with _MaxProcess 2 and count 0, the count becomes 1.
                        if(_SingleMode > 0)
                        {
                            Interlocked.Exchange(ref _SingleMode, 0);
                            if (manager._semProcess.CurrentCount < manager._MaxProcess - 1)
                                manager._semProcess.Release(); // set another token to make all thread work, then work done and saving (prepare for exclusive run)
                        }
                    }

                    if (schedulerStep == SCHEDULER_EXCLUSIVE)
                    {
                        // With every slot idle, one more free token is taken if any is left; with
                        // _MaxProcess 2 both tokens are then held, and only the exclusive task's
                        // finish returns one.
                        if (manager._semProcess.CurrentCount > 0) // wait every others are done! no more work started.
                            manager._semProcess.Wait();
                        // Single mode is set so the normal phase after the exclusive task runs
                        // with one token.
                        Interlocked.Exchange(ref _SingleMode, 1);
                        ctx = _exclusiveContext;
                        _exclusiveContext = null;
                        schedulerStep = SCHEDULER_EXCLUSIVE_DONE;
                    }

                    //Find empty slot, and start.
                    for (int i = 0; i < manager._MaxProcess; i++)
                    {
                        // The first free slot gets a new ProcessCaller built with its index.
                        if (_RunningProcess[i] == null)
                        {
                            _RunningProcess[i] = new ProcessCaller(i);
                            if (_RunningProcess[i].Start(ctx, false))
                            {

                                if (_cbOnTaskStarted != null)
                                {
                                    _cbOnTaskStarted(ctx._TaskIdentity, "");
                                }
                                // Status and start tick are recorded only after a successful
                                // start; the tick opens the slot's timing pair.
                                SetStatusCode(_RunningProcess[i]._Identity, STATUS_RUNNING);
                                lock (_lockManager)
                                    _WorkerTiming[i].Add(Environment.TickCount);
                                break;
                            }
                            else
                            {
                                SetStatusCode(_RunningProcess[i]._Identity, STATUS_START_FAILED);
                                // A task that cannot start is done as failed, or IsAllDone never holds.
                                _failedIdentity.Enqueue(_RunningProcess[i]._Identity);
                                Interlocked.Increment(ref manager._Finished);
                                Interlocked.Increment(ref manager._Failed);
                                // The token comes back at once, because no process holds the slot.
                                manager._semProcess.Release();
                                lock (_lockManager)
                                {
                                    _RunningProcess[i] = null;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Setting 1 on exit ends the polling loop in Stop.
            Interlocked.Exchange(ref _Stopped, 1);
        }

        /// <summary>
        /// Callback signature: the task identity and a parameter string, which the scheduler passes
        /// as empty in both calls.
        /// </summary>
        public delegate void DelegateOnSchedulerChanged(String taskID, String param);
        public DelegateOnSchedulerChanged _cbOnTaskStarted = null;
        public DelegateOnSchedulerChanged _cbOnTaskFinished = null;
    }

    /// <summary>
    /// Carries one object payload in _msg, set by the constructor.
    /// </summary>
    public class SchedulerChangedArgs : EventArgs
    {
        public SchedulerChangedArgs(object obj)
        {
            this._msg = obj;
        }
        public object _msg = new object();
    }
}
