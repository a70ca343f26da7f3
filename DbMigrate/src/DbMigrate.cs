/*
 * Exports dated history from a source installation into per-day CSV packages: the system database,
 * the per-day data databases and the log store. It can then hand the result to an external Java
 * utility for migration. Selecting a source runs CheckInstallation and Recalculating, which
 * validate the databases, rebuild the per-day status maps and estimate output size. Start spawns
 * ThreadPrepareTasks, which queues conversion tasks on _ProcessManager, and
 * ThreadCompressDailyBackup, which packs each day once OnProcessKeyValue reports it ready. The 200
 * ms timerUpdate tick polls progress, disk space and day changes, and closes a finished run
 * through buttonStart_Click with null arguments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Taskbar;
using MySql.Data.MySqlClient;
using ProcessUtil;
using PublicUtil;

namespace DbMigrate
{

public partial class DbMigrate : Form
{
    //
    // Resource String
    //
    public static String Utility_dup = "Have Alive Utility, exit this!";
    /// <summary>
    /// These strings and Utility_dup above are the exact lines the migration utility writes.
    /// migrateChecking compares each output line with them case-insensitively, so editing a text
    /// here stops that line from being recognized.
    /// </summary>
    public static String Utility_Migrate_wrongFile = "Migrate: Invalid file.";
    public static String Utility_Migrate_nospace = "Migrate: No enough free disk space.";
    public static String Utility_Migrate_migrateNotReady = "Migrate: Migrate failure (other reason).";
    public static String Utility_Migrate_StopService = "Migrate: Stopping service...";
    public static String Utility_Migrate_FailedStopService = "Migrate: Failed to stop service.";
    public static String Utility_Migrate_migrating = "Migrate: Migrating files...";
    public static String Utility_Migrate_DBfailed = "Migrate: DB Failed.";
    public static String Utility_Migrate_DBsuccess = "Migrate: DB Succeeded.";
    public static String Utility_Migrate_StartService = "Migrate: Starting service...";
    public static String Utility_Migrate_FailedStartService = "Migrate: Failed to start service.";
    public static String Utility_Migrate_successFinish = "Migrate: Succeeded finish.";
    //
    // Debug
    //
	private static bool _debugMode = false;
	/// <summary>
	/// With _debugMode false, DbMigrate_Load removes the first two pages of tabControlSource. With
	/// _SilentMode true, the validation paths skip their warning boxes but still return the same
	/// results.
	/// </summary>
	private static bool _SilentMode = false;

    /// <summary>
    /// Values held in _migrateState; the shown code sets it to Idle whenever a run or a failed
    /// migration ends.
    /// </summary>
    enum MigrateState
    {
        None = -1,
        Inited = 0,
        Idle = 1,
        Analyzing = 2,
        Running = 3,
        Ready2Finalize = 4,
        Ready2Migrate = 5,
    }

    MigrateState _migrateState = MigrateState.None;

	//        
	// Internal Variables
	//
	public const double COMPRESS_RATE = 0.14;
	/// <summary>
	/// Used by the estimate in ThreadSpaceCalculating. Raw estimated bytes are multiplied by
	/// COMPRESS_RATE and get 1024 bytes added per day. The result is multiplied by
	/// PACK_RESERVED_RATE and then by 2, or by 8 plus a fixed 1,048,576,000 bytes when _ecoDCPath
	/// is set and supported.
	/// </summary>
	public const double PACK_RESERVED_RATE = 1.50;
	/// <summary>
	/// Free-space floor in bytes. SecondProcessing aborts a running export below it, and
	/// ValidateContext refuses an export folder below it. Recalculating subtracts it from free
	/// space before comparing with the estimate.
	/// </summary>
	public const Int64 STOP_WHEN_LOWER_THAN = 524288000;
	/// <summary>
	/// CheckSysDBVersion accepts a system DB only when its DBVERSION equals this string exactly and
	/// its COMPATIBLEDB value does not sort above it.
	/// </summary>
	public const string COMPATIBLE_DBVERSION = "1.4.1.6";

	/// <summary>
	/// Set when a run starts. RefreshWorkerStatus adds _lastElapsed to now minus this to show total
	/// elapsed time, and buttonStart_Click compares its day with today to detect a midnight
	/// crossing.
	/// </summary>
	DateTime _started;
	/// <summary>
	/// Elapsed time of earlier runs, read from ELAPSED_TIME in data_status.xml at start, so the
	/// displayed elapsed time keeps accumulating across sessions.
	/// </summary>
	TimeSpan _lastElapsed;

	/// <summary>
	/// 1 while an export run is active, 0 otherwise. It is written with Interlocked because the
	/// compression thread loops on it; the timer polls workers and finishes runs only while it is
	/// positive.
	/// </summary>
	int _running;
    /// <summary>
    /// Run completion stage. 0 means working; 1 is set once IsAllFinished sees every scheduled task
    /// done. 2 is set when the compression thread has packed everything, or when ThreadPrepareTasks
    /// found nothing to do. -1 is set when SecondProcessing aborts for low disk space.
    /// IsAllFinished reports the run over for -1 and for 2.
    /// </summary>
    int _convertAllDone;
    /// <summary>
    /// Mode flags kept mutually exclusive by CheckAvailableButtonsWhenIdle. History mode
    /// (_nHistoryEnable 1) exports up to yesterday; migrate mode (_nMigrateEnable 1) also exports
    /// today together with the system DB. They steer the button text, the daily auto-start and the
    /// ConvertOption built at start.
    /// </summary>
    int _nHistoryEnable = 1;      
    int _nMigrateEnable = 0;
    bool _ecoSupported;

	//Region: Restore / Backup Status
	DateTime _convertHistoryEnd = DateTime.Now.AddDays(-1);
	/// <summary>
	/// Defaults only. CheckDataSourceDB overwrites type, name, host, port, user and password from
	/// the active dbsource row, resetting fields absent there to empty or 0.
	/// </summary>
	string _sDBType = "MySQL";
	string _dbHostPath = "";
	string _dbName = "";
	int _dbPort = 3306;
	string _dbUser = "root";
	string _dbPass = "password";

	/// <summary>
	/// Source installation folder, always ending in a backslash after CheckInstallation; sysdb.mdb
	/// and datadb\ are resolved under it.
	/// </summary>
	string _workSource = "";
    /// <summary>
    /// Export folder shown in textBoxExportTo; comboBoxSource_SelectedIndexChanged replaces it with
    /// the folder bound to the selected source.
    /// </summary>
    string _workDestination = AppDomain.CurrentDomain.BaseDirectory + @"backup\";
    /// <summary>
    /// Normalized export root ending in exactly one backslash, where packages, migration.tbk and
    /// the dailybackup files live. ValidateContext, DbMigrate_Load and buttonStart_Click rebuild it
    /// from textBoxExportTo.
    /// </summary>
    string _exportTo = "";
    /// <summary>
    /// The .migrate subfolder of _exportTo, holding config.xml, data_status.xml and log_status.xml.
    /// Its presence is what lets a non-empty export folder pass ValidateContext and
    /// buttonStart_Click.
    /// </summary>
    string _manageFolder = "";
	/// <summary>
	/// Subfolder of _exportTo passed to workers as EXPORT_RELATIVE and to BuildDailyBackup.
	/// buttonStart_Click deletes it after a run when DbAPI._deleteTempFiles is set.
	/// </summary>
	string _pathRelative = @"datadb\";


	/// <summary>
	/// Set as a side effect of GetEcoDbVersion and CheckSysDBVersion, then passed to workers as
	/// SYSDB and used to build the ID codebook.
	/// </summary>
	string _sysConnectString = "";
	/// <summary>
	/// Built by CheckDataSourceDB for MySQL sources and shared by every day. Access sources instead
	/// get a connection string per day file.
	/// </summary>
	string _mySqlConnectString = "";

	/// <summary>
	/// _synData guards _dataStatus, _exportStatus, _logStatus and _convertDates, which the UI, the
	/// worker callbacks and the compression thread all touch. _synLog serializes PostUserLog file
	/// appends, and _syncSummary guards _csvFinishedInfo.
	/// </summary>
	object _synData = new object();
	object _synLog = new object();
	object _syncSummary = new object();

    /// <summary>
    /// Day keys in yyyyMMdd form: _dataDates lists days with a data database and _logDates days
    /// with log entries. RescanDataHistory refills both.
    /// </summary>
    List<string> _dataDates = new List<String>();
    List<string> _logDates = new List<String>();
    /// <summary>
    /// _convertDates: bit 1 means the day has a data DB, bit 2 that it has log entries.
    /// RescanDataHistory builds it, and it serves as the list of days that exist.
    /// </summary>
    Dictionary<string, int> _convertDates = new Dictionary<string, int>();
                        
    /// <summary>
    /// Per-day progress over the whole date range. -1 marks a day with neither data nor log.
    /// Otherwise bit 1 means the data part needs no more work and bit 2 the log part, so 3 means
    /// the day can be, or has been, packed. A past day with only logs starts at 1 and becomes 3
    /// once its logs convert.
    /// </summary>
    Dictionary<string, int> _dataStatus = new Dictionary<string, int>();
    // "21" ==> Table3.CSV + Table4.CSV
    Dictionary<string, CsvInfo> _csvFinishedInfo = new Dictionary<string, CsvInfo>();
    /// <summary>
    /// Per-day key/value pairs from log_status.xml. buttonStart_Click reads the LOG_LAST_FILE,
    /// LOG_LAST_COUNT, LOG_LAST_ID and LOG_LAST_TUID entries of the latest day to resume the log
    /// export.
    /// </summary>
    Dictionary<string, Dictionary<string, string>> _logStatus = new Dictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// Contents of data_status.xml. Each packed day maps to "OK", alongside HISTORY_END (the last
    /// day of the complete history) and ELAPSED_TIME (accumulated ticks). Code that walks days
    /// filters the keys with IsInteger.
    /// </summary>
    Dictionary<string, string> _exportStatus = new Dictionary<string, string>();


    /// <summary>
    /// Set by the timer when the calendar day changes, or by buttonStart_Click after a run crossed
    /// midnight. The timer then rescans once the hour is 1 or later and no run is active.
    /// </summary>
    bool _newDayProcess = false;

    /// <summary>
    /// 0 during DbMigrate_Load so that filling comboBoxSource does not run the selection handler
    /// early; set to 1 as the last step of Load.
    /// </summary>
    int _uiLoaded = 0;
	
	/// <summary>
	/// Items are a three-letter type ("DAT" or "SYS") followed by the day as yyyy-MM-dd.
	/// OnProcessKeyValue enqueues them and ThreadCompressDailyBackup splits them at index 3.
	/// </summary>
	ConcurrentQueue<string> _dataCompressQueue = new ConcurrentQueue<string>();
	/// <summary>
	/// Days being estimated by ThreadSpaceCalculating, handed to WaitingForm as its msgQueue;
	/// Recalculating empties it before each estimate.
	/// </summary>
	ConcurrentQueue<string> _waitMsgQueue = new ConcurrentQueue<string>();

	/// <summary>
	/// Obtained lazily on a timer tick where the platform supports it and null otherwise; every use
	/// checks for null.
	/// </summary>
	private TaskbarManager _taskbarInstance = null;

    /// <summary>
    /// Filled by CheckGardeRo. _servicePath maps each found service name to its install folder.
    /// _runningService and _availableService hold the folder of the last sensor service found that
    /// is running or merely installed.
    /// </summary>
    List<String> _serviceList = new List<String>();
    string _runningService = "";
    string _availableService = "";
    string _ecoDCPath = "";
    bool _ecoDCSupported = false;

    /// <summary>
    /// Binds each source folder to its export folder and caches per-day row counts; its methods are
    /// keyed by _workSource or the combo text.
    /// </summary>
    gardeRoStatus _gardeRoStatus = new gardeRoStatus();
    Dictionary<string, string> _servicePath = new Dictionary<string, string>();

    /// <summary>
    /// True only after CheckInstallation has validated the source and, for MySQL, opened a test
    /// connection. Start is enabled from it throughout, and hasMigrateRequisite requires it.
    /// </summary>
    bool _dbConnectOK = false;
    //Migrating

    ProcessMonitor _migrateProcess = null;
    /// <summary>
    /// Outcome parsed from the utility output: 0 unknown, 1 after the DB-success line, -1 after any
    /// failure line. A later line overrides an earlier one, and only a positive value at exit
    /// counts as success.
    /// </summary>
    int _migrateResult = 0;

    /// <summary>
    /// Threads started by buttonStart_Click. Each sets its field to null when its method ends, and
    /// a stop aborts whichever is still set.
    /// </summary>
    Thread _threadPrepareTask = null;
    Thread _threadCompressTask = null;

	/// <summary>
	/// Modal wait dialog and worker used by Waiting4CalculatingDone; workerCompleted closes the
	/// dialog.
	/// </summary>
	WaitingForm _waitForm = null;
	BackgroundWorker _calcWorker = null;

    /// <summary>
    /// Category, counter and instance are assigned in SecondProcessing before each read.
    /// </summary>
    PerformanceCounter _cpuCounter = new PerformanceCounter();

	/// <summary>
	/// Position, size and text of the designer's first worker tab controls. They are captured in
	/// DbMigrate_Load so RecreateTab4Tasks can clone one tab per worker.
	/// </summary>
	Point _labelLocation = new Point(0, 0);
	Size _labelSize = new Size(0, 0);
	string _labelText = "";
	Point _listLocation = new Point(0, 0);
	Size _listSize = new Size(0, 0);

	/// <summary>
	/// Parallel to the pages of tabControlTask: one list box and one notify queue per worker.
	/// RefreshWorkerStatus indexes them by tab, so RecreateTab4Tasks must rebuild all three
	/// together.
	/// </summary>
	List<ListBox> _logForWorkers = new List<ListBox>();
	List<ConcurrentQueue<string>> _notifyForWorkers = new List<ConcurrentQueue<string>>();
	/// <summary>
	/// Cross-thread log queues drained on the UI thread by ThreadSafeLog. _threadLog lines go to
	/// the summary and to every worker tab; _userLog lines go to the user log list.
	/// </summary>
	private ConcurrentQueue<string> _threadLog = new ConcurrentQueue<string>();
	private ConcurrentQueue<string> _userLog = new ConcurrentQueue<string>();

	// about Shared Memory
	private MemoryMappedFile _mmfCodebook = null;
	/// <summary>
	/// Name of the shared-memory codebook passed to workers as CODE_BOOK; it stays empty when
	/// CreateMMF fails.
	/// </summary>
	private string _shmCodebookName = "";

	/// <summary>
	/// Row counters for a run. _rowTotal comes from ThreadPrepareTasks, _rowProgress is summed from
	/// worker progress, and _sumTotalResult from finished result tables. The time-left estimate
	/// divides by _rowProgress.
	/// </summary>
	private long _rowTotal;
	private long _rowProgress;
	private long _sumTotalResult;
	private DataTable _dtFinalResult;
	private double _estiFinalSize;

	/// <summary>
	/// Progress is sampled every _samplePeriod seconds, and the last _speedSamplePoints samples are
	/// kept: 11 samples give 10 differences, covering 100 seconds.
	/// </summary>
	long _samplePeriod = 10;
	long _speedSamplePoints = 11;
	List<long> _countInLastSeconds = new List<long>();

	/// <summary>
	/// Shared by both getString overloads and created on first use; _userCulture is set to "en" in
	/// DbMigrate_Load.
	/// </summary>
	static ResourceManager _resManager = null;
    public static System.Globalization.CultureInfo _userCulture = null;
	/// <summary>
	/// Runs the external worker processes; buttonStart_Click configures and starts it for each run.
	/// </summary>
	ProcessManager _ProcessManager = new ProcessManager();

	public delegate void LongTimeOperation(object obj);

	/// <summary>
	/// Timing chart view. _windowTicks is the visible span in Environment.TickCount milliseconds
	/// (one minute) and _windowOffset its left edge. _lastScaleX holds the pixels per tick last
	/// used by DrawTiming, and _paddingPixel the blank margin on each side.
	/// </summary>
	int _paddingPixel = 10;
	double _lastScaleX = 1.0;
	int _windowTicks = 1000 * 60 * 1;
	int _windowOffset = Environment.TickCount;

    /// <summary>
    /// Bitmap currently shown in pictureBoxTiming; RedrawTiming replaces it and disposes the
    /// previous one.
    /// </summary>
    Bitmap _bmpTiming;
    int _draggingState = -1;

    /// <summary>
    /// Form size right after loading, also applied as the minimum size.
    /// </summary>
    Size _initedSize = new Size();

	PointF _lastDrag = new PointF();

    /// <summary>
    /// Cursors built in DbMigrate_Load from embedded bitmaps; the grab cursor is set on the timing
    /// chart.
    /// </summary>
    Cursor _grab;
    Cursor _grabbing;

    /// <summary>
    /// Timestamps used by the timer. lastTimer detects the day change. The other three throttle the
    /// once-a-second processing, the worker refresh and the speed sampling through
    /// Environment.TickCount differences.
    /// </summary>
    DateTime lastTimer = DateTime.Now;
    long lastLogSeconds = Environment.TickCount;
    long lastUsageSeconds = Environment.TickCount;
    long lastSpeedSeconds = Environment.TickCount;

    /// <summary>
    /// Restores and raises the window when the NativeMethods.WM_SHOWME message arrives, then passes
    /// every message on to the base handler.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == NativeMethods.WM_SHOWME)
        {
            ShowMe();
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Called before the modal boxes that report a migration outcome or a disk shortage, so the
    /// message appears over other windows even when the form was minimized.
    /// </summary>
    void ShowMe()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        // get our current "TopMost" value (ours will always be false though)
        bool top = TopMost;
        // make our form jump to the top of everything
        TopMost = true;
        // set it back to whatever it was
        TopMost = top;
    }

	public DbMigrate()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Blocks the caller until delFunc finishes: the work runs on a BackgroundWorker while
	/// ShowDialog keeps the UI responsive, and workerCompleted closes the dialog. countDown and
	/// msgQueue are handed to the dialog.
	/// </summary>
	public void Waiting4CalculatingDone(int countDown, ConcurrentQueue<string> msgQueue, DoWorkEventHandler delFunc)
	{
		_waitForm = new WaitingForm();
		_waitForm.SetCountdown(countDown);
		_waitForm.msgQueue = msgQueue;
		_waitForm.StartPosition = FormStartPosition.CenterParent;

		_calcWorker = new BackgroundWorker();
		_calcWorker.WorkerReportsProgress = true;
		_calcWorker.DoWork += new DoWorkEventHandler(delFunc);
		_calcWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerCompleted);
		_calcWorker.ProgressChanged += new ProgressChangedEventHandler(workerProgressChanged);
		_calcWorker.RunWorkerAsync();
		_waitForm.ShowDialog();
	}
	
	private void workerProgressChanged(object sender, ProgressChangedEventArgs e)
	{
	}

	/// <summary>
	/// RunWorkerCompleted fires even when delFunc threw, so the dialog always closes and ShowDialog
	/// in Waiting4CalculatingDone returns.
	/// </summary>
	private void workerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		if (_waitForm != null)
		{
			_waitForm.CloseWithDelay();
		}
	}

    /// <summary>
    /// Turns cached per-table CSV info for one day into a table shaped like the database estimates
    /// (TableName, Rows, CsvSize, Columns, FailedRows, Date), so callers can merge either source.
    /// Tables whose names start with LOGRECORDS are left out, and an unknown date yields an empty
    /// table.
    /// </summary>
    DataTable CsvDataInfo2Table(Dictionary<string, List<CsvInfo>> tblListByDate, string date)
    {
        DataTable dt = new DataTable();
        dt.Columns.Add("TableName", typeof(String));
        dt.Columns.Add("Rows", typeof(int));
        dt.Columns.Add("CsvSize", typeof(int));
        dt.Columns.Add("Columns", typeof(int));
        dt.Columns.Add("FailedRows", typeof(int));
        dt.Columns.Add("Date", typeof(string));

        if (tblListByDate.ContainsKey(date))
        {
            foreach (CsvInfo info in tblListByDate[date])
            {
                if (info._tblName.StartsWith("LOGRECORDS"))
                {
                    continue;
                }

                DataRow row = dt.NewRow();
                row["TableName"] = info._tblName;
                row["Rows"] = info._tblRows;
                row["CsvSize"] = info._tblCsvSize;
                row["Columns"] = info._tblColumns;
                // FailedRows is fixed at 0 for cached entries.
                row["FailedRows"] = 0;
                row["Date"] = info._tblDay;
                dt.Rows.Add(row);
            }
        }

        return dt;
    }

	/// <summary>
	/// Runs on the BackgroundWorker during Recalculating and leaves the estimated final export size
	/// in _estiFinalSize. It estimates the log store, then each data day. Cached CsvInfo is reused
	/// for a day when _gardeRoStatus has it; otherwise the database is queried and the fresh result
	/// is cached for the next scan.
	/// </summary>
	private void ThreadSpaceCalculating(object sender, DoWorkEventArgs e)
	{
		MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "Scanning thread begin");

		Dictionary<string, List<CsvInfo>> tblListByDate = _gardeRoStatus.GetCalculatedByDate(_workSource);
		_estiFinalSize = 0.0;
        _dtFinalResult = new DataTable();
        _dtFinalResult.Columns.Add("TableName", typeof(String));
        _dtFinalResult.Columns.Add("Rows", typeof(int));
        _dtFinalResult.Columns.Add("CsvSize", typeof(int));
        _dtFinalResult.Columns.Add("Columns", typeof(int));
        _dtFinalResult.Columns.Add("FailedRows", typeof(int));
        _dtFinalResult.Columns.Add("Date", typeof(string));
        
		DataTable dtAll = new DataTable();

        // Fixed CSV options (comma, double quote, empty NULL, \r\n) are used for the estimate; the
        // form's format boxes are not read here.
        DbUtil.MigrateContext context = new DbUtil.MigrateContext();
        context._SYSDB = _sysConnectString;
        context._DATADB_TYPE = _sDBType;
        context._DATADB_NAME = _dbName;
        context._EXPORT_ROOT = _exportTo;
        context._EXPORT_RELATIVE = _pathRelative;
        context._COL_DELIMITER = ",";
        context._TEXT_ENCLOSER = "\"";
        context._NULL_FIELD = "";
        context._LINE_FEED = "\\r\\n";
        context._DATA_CONNECT = "";
        context._DATA_DATE = DateTime.Now.ToString("yyyyMMdd");
        context._LOG_LAST_FILE = "";
        context._LOG_LAST_COUNT = -1;
        context._LOG_LAST_ID = -1;
        context._LOG_LAST_TUID = -1;
        context._INCLUDE_SYSDB = "0";

        double estiSize = 0.0;

        // The log estimate seeds both dtAll and estiSize, and its rows are recorded through
        // UpdateCalculated.
        DataTable dt = Worker.DbWorker.ExportLogDbByDate(true, context);
        if (dt != null)
        {
            dtAll.Merge(dt);
            DbUtil.DbAPI.Estimate(dt, ref estiSize);

            // Update calculated rows
            _gardeRoStatus.UpdateCalculated(_workSource, dt);
        }
	
		// The loop runs over _dataDates, so days that have only logs are covered by the log
		// estimate above.
		List<string> logDates = _dataDates.ToList();
		logDates.Sort();

		List<double> subSize = new List<double>();

		for (int i = 0; i < logDates.Count; i++)
		{
			// Days are keyed without dashes. For the display form, a dash goes in at index 6 first
			// and then at 4, so the first insert does not shift the second position: yyyyMMdd
			// becomes yyyy-MM-dd.
			String shortDay = logDates[i].Replace("-", "");
			String longDay = shortDay;
			if (longDay.IndexOf("-") < 0)
			{
				longDay = longDay.Insert(6, "-");
				longDay = longDay.Insert(4, "-");
			}

			// Each day is queued for the wait dialog before its estimate starts.
			_waitMsgQueue.Enqueue(longDay);

            String connectString = _mySqlConnectString;
            // Access keeps one .mdb file per day under datadb\, so each day needs its own
            // connection string; MySQL uses the shared one.
            if (this._sDBType.Equals("Access", StringComparison.InvariantCultureIgnoreCase))
            {
                String folder = this._workSource;
                if (!folder.EndsWith("/") && !folder.EndsWith("\\"))
                {
                    folder = folder + "\\";
                }
                folder = folder + @"datadb\";
                string dbFile = String.Format(@"{0}ndatadb_{1}.mdb", folder, logDates[i]);
                connectString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbFile + ";Jet OLEDB:Database Password=root";
            }
            else if (this._sDBType.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
            {
                connectString = _mySqlConnectString;
            }

            context._DATA_DATE = logDates[i];
            context._DATA_CONNECT = connectString;
            context._INCLUDE_SYSDB = "0";

            // Cached per-day table info avoids re-querying days already estimated in an earlier
            // scan.
            if (tblListByDate.ContainsKey(shortDay))
            {
                dt = CsvDataInfo2Table(tblListByDate, logDates[i]);
            }
            else
            {
                // step 1. Calculating using DB
                dt = Worker.DbWorker.ExportDataDb(true, context);
            }

            if (dt != null)
            {
                double dbSize = 0.0;
                DbUtil.DbAPI.Estimate(dt, ref dbSize);

                if (!tblListByDate.ContainsKey(shortDay))
                {
                    _gardeRoStatus.UpdateCalculated(_workSource, dt);
                }

                subSize.Add(dbSize);
                estiSize += dbSize;

                dtAll.Merge(dt);
            }
            else
            {
                // A null table means the query for this day failed; the day adds nothing to the
                // estimate, and the lost connection is reported to the user.
                PostUserLog(string.Format(getString("dbConnectionLost")));
            }
		}

        // Sums the sizes of the nParal largest days, nParal being the worker count in
        // textBoxWorkers. subSize is sorted ascending, so these are its last entries.
        double maxSize = 0.0;
		subSize.Sort();
		int nParal = Convert.ToInt32(textBoxWorkers.Text); // use max as evaluation
        for (var cnt = Math.Max(0, subSize.Count - nParal); cnt < subSize.Count; cnt++)
		{
            maxSize += subSize[cnt];
		}

        // Worked example: 1,000,000 estimated bytes over 3 days gives 1,000,000 × 0.14 = 140,000,
        // plus 3 × 1024 = 143,072, times 1.5 = 214,608. That is then doubled to 429,216 bytes, or,
        // when the destination path is set and supported, multiplied by 8 and increased by
        // 1,048,576,000.
        _estiFinalSize = estiSize * COMPRESS_RATE;

        _estiFinalSize += 1024 * logDates.Count;
		_estiFinalSize *= PACK_RESERVED_RATE;        
		

		if (!String.IsNullOrEmpty(_ecoDCPath) && _ecoDCSupported)
		{
			_estiFinalSize *= 8;
			_estiFinalSize += 1024 * 1024 * 1000.0;	// Compatible issue
		}
        else
        {
            _estiFinalSize *= 2;
        }
        
        Int64 allRows = 0;
        for(int i = 0; i < dtAll.Rows.Count; i++)
        {
            allRows += Convert.ToInt32(dtAll.Rows[i]["Rows"]);
        }
		MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "Scanning thread end");
	}

    /// <summary>
    /// Looks up a UI string by key in the embedded uiLang resources for the named culture, creating
    /// the manager on first use. A key without an entry returns null.
    /// </summary>
    public static string getString(string enString, string langID)
    {
        if (_resManager == null)
        {
            _resManager = new ResourceManager("DbMigrate.lang.uiLang", typeof(DbMigrate).Assembly);
        }
        if (_resManager == null)
        {
            return enString;
        }
        return _resManager.GetString(enString, System.Globalization.CultureInfo.GetCultureInfo(langID));
    }

    /// <summary>
    /// Same lookup using _userCulture. Before DbMigrate_Load sets it, the culture is null and the
    /// resource manager uses the current UI culture.
    /// </summary>
    public static string getString(string enString)
    {
        if (_resManager == null)
        {
            _resManager = new ResourceManager("DbMigrate.lang.uiLang", typeof(DbMigrate).Assembly);
        }
        if (_resManager == null)
        {
            return enString;
        }
        return _resManager.GetString(enString, _userCulture);
    }

	/// <summary>
	/// Writes the current source path, export path and CSV options to config.xml in _manageFolder.
	/// The folder is created first, and other keys already in the file are kept. IsConfigChanged
	/// later compares the form against these values.
	/// </summary>
	public void SaveBackupConfig()
	{
		if (!System.IO.Directory.Exists(_manageFolder))
		{
			System.IO.Directory.CreateDirectory(_manageFolder);
		}

		Dictionary<string, string> pairs = PublicUtil.Common.LoadConfig(_manageFolder + "config.xml");
		if (pairs == null)
		{
			pairs = new Dictionary<string, string>();
		}

        pairs["PATH_GARDERO"] = comboBoxSource.Text.Trim();
		pairs["PATH_EXPORTTO"] = textBoxExportTo.Text.Trim();
		pairs["FIELD_DELIMITER"] = textBoxColDelimiter.Text.Trim();
		pairs["FIELD_NULL"] = textBoxNULL.Text.Trim();
		pairs["TEXT_ENCLOSER"] = textBoxTextEncloser.Text.Trim();
		pairs["LINE_FEED"] = textBoxLineFeed.Text.Trim();
		
		PublicUtil.Common.SaveConfig(_manageFolder + "config.xml", pairs, "Config");
	}

	/// <summary>
	/// Lists config.xml in the summary and loads its values back into the form. A missing key
	/// leaves its field unchanged, and a missing .migrate folder means nothing is loaded or listed.
	/// </summary>
	public void ReloadBackupConfig()
	{
        Dictionary<string, string> pairs = new Dictionary<string, string>();

        if(!System.IO.Directory.Exists(_manageFolder))
		{
			return;
		}

        listBoxSummary.Items.Add("#################################################################################");

		pairs = PublicUtil.Common.LoadConfig(_manageFolder + "config.xml");
        if (pairs != null)
        {
            listBoxSummary.Items.Add("Migration Configurations:");
            foreach (string key in pairs.Keys)
            {
                listBoxSummary.Items.Add("    " + key + ": " + pairs[key]);
            }

            // FindString matches the first item that starts with the saved text, ignoring case.
            // Selecting it can raise comboBoxSource_SelectedIndexChanged.
            if (pairs.ContainsKey("PATH_GARDERO"))
            {
                string installDir = pairs["PATH_GARDERO"];
                int index = comboBoxSource.FindString(installDir);
                if (index >= 0)
                {
                    comboBoxSource.SelectedIndex = index;
                }
            }

            if (pairs.ContainsKey("PATH_EXPORTTO"))
            {
                textBoxExportTo.Text = pairs["PATH_EXPORTTO"];
            }

            if (pairs.ContainsKey("FIELD_DELIMITER"))
            {
                textBoxColDelimiter.Text = pairs["FIELD_DELIMITER"];
            }

            if (pairs.ContainsKey("FIELD_NULL"))
            {
                textBoxNULL.Text = pairs["FIELD_NULL"];
            }

            if (pairs.ContainsKey("TEXT_ENCLOSER"))
            {
                textBoxTextEncloser.Text = pairs["TEXT_ENCLOSER"];
            }

            if (pairs.ContainsKey("LINE_FEED"))
            {
                textBoxLineFeed.Text = pairs["LINE_FEED"];
            }
        }
        else
        {
            pairs = new Dictionary<string, string>();
        }

        listBoxSummary.Items.Add("#################################################################################");
	}

	/// <summary>
	/// Reloads _logStatus and _exportStatus from log_status.xml and data_status.xml under _synData
	/// and lists them in the summary. Every day already packed according to data_status.xml is
	/// marked 3 in _dataStatus. Both maps are reset to empty first, so a missing folder or file
	/// leaves them empty rather than stale.
	/// </summary>
	public void ReloadBackupContext()
	{
        lock (_synData)
        {
            _logStatus = new Dictionary<string, Dictionary<string, string>>();
            _exportStatus = new Dictionary<string, string>();

            if (System.IO.Directory.Exists(_manageFolder))
            {
                listBoxSummary.Items.Add("#################################################################################");


                _logStatus = PublicUtil.Common.LoadTreeConfig(_manageFolder + "log_status.xml");
                if (_logStatus != null)
                {
                    listBoxSummary.Items.Add("Log Status:");
                    foreach (string key in _logStatus.Keys)
                    {
                        listBoxSummary.Items.Add("    " + key + ":");
                        foreach (string child in _logStatus[key].Keys)
                        {
                            listBoxSummary.Items.Add("        " + child + ": " + _logStatus[key][child]);
                        }
                    }
                }
                else
                {
                    _logStatus = new Dictionary<string, Dictionary<string, string>>();
                }


                _exportStatus = PublicUtil.Common.LoadConfig(_manageFolder + "data_status.xml");
                if (_exportStatus != null)
                {
                    listBoxSummary.Items.Add("Backup Status:");
                    foreach (string key in _exportStatus.Keys)
                    {
                        listBoxSummary.Items.Add("    " + key + ": " + _exportStatus[key]);
                        // Only days already present in _dataStatus are marked; keys such as
                        // HISTORY_END fail IsInteger and are skipped.
                        if (PublicUtil.Common.IsInteger(key) && _dataStatus.ContainsKey(key))
                        {
                            _dataStatus[key] = 3; // packed
                        }
                    }
                }
                else
                {
                    _exportStatus = new Dictionary<string, string>();
                }
            }
        }
        // Recounts total and remaining days from the updated _dataStatus.
        UpdateFinished();

        listBoxSummary.Items.Add("#################################################################################");
	}

	/// <summary>
	/// Trims the saved status to the unbroken run of packed days that starts at the earliest known
	/// day, then saves both status files. Example: known days A&lt;B&lt;C&lt;D with A, B and D
	/// packed. The scan stops at C, so B is the last complete day, and D loses its entry and its
	/// dailybackup.bak file. If the earliest day is not packed, both maps are cleared.
	/// </summary>
	void SyncLogDataStatus(bool canceled = false)
	{
		List<String> allDays = new List<string>();
		lock(_synData)
		{
            foreach (string day in _convertDates.Keys)
            {
                allDays.Add(day);
            }
			allDays.Sort();

			string lastCompleteDay = "";
			for (int i = 0; i < allDays.Count; i++)
			{
                if (!_exportStatus.ContainsKey(allDays[i]))
                {
                    break;
                }
				lastCompleteDay = allDays[i];
			}

			if (string.IsNullOrEmpty(lastCompleteDay))
			{
				_exportStatus.Clear();
				_logStatus.Clear();
			}
			else
			{
                // A canceled run records the last contiguous packed day as HISTORY_END; a finished
                // run records _convertHistoryEnd, the end date set at start.
                if (canceled)
                {
                    _exportStatus["HISTORY_END"] = lastCompleteDay;
                }
                else
                {
				    _exportStatus["HISTORY_END"] = _convertHistoryEnd.ToString("yyyyMMdd");
                }

				for (int i = 0; i < allDays.Count; i++)
				{
					if (allDays[i].CompareTo(lastCompleteDay) > 0)
					{
                        if (_exportStatus != null && _exportStatus.ContainsKey(allDays[i]))
                        {
                            _exportStatus.Remove(allDays[i]);
                            // Remove backup, Gap creation -- remove anything after gap
                            try
                            {
                                // Backup files sit directly under _exportTo, named by the yyyyMMdd
                                // day followed by dailybackup.bak.
                                string filename = String.Format("{0}{1}dailybackup.bak", _exportTo, allDays[i]);
                                if (File.Exists(filename))
                                {
                                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "Delete backup because of gap: " + filename);
                                    File.Delete(filename);
                                }
                            }
                            catch (Exception)
                            { 
                            }
                        }
                        if (_logStatus != null && _logStatus.ContainsKey(allDays[i]))
						{
							_logStatus.Remove(allDays[i]);
						}
					}
				}
			}

            PublicUtil.Common.SaveTreeConfig(_manageFolder + "log_status.xml", _logStatus, "LogStatus");
            PublicUtil.Common.SaveConfig(_manageFolder + "data_status.xml", _exportStatus, "DataStatus");
		}
	}

	/// <summary>
	/// Reports whether the form differs from the saved config.xml, comparing trimmed values
	/// case-insensitively. Keys absent from the file never count as changed. A missing .migrate
	/// folder or file returns false, so a first run is never treated as a change.
	/// </summary>
	bool IsConfigChanged(string itemName = null)
	{
		if (!System.IO.Directory.Exists(_manageFolder))
		{
			return false;
		}


        Dictionary<string, string> pairs = PublicUtil.Common.LoadConfig(_manageFolder + "config.xml");
		if (pairs != null)
		{
            // With itemName given, the stored value under that key is compared only with the
            // source combo; callers pass PATH_GARDERO.
            if (!String.IsNullOrEmpty(itemName))
            {
                if (pairs.ContainsKey(itemName) && !(comboBoxSource.Text.Trim().Equals(pairs[itemName].Trim(), StringComparison.InvariantCultureIgnoreCase)))
                {
                    return true;
                }

                return false;
            }

            if (pairs.ContainsKey("PATH_GARDERO") && !(comboBoxSource.Text.Trim().Equals(pairs["PATH_GARDERO"].Trim(), StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }
			if (pairs.ContainsKey("PATH_EXPORTTO") && !(textBoxExportTo.Text.Trim().Equals(pairs["PATH_EXPORTTO"].Trim(), StringComparison.InvariantCultureIgnoreCase)))
			{
				return true;
			}
			if (pairs.ContainsKey("FIELD_DELIMITER") && !(textBoxColDelimiter.Text.Trim().Equals(pairs["FIELD_DELIMITER"].Trim(), StringComparison.InvariantCultureIgnoreCase)))
			{
				return true;
			}
			if (pairs.ContainsKey("FIELD_NULL") && !(textBoxNULL.Text.Trim().Equals(pairs["FIELD_NULL"].Trim(), StringComparison.InvariantCultureIgnoreCase)))
			{
				return true;
			}
			if (pairs.ContainsKey("TEXT_ENCLOSER") && !(textBoxTextEncloser.Text.Trim().Equals(pairs["TEXT_ENCLOSER"], StringComparison.InvariantCultureIgnoreCase)))
			{
				return true;
			}
			if (pairs.ContainsKey("LINE_FEED") && !(textBoxLineFeed.Text.Trim().Equals(pairs["LINE_FEED"].Trim(), StringComparison.InvariantCultureIgnoreCase)))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Builds the runtime UI state. A fresh ToolTip replaces the designer one, then cursors, export
	/// paths, CPU info and default CSV options are set. The worker tabs are reduced to one template
	/// and services are scanned. _uiLoaded is raised last, so the source handler ignores selection
	/// changes made while loading.
	/// </summary>
	private void DbMigrate_Load(object sender, EventArgs e)
	{
        toolTip = new System.Windows.Forms.ToolTip();

        toolTip.AutoPopDelay = 3000;
        toolTip.InitialDelay = 500;
        toolTip.ReshowDelay = 500;
        // Force the ToolTip text to be displayed whether or not the form is active.
        toolTip.ShowAlways = true;

		_userCulture = new System.Globalization.CultureInfo("en");

        // Must stay 0 until the end of Load; see the final Exchange.
        Interlocked.Exchange(ref _uiLoaded, 0);
		PublicUtil.MessageCenter.SetLoggerID("MASTER");

        _dbConnectOK = false;
        buttonStart.Enabled = false;

        buttonStart.Enabled = false;
        comboBoxSource.Enabled = false;

        Bitmap bmp = new Bitmap(global::DbMigrate.Properties.Resources.grab);
        IntPtr ptr = bmp.GetHicon();
        _grab = new Cursor(ptr);
        pictureBoxTiming.Cursor = _grab;
        
        Bitmap bmpHand = new Bitmap(global::DbMigrate.Properties.Resources.grabbing);
        IntPtr ptrHand = bmpHand.GetHicon();
        _grabbing = new Cursor(ptrHand);
        
        // Starts the timing chart one window-width in the past, so its right edge is now.
        _windowOffset = Environment.TickCount - _windowTicks;
		
		_resManager = new ResourceManager("DbMigrate.lang.uiLang",
              Assembly.GetExecutingAssembly());

		textBoxTimeLeft.BackColor = comboBoxSource.BackColor;
        textBoxExportTo.Enabled = false;

        // The default export folder lies under the executable; _exportTo and _manageFolder are
        // derived from the text box with exactly one trailing backslash.
        _workDestination = _workDestination.Replace("/", "\\");
        if (!_workDestination.EndsWith("\\"))
        {
            _workDestination += "\\";
        }
        textBoxExportTo.Text = _workDestination;

        string folder = textBoxExportTo.Text;
        if (folder.EndsWith(@"\") || folder.EndsWith(@"/"))
        {
            folder = folder.Substring(0, folder.Length - 1);
        }

        _exportTo = folder + @"\";
        _manageFolder = _exportTo + @".migrate\";

        int numberOfProcessors = 0;
        // Win32_ComputerSystem gives the physical processor count and is queried again below for
        // logical processors. Win32_Processor instances are summed for the core count.
        ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * from Win32_ComputerSystem");
        foreach (ManagementObject managementObject in mos.Get())
        {
            numberOfProcessors += Convert.ToInt32(managementObject["NumberOfProcessors"]);
        }
        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Number Of Physical Processors: {0} ", numberOfProcessors));

        int numberOfCores = 0;
        ManagementObjectSearcher mos1 = new ManagementObjectSearcher("Select * from Win32_Processor");
        foreach (ManagementObject managementObject in mos1.Get())
        {
            numberOfCores += Convert.ToInt32(managementObject["NumberOfCores"]);
        }
        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Number Of Cores: {0}", numberOfCores));

        this.textBoxCPUCore.Text = numberOfCores.ToString();

        int numberOfLogicalProcessors = 0;
        foreach (ManagementObject managementObject in mos.Get())
        {
            numberOfLogicalProcessors += Convert.ToInt32(managementObject["NumberOfLogicalProcessors"]);
        }
        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Number Of Logical Processors: {0}", numberOfLogicalProcessors));
        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Number Of Logical Processors: {0}", Environment.ProcessorCount));

        // Default worker count is half the cores, at least 1: 8 cores give 4 workers, 3 give 1,
        // and 1 gives 1.
        if (numberOfCores < 2)
        {
            this.textBoxWorkers.Text = "1";
        }
        else
        {
            this.textBoxWorkers.Text = (numberOfCores / 2).ToString();
        }

        // Starts the 200 ms timerUpdate polling loop for the life of the form.
        this.timerUpdate.Enabled = true;
        this.progressBar.Maximum = 100;

        // Default CSV format: comma, double quote, the escape text \r\n as typed, and an empty
        // NULL field. ReloadBackupConfig, run from ValidateContext, may replace them with saved
        // values.
        textBoxColDelimiter.Text = ",";
        textBoxTextEncloser.Text = "\"";
        textBoxLineFeed.Text = @"\r\n";
        textBoxNULL.Text = @"";

		{
			// Records the geometry of the template worker tab before the extra pages are removed;
			// RecreateTab4Tasks later rebuilds every page from these values.
			foreach (Control control in this.tabControlTask.TabPages[0].Controls)
			{
				if (control.Name.Equals("labelTask1"))
				{
					_labelLocation = control.Bounds.Location;
					_labelSize = control.Bounds.Size;
					_labelText = control.Text;
				}
				else if (control.Name.Equals("listBoxTaskLog1"))
				{
					_listLocation = control.Bounds.Location;
					_listSize = control.Bounds.Size;
				}
			}

			this.tabControlTask.TabPages[0].Text = getString("TabWorker") + "#1";
			while(tabControlTask.TabPages.Count > 1)
			{
				tabControlTask.TabPages.RemoveAt(tabControlTask.TabPages.Count - 1);
			}
		}

		this._logForWorkers.Clear();
        // Outside debug mode the summary and settings pages are removed, leaving the user log
        // page. Their controls still exist and keep their values, so textBoxWorkers and the CSV
        // boxes remain readable.
        if (!_debugMode)
        {
            this.tabControlSource.TabPages.RemoveAt(0);
            this.tabControlSource.TabPages.RemoveAt(0);
            // Mono shows no page once the selected one is removed: select the one left again.
            this.tabControlSource.SelectedIndex = -1;
            this.tabControlSource.SelectedIndex = 0;
        }

		PostUserLog(getString("msgToolStarted"));
        // Scans services; when no sensor service is installed it warns and asks the application to
        // exit.
        ReInitialize();

        // The combo is usable only when there is more than one source to choose from.
        this.comboBoxSource.Enabled = (this.comboBoxSource.Items.Count > 1);

		toolTip.SetToolTip(this.labelLineFeed, @"\r\n");
		toolTip.SetToolTip(this.labelNULL, @"\N");
		toolTip.SetToolTip(this.labelFieldDel, @",");
		toolTip.SetToolTip(this.labelTxtEncloser, @"""");
		// The worker label hint shows the core count minus 2.
		toolTip.SetToolTip(this.labelWorkers, (numberOfCores - 2).ToString());
		toolTip.SetToolTip(this.textBoxElapsed, getString("hintElapsed"));
		toolTip.SetToolTip(this.textBoxTimeLeft, getString("hintTimeLeft"));
		toolTip.SetToolTip(this.textBoxFreeSpace, getString("hintFree"));
		toolTip.SetToolTip(this.textBoxEstimate, getString("hintEstimate"));
		toolTip.SetToolTip(this.textBoxDaysLeft, getString("hintDaysLeft"));
		toolTip.SetToolTip(this.textBoxTotalDays, getString("hintTotalDays"));
		toolTip.SetToolTip(this.textBoxExportTo, getString("hintExportTo"));
		buttonStart.BringToFront();
        checkBoxMigrate.BringToFront();

        // Fixes the width at the loaded size while allowing the window to grow taller.
        this._initedSize = this.Size;
        this.MinimumSize = this.Size;
        this.MaximumSize = new Size(this.Size.Width, Int32.MaxValue);

        Interlocked.Exchange(ref _uiLoaded, 1);
	}

    /// <summary>
    /// Rescans installed services through CheckGardeRo; with neither sensor service present it
    /// warns and calls Application.Exit. That call returns to the caller, so the code after
    /// ReInitialize still runs before the form closes.
    /// </summary>
    private void ReInitialize()
    {
        // Scanning eco service path 
        _serviceList = CheckGardeRo();
        if (!_servicePath.ContainsKey("eco Sensors Monitor") && !_servicePath.ContainsKey("eco Sensors Master"))
        {
            MessageBox.Show(getString("NoGardeRo"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            Application.Exit();
        }
    }

	/// <summary>
	/// Reverse lookup in _servicePath: returns the service name whose folder is the same directory
	/// as installedPath, or an empty string.
	/// </summary>
	string GetProduceNameByPath(string installedPath)
	{
		foreach (String key in _servicePath.Keys)
		{
            if (PublicUtil.Common.IsSameDirectory(_servicePath[key], installedPath))
			{
				return key;
			}
		}

		return String.Empty;
	}

    /// <summary>
    /// Diagnostic check that runs only when a debuglog folder exists beside the executable. It logs
    /// every numeric subfolder of datadb under the export root, other than today, that has no .bak
    /// file whose first 8 characters match its name.
    /// </summary>
    void CheckResult()
    {
        if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "debuglog\\"))
        {
            return;
        }

        string[] files = Directory.GetFiles(_exportTo, "*.bak", SearchOption.TopDirectoryOnly);
        Dictionary<string, string> allbak = new Dictionary<string, string>();
        foreach (string file in files)
        {
            string name = Path.GetFileName(file);
            if (name.Length > 8)
            {
                allbak[name.Substring(0, 8)] = "OK";
            }
        }

        string[] dirs = Directory.GetDirectories(_exportTo + @"datadb");
        foreach (string path in dirs)
        {
            string dir = Path.GetFileName(path);
            if (PublicUtil.Common.IsInteger(dir))
            {
                if (!dir.Equals(DateTime.Now.ToString("yyyyMMdd")) && !allbak.ContainsKey(dir))
                {
                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Failed to create backup: {0}", dir));
                }
            }
        }
    }

	/// <summary>
	/// Detects installed services and fills _servicePath, comboBoxSource and the binding of each
	/// source to its backup folder. The destination service is checked first because its parent
	/// folder is passed to GetEcoBakPath for the sensor services. When both sensor services exist,
	/// the master one, checked last, ends up in _runningService and _availableService. Returns the
	/// sensor install folders in discovery order.
	/// </summary>
	List<string> CheckGardeRo()
	{
        _runningService = "";
        _availableService = "";
        _ecoDCPath = "";

        _gardeRoStatus.Clear();
        _servicePath.Clear();
        
        List<string> result = new List<String>();

        _ecoDCSupported = false;
        if (ServiceUtil.ServiceAPI.ServiceExists("ecoDCservice"))
        {
            string dcInstallDir = ServiceUtil.ServiceAPI.GetServiceInstallFolder("ecoDCservice");
            _servicePath["ecoDCservice"] = dcInstallDir;
            _ecoDCPath = dcInstallDir;

            Log4GardeRo("#################################################################");
            Log4GardeRo(String.Format("ecoDC installed @ {0}, {1}", dcInstallDir, ServiceUtil.ServiceAPI.GetServiceStatus("ecoDCservice")));
            
            // The registry version is compared as a string with DbAPI.minDestDcSysVersion;
            // migration is supported only at or above it.
            string ver = GetEcoDcVersion();
            if (ver.CompareTo(DbUtil.DbAPI.minDestDcSysVersion) >= 0)
            {
                _ecoDCSupported = true;
            }
            else
            {
                PostUserLog(getString("ecoDcNotSupported"));
                MessageBox.Show(this, getString("ecoDcNotSupported"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

            string ecoParent = PublicUtil.Common.GetParentFolder(_ecoDCPath);
            // Once the destination service is found, the export folder follows the source binding
            // and the folder button is disabled.
            this.buttonExportTo.Enabled = false;

            PostUserLog(String.Format(getString("msgFoundEcoPath"), "eco DC", PublicUtil.Common.GetParentFolder(dcInstallDir)));
        }

        if (ServiceUtil.ServiceAPI.ServiceExists("eco Sensors Monitor"))
        {
            String workDir = ServiceUtil.ServiceAPI.GetServiceInstallFolder("eco Sensors Monitor");
			
            _servicePath["eco Sensors Monitor"] = workDir;

            string bakDir = _gardeRoStatus.GetEcoBakPath(workDir, PublicUtil.Common.GetParentFolder(_ecoDCPath));
            _gardeRoStatus.UpdateEcoPathBinding(workDir, bakDir);

            Log4GardeRo("#################################################################");
            Log4GardeRo(String.Format("eco Sensors installed @ {0}, {1}", workDir, ServiceUtil.ServiceAPI.GetServiceStatus("eco Sensors Monitor")));

            if (ServiceUtil.ServiceAPI.IsServiceRunning("eco Sensors Monitor"))
            {
                _runningService = workDir;
            }

            _availableService = workDir;
            result.Add(workDir);

            // Items are added only once, so the repeated scans from buttonReset_Click do not
            // duplicate entries.
            if (!comboBoxSource.Items.Contains(workDir))
            {
                comboBoxSource.Items.Add(workDir);
            }
            PostUserLog(String.Format(getString("msgFoundEcoPath"), "eco Sensors", workDir));
        }

        if (ServiceUtil.ServiceAPI.ServiceExists("eco Sensors Master"))
        {
            String workDir = ServiceUtil.ServiceAPI.GetServiceInstallFolder("eco Sensors Master");

            _servicePath["eco Sensors Master"] = workDir;

            string bakDir = _gardeRoStatus.GetEcoBakPath(workDir, PublicUtil.Common.GetParentFolder(_ecoDCPath));
            _gardeRoStatus.UpdateEcoPathBinding(workDir, bakDir);
            
            Log4GardeRo("#################################################################");
            Log4GardeRo(String.Format("eco Sensors Master installed @ {0}, {1}", workDir, ServiceUtil.ServiceAPI.GetServiceStatus("eco Sensors Master")));

            if (ServiceUtil.ServiceAPI.IsServiceRunning("eco Sensors Master"))
            {
                _runningService = workDir;
            }

            _availableService = workDir;
            result.Add(workDir);

            if (!comboBoxSource.Items.Contains(workDir))
            {
                comboBoxSource.Items.Add(workDir);
            }
            PostUserLog(String.Format(getString("msgFoundEcoPath"), "eco Sensors Master", workDir));
        }

        // Unticks and hides the migrate box when any prerequisite is missing. During
        // DbMigrate_Load _dbConnectOK is still false, so this always applies there.
        if (!hasMigrateRequisite())
        {
            this.checkBoxMigrate.Enabled = false;
            this.checkBoxMigrate.Checked = false;
            this.checkBoxMigrate.Visible = this.checkBoxMigrate.Enabled;
        }
		return result;
	}

	/// <summary>
	/// Returns true once the run is over. When the process manager has scheduled tasks and all have
	/// finished, it refreshes status once more and advances _convertAllDone from 0 to 1; the
	/// compression thread later moves it to 2. The low-disk value -1 also counts as over.
	/// </summary>
	bool IsAllFinished()
	{
        if (_ProcessManager != null && _ProcessManager.GetScheduled() > 0 && _ProcessManager.IsAllDone() && _convertAllDone == 0)
        {
            RefreshWorkerStatus();
            Interlocked.Exchange(ref _convertAllDone, 1);
        }

        return (_convertAllDone < 0 || _convertAllDone >= 2);
	}

    /// <summary>
    /// Runs every 200 ms on the UI thread and drives each run: day-change handling, once-a-second
    /// checks, utility monitoring, worker refresh, finishing a run and draining the log queues.
    /// </summary>
    private void timerUpdate_Tick(object sender, EventArgs e)
    {
        if (!_newDayProcess)
        {
            DateTime now = DateTime.Now;

            // Compares the calendar day of this tick with the previous one to detect midnight.
            if (!now.ToString("yyyyMMdd").Equals(lastTimer.ToString("yyyyMMdd")))
            {
                _newDayProcess = true;
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("It's a new day: {0}", DateTime.Now.ToString("yyyyMMdd")));
            }
        }
        else
        {
            // After midnight the rescan waits until the hour is 1 or later and no run is going on;
            // a run's end schedules it again.
            if (_running <= 0 && Convert.ToInt32(DateTime.Now.ToString("HH")) >= 1)
            {
                _newDayProcess = false;
                // It may change so we need to rescan
                this.Recalculating();

                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Daily processing ..."));

                // Auto-starts only in history mode with existing progress and nothing running, so
                // the new day's export continues unattended. With null arguments buttonStart_Click
                // skips the running-utility check, and with migrate mode off its confirmation
                // boxes do not appear.
                if (_running <= 0 && _migrateProcess == null && _nHistoryEnable == 1 && _nMigrateEnable == 0 && _exportStatus != null && _exportStatus.Count > 0)
                {
                    buttonStart_Click(null, null);
                }
                else
                {
                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("_running: {0}, _migrateProcess: {1}, _nHistoryEnable: {2}, _nMigrateEnable: {3}, _exportStatus: {4}",
                        _running, _migrateProcess == null, _nHistoryEnable, _nMigrateEnable, (_exportStatus == null ? "null" : _exportStatus.Count.ToString())));
                }
            }
        }

        lastTimer = DateTime.Now;

        try
        {
            // The taskbar is set up lazily. Failures are swallowed and retried on later ticks
            // while the instance stays null.
            if (_taskbarInstance == null && TaskbarManager.IsPlatformSupported)
            {
                _taskbarInstance = TaskbarManager.Instance;
                if(_taskbarInstance != null)
                    _taskbarInstance.SetProgressState(TaskbarProgressBarState.Normal);
            }
        }
		catch (Exception)
		{
		}

        // TickCount differences throttle this to once a second even though the timer fires every
        // 200 ms.
        long diff = Environment.TickCount - lastUsageSeconds;
        if (diff >= 1000)
        {
            SecondProcessing();
            lastUsageSeconds = Environment.TickCount;
        }

        migrateChecking();

		if (_running > 0)
		{
            diff = Environment.TickCount - lastLogSeconds;
            // Throttled to 100 ms; with the 200 ms tick this refreshes on every tick.
            if (diff >= 100)
            {
                lastLogSeconds = Environment.TickCount;
                RefreshWorkerStatus();
            }

			// The finishing path logs the final counts, then calls buttonStart_Click with null
			// arguments, which that method treats as an automatic stop rather than a user cancel.
			if (IsAllFinished())
			{
                RefreshWorkerStatus();

                if (_dtFinalResult != null && _dtFinalResult.Rows.Count > 0)
                {
                    for (int cnt = 0; cnt < _dtFinalResult.Rows.Count; cnt++)
                    {
                        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("{0}: {1}", _dtFinalResult.Rows[cnt]["TableName"], _dtFinalResult.Rows[cnt]["Rows"]));
                    }
                }

                lock (_syncSummary)
                {
                    if (_csvFinishedInfo.Count > 0)
                    {
                        foreach (string key in _csvFinishedInfo.Keys)
                        {
                            MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("{0}: csv average size = {1} bytes", key, _csvFinishedInfo[key].GetAverageSize()));
                        }
                    }
                }


                this._threadLog.Enqueue(String.Format("Total rows converted: {0}/{1}", _sumTotalResult, _rowTotal));

                buttonStart_Click(null, null);
            }
            UpdateSpeed();
		}

        // Runs even when idle, so the day counts and any queued log lines keep updating.
        UpdateFinished();
        ThreadLog();
	}

    /// <summary>
    /// Polls the utility process started by CallUtility. Each new output line is logged and mapped
    /// to a localized user message; failure lines set _migrateResult to -1 and the DB-success line
    /// sets it to 1. When the process exits, success shows a message and exits the application. Any
    /// other outcome returns the form to idle so that a new run can start.
    /// </summary>
    private void migrateChecking()
    {
        if (_migrateProcess == null)
        {
            return;
        }

        List<string> lines = _migrateProcess.ReadLogs();
        foreach (string line in lines)
        {
			MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, line);
			// The utility strings share their names with resource keys, so each branch posts the
			// localized text stored under the same name.
			if (line.Equals(Utility_dup, StringComparison.InvariantCultureIgnoreCase))
			{
				_migrateResult = -1;
                PostUserLog(getString("Utility_dup"));
			}
			else if (line.Equals(Utility_Migrate_wrongFile, StringComparison.InvariantCultureIgnoreCase))
			{
				_migrateResult = -1;
                PostUserLog(getString("Utility_Migrate_wrongFile"));
			}
			else if (line.Equals(Utility_Migrate_nospace, StringComparison.InvariantCultureIgnoreCase))
			{
				_migrateResult = -1;
                PostUserLog(getString("Utility_Migrate_nospace"));
			}
			else if (line.Equals(Utility_Migrate_migrateNotReady, StringComparison.InvariantCultureIgnoreCase))
			{
				_migrateResult = -1;
                PostUserLog(getString("Utility_Migrate_migrateNotReady"));
			}
			else if (line.Equals(Utility_Migrate_StopService, StringComparison.InvariantCultureIgnoreCase))
			{
                PostUserLog(getString("Utility_Migrate_StopService"));
			}
			else if (line.Equals(Utility_Migrate_FailedStopService, StringComparison.InvariantCultureIgnoreCase))
			{
				_migrateResult = -1;
                PostUserLog(getString("Utility_Migrate_FailedStopService"));
			}
			else if (line.Equals(Utility_Migrate_migrating, StringComparison.InvariantCultureIgnoreCase))
			{
                PostUserLog(getString("Utility_Migrate_migrating"));
			}
			else if (line.Equals(Utility_Migrate_DBfailed, StringComparison.InvariantCultureIgnoreCase))
			{
				_migrateResult = -1;
                PostUserLog(getString("Utility_Migrate_DBfailed"));
			}
			else if (line.Equals(Utility_Migrate_DBsuccess, StringComparison.InvariantCultureIgnoreCase))
			{
				_migrateResult = 1;
                PostUserLog(getString("Utility_Migrate_DBsuccess"));
			}
			else if (line.Equals(Utility_Migrate_StartService, StringComparison.InvariantCultureIgnoreCase))
			{
                PostUserLog(getString("Utility_Migrate_StartService"));
			}
			else if (line.Equals(Utility_Migrate_FailedStartService, StringComparison.InvariantCultureIgnoreCase))
			{
                PostUserLog(getString("Utility_Migrate_FailedStartService"));
			}
			else if (line.Equals(Utility_Migrate_successFinish, StringComparison.InvariantCultureIgnoreCase))
			{
			}
		}

		// _migrateProcess is cleared first, so FormClosing and the daily auto-start no longer see
		// a utility running.
		if (_migrateProcess.isProcessExited())
		{
            _migrateProcess = null;
			if (_migrateResult > 0)
			{
                PostUserLog(getString("msgSuccessMigrate"));

				ShowMe();
				MessageBox.Show(getString("msgSuccessMigrate"), getString("Information"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				Application.Exit();
			}
			else
			{
                PostUserLog(getString("msgFailedMigrate"));
                ShowMe();
				MessageBox.Show(getString("msgFailedMigrate"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                Interlocked.Exchange(ref _running, 0);
                Interlocked.Exchange(ref _convertAllDone, 0);
                _migrateState = MigrateState.Idle;
                this.UpdateControls();
                this.buttonStart.Enabled = this._dbConnectOK;
                this.comboBoxSource.Enabled = true;
                UpdateButtonText();
            }
        }
    }

    /// <summary>
    /// Once-a-second housekeeping. It selects the first source if none is shown, updates the CPU
    /// load and, when the export folder exists, the free space and the estimate. Exceptions are
    /// logged to the user list and the debug log and then swallowed, so the timer keeps running.
    /// </summary>
    void SecondProcessing()
    {
		try
		{
            if(this.comboBoxSource.Items.Count > 0 && String.IsNullOrEmpty(this.comboBoxSource.Text)) 
            {
                this.comboBoxSource.SelectedIndex = 0;
            }

            _cpuCounter.CategoryName = "Processor";
            _cpuCounter.CounterName = "% Processor Time";
            _cpuCounter.InstanceName = "_Total";
			// PerformanceCounter.NextValue returns 0 on its first call, so the first displayed
			// load is 0%.
			this.textBoxCPULoad.Text = (Int32)_cpuCounter.NextValue()  + "%";

            if (!String.IsNullOrEmpty(textBoxExportTo.Text) && Directory.Exists(textBoxExportTo.Text))
            {
                Int64 freeSpace = PublicUtil.Common.GetDriveFreeSpace(textBoxExportTo.Text);
                // Below the floor a running export is flagged -1. The next timer tick finds the
                // run over, and buttonStart_Click shows the disk warning. The message line is
                // queued every second while space stays low, even when idle.
                if (freeSpace < STOP_WHEN_LOWER_THAN)
                {
                    if (_running > 0)  
                    {
                        Interlocked.Exchange(ref _convertAllDone, -1);
                    }
                    
                    this._threadLog.Enqueue(String.Format("Aborted because of low disk space"));
                }

                textBoxEstimate.Text = PublicUtil.Common.Size2GigaFormat((Int64) _estiFinalSize);
                textBoxFreeSpace.Text = PublicUtil.Common.Size2GigaFormat(freeSpace);
                freeSpace /= (1024 * 1024);
            }
		}
		catch (Exception e)
		{
            PostUserLog(e.Message);
            String dbgBlock = String.Format("\r\n{0}\r\n{1}\r\n{2}\r\n", comboBoxSource.Text, e.Message, e.StackTrace);
            MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, dbgBlock);
		}
	}

	/// <summary>
	/// Samples _rowProgress every _samplePeriod seconds and colors the time-left box by how steady
	/// the speed is. With all 11 samples it takes the 10 differences, averages the positive ones
	/// and divides their spread by that average. Below 0.1 gives Lime, below 0.2 GreenYellow,
	/// otherwise Orange; until the window fills, the box stays Orange.
	/// </summary>
	private void UpdateSpeed()
	{
		long diff = Environment.TickCount - lastSpeedSeconds;

		if (diff >= _samplePeriod * 1000)
		{
            lastSpeedSeconds = Environment.TickCount;
			_countInLastSeconds.Add(_rowProgress);
			while (_countInLastSeconds.Count > _speedSamplePoints)
			{
				_countInLastSeconds.RemoveAt(0);
			}
			if (_countInLastSeconds.Count < _speedSamplePoints)
			{
				textBoxTimeLeft.BackColor = Color.Orange;
			}

			if (_countInLastSeconds.Count >= _speedSamplePoints)
			{
				int nChanges = 0;
				double nAvg = 0.0;
				long[] samples = new long[_speedSamplePoints - 1];
				for (int cnt = 1; cnt < _speedSamplePoints; cnt++)
				{
					samples[cnt - 1] = _countInLastSeconds[cnt] - _countInLastSeconds[cnt - 1];
					nAvg += samples[cnt - 1];
                    if (samples[cnt - 1] > 0)
                    {
                        nChanges++;
                    }
				}

                // Mean and spread both divide by the count of positive differences, while the
                // spread sums over all ten. Example: five differences of 100 and five of 0 give a
                // mean of 100 and a spread of √(50,000/5) = 100, so the ratio is 1.0 and the box
                // turns Orange; ten differences of 100 give 0 and Lime.
                if (nChanges > 0)
                {
                    nAvg = nAvg / nChanges;
                    double total = 0.0;
                    int i;
                    for (i = 0; i < _speedSamplePoints - 1; i++)
                    {
                        total += (samples[i] - nAvg) * (samples[i] - nAvg);
                    }
                    total = total / nChanges;
                    total = Math.Sqrt(total);
                    double variance = total / (double)nAvg;

                    if (variance < 0.1)
                    {
                        textBoxTimeLeft.BackColor = Color.Lime;
                    }
                    else if (variance < 0.2)
                    {
                        textBoxTimeLeft.BackColor = Color.GreenYellow;
                    }
                    else
                    {
                        textBoxTimeLeft.BackColor = Color.Orange;
                    }

                    string sWorkerDetail = "";
                    for (int cnt = 0; cnt < _speedSamplePoints - 1; cnt++)
                    {
                        if (cnt > 0)
                        {
                            sWorkerDetail += ",";
                        }
                        sWorkerDetail += String.Format("{0}", samples[cnt]);
                    }
                }
			}
		}
	}

    /// <summary>
    /// Recounts the day boxes under _synData. Total counts every day not marked -1, plus today if
    /// it is absent. Complete counts days at 3 other than today, plus one when migration.tbk
    /// exists. Example: five days at 3, one at 1, today absent and no tbk gives a total of 7 with 2
    /// left.
    /// </summary>
    private void UpdateFinished()
    {
        lock (_synData)
        {
            int total = 0;
            int complete = 0;
            string yyyyMMdd = DateTime.Now.ToString("yyyyMMdd");
            foreach (string key in _dataStatus.Keys)
            {
                if (_dataStatus[key] >= 0)
                {
                    total++;
                }
                if (_dataStatus[key] >= 3 && !key.Equals(yyyyMMdd))
                {
                    complete++;
                }
            }

            if (!_dataStatus.ContainsKey(yyyyMMdd))
            {
                total++;
            }

            if (System.IO.File.Exists(_exportTo + "migration.tbk"))
            {
                complete++;
            }

            this.textBoxTotalDays.Text = total.ToString();
            this.textBoxDaysLeft.Text = (total - complete).ToString();
        }
    }
	
	/// <summary>
	/// Called on the UI thread while running. It collects progress and result tables from the
	/// process manager and updates the per-table summary, progress bar, taskbar, elapsed and
	/// remaining time. It then appends each worker's new log lines to its tab and redraws the
	/// timing chart with its window ending now.
	/// </summary>
	private void RefreshWorkerStatus()
	{
		if (_ProcessManager != null)
		{
			long c = _ProcessManager.GetTotalCount();
			List<String> idents = _ProcessManager.GetIdentityList();
			long finishedCount = 0;
			long progress = 0;
			foreach (String ID in idents)
			{
                progress += _ProcessManager.GetProgress(ID);

				// Result tables are taken only from tasks whose status is above STATUS_RUNNING,
				// and each table is merged into _dtFinalResult.
				if (_ProcessManager.GetStatusCode(ID) > ProcessManager.STATUS_RUNNING)
				{
					DataTable dtResult = _ProcessManager.TakeoutResultTable(ID);
					if (dtResult != null && dtResult.Rows.Count > 0)
					{
						for (int cnt = 0; cnt < dtResult.Rows.Count; cnt++)
						{
							string tableName = Convert.ToString(dtResult.Rows[cnt]["TableName"]).Trim().ToUpper();
							long nRows = Convert.ToInt64(dtResult.Rows[cnt]["Rows"]);
							long nCsvSize = Convert.ToInt64(dtResult.Rows[cnt]["CsvSize"]);
							long nColumns = Convert.ToInt64(dtResult.Rows[cnt]["Columns"]);
                            long nFailedRow = Convert.ToInt64(dtResult.Rows[cnt]["FailedRows"]);
                            string day = Convert.ToString(dtResult.Rows[cnt]["Date"]);
							_sumTotalResult += nRows;
                            
                            // Strips a numeric suffix so numbered tables share one summary entry:
                            // TABLE_12 becomes TABLE_, while TABLE_X and a name ending in an
                            // underscore stay unchanged.
                            int idx = tableName.LastIndexOf("_");
                            if (idx >= 0 && idx < tableName.Length - 1)
                            {
                                String tblSuffix = tableName.Substring(idx + 1);
                                if (PublicUtil.Common.IsInteger(tblSuffix))
                                {
                                    tableName = tableName.Substring(0, idx + 1);
                                }
                            }

                            lock (_syncSummary)
                            {
                                if (!_csvFinishedInfo.ContainsKey(tableName))
                                {
                                    _csvFinishedInfo[tableName] = new CsvInfo(tableName);
                                }
                                _csvFinishedInfo[tableName].Set(nRows, nCsvSize, nColumns, nFailedRow, day);
                            }
						}
					}
					else
					{
						finishedCount += _ProcessManager.GetProgress(ID);
					}

					if (_dtFinalResult != null && dtResult != null)
					{
						_dtFinalResult.Merge(dtResult);
					}
				}
			}

			// The remaining-time estimate uses the planned total from ThreadPrepareTasks rather
			// than the manager's count.
			c = _rowTotal;
			_rowProgress = progress;
			Int64 totalRows = _gardeRoStatus.GetTotalRows(_workSource);
            if (totalRows > 0)
            {
                List<string> allDays = new List<string>();

                lock (_synData)
                {
                    allDays = _exportStatus.Keys.ToList();
                    if (System.IO.File.Exists(_exportTo + "migration.tbk"))
                    {
                        if (!allDays.Contains(DateTime.Now.ToString("yyyyMMdd")))
                        {
                            allDays.Add(DateTime.Now.ToString("yyyyMMdd"));
                        }
                    }
                }

                // Progress is the cached finished rows of all exported days, plus today when
                // migration.tbk exists, as a share of total rows. 250 of 1000 rows gives 25, and
                // values above 100 are clamped.
                double finishedRows = _gardeRoStatus.GetLastFinished(_workSource, allDays);

                finishedRows *= 100;
                finishedRows /= totalRows;
                this.progressBar.Value = (Int32)Math.Min(100, finishedRows);
                
                if (_taskbarInstance != null)
                {
                    _taskbarInstance.SetProgressValue(progressBar.Value, 100);
                }

                // Re-enables Start, which acts as Stop while running, once rows start moving.
                if (!buttonStart.Enabled && _rowProgress > 0)
                {
                    buttonStart.Enabled = this._dbConnectOK;
                }
            }

			{
                Double msElapsed = ((DateTime.Now - _started) + _lastElapsed).TotalMilliseconds;
                if (msElapsed <= 0.0)
                {
                    msElapsed = 0.0;
                }
				textBoxElapsed.Text = PublicUtil.Common.Ms2TimeSpan(msElapsed);

				// Example: 60,000 ms elapsed with 250 of 1000 rows done gives 60,000 × (1000/250 −
				// 1) = 180,000 ms left; negative results show as zero. This is computed only after
				// at least one task has finished.
				if (_ProcessManager.GetFinishedCount() > 0)
				{
					Double msLeft = (msElapsed * ((double)c / _rowProgress - 1));
                    if (msLeft <= 0.0)
                    {
                        msLeft = 0.0;
                    }
					textBoxTimeLeft.Text = PublicUtil.Common.Ms2TimeSpan(msLeft);
				}
			}

			string hhmmss = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " ";

			// Each tab receives at most one notify line per refresh plus all new worker log lines,
			// all stamped with the same time.
			for (int cnt = 0; cnt < tabControlTask.TabPages.Count; cnt++)
			{
                string aNotify = "";
				if (_notifyForWorkers[cnt].TryDequeue(out aNotify))
				{
                    _logForWorkers[cnt].Items.Add(hhmmss + aNotify);
				}

				List<String> logs = _ProcessManager.getWorkerLog(cnt);
				foreach (String log in logs)
				{
                    _logForWorkers[cnt].Items.Add(hhmmss + log);
				}
                _logForWorkers[cnt].TopIndex = _logForWorkers[cnt].Items.Count - 1;
			}
		}

		// Keeps the chart window ending at the current tick; DrawTiming may clamp it further.
		this._windowOffset = Environment.TickCount - this._windowTicks;
        RedrawTiming();
	}

    /// <summary>
    /// Marshals ThreadSafeLog onto the UI thread when called from another thread.
    /// </summary>
    private void ThreadLog()
    {
        if (this.InvokeRequired)
        {
            this.Invoke(new MethodInvoker(ThreadSafeLog));
        }
        else
        {
            ThreadSafeLog();
        }
    }

    /// <summary>
    /// Drains both queues completely: user lines go to the user log list, thread lines to the
    /// summary and to every worker tab.
    /// </summary>
    private void ThreadSafeLog()
    {
        string sLog = "";
        while (_userLog.Count > 0)
        {
            if (_userLog.TryDequeue(out sLog))
            {
                listBoxUserLog.Items.Add(sLog);
                listBoxUserLog.TopIndex = listBoxUserLog.Items.Count - 1;
            }
        }

        while (_threadLog.Count > 0)
        {
            if (_threadLog.TryDequeue(out sLog))
            {
                this.PostTaskLog(sLog);

                for (int cnt = 0; cnt < _logForWorkers.Count; cnt++)
                {
                    string hhmmss = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " ";
                    _logForWorkers[cnt].Items.Add(hhmmss + sLog);
                    _logForWorkers[cnt].TopIndex = _logForWorkers[cnt].Items.Count - 1;
                }
            }
        }
    }

	/// <summary>
	/// PostTaskLog and Log4GardeRo both append a timestamped line to listBoxSummary, so they must
	/// run on the UI thread.
	/// </summary>
	private void PostTaskLog(string log)
	{
        string LogItem = String.Format("{0}    {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), log);
        listBoxSummary.Items.Add(LogItem);
        listBoxSummary.TopIndex = listBoxSummary.Items.Count - 1;
	}

	private void Log4GardeRo(string log)
	{
        string LogItem = String.Format("{0}    {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), log);
        listBoxSummary.Items.Add(LogItem);
        listBoxSummary.TopIndex = listBoxSummary.Items.Count - 1;
	}

	/// <summary>
	/// Callbacks handed to the process manager; both bodies only take and release _synData.
	/// </summary>
	private void OnProcessStarted(string taskID, string param)
	{
		lock (_synData)
		{
			
		}
	}
	public void OnProcessFinished(string taskID, string param)
	{
		lock (_synData)
		{
		}
	}

    /// <summary>
    /// Appends a timestamped line to the daily log file beside the executable and queues it for the
    /// user log list. Null or empty messages are dropped. File errors are ignored so logging never
    /// stops the caller, and _synLog keeps appends from different threads apart.
    /// </summary>
    private void PostUserLog(String log)
    {
        if (String.IsNullOrEmpty(log))
        {
            return;
        }

        lock (_synLog)
        {
            string submitLog = log;
            string yyyyMMddHHmmss = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ";
            try
            {
                string LogItem = yyyyMMddHHmmss;
                LogItem += submitLog;
                int lastLogLength = 0;
                // Repeats the replacement until the length stops changing, so any run of blank
                // lines collapses into a single line break in the file; the queued copy keeps the
                // original text.
                while (LogItem.Length != lastLogLength)
                {
                    lastLogLength = LogItem.Length;
                    LogItem = LogItem.Replace("\r\n\r\n", "\r\n");
                }
                string file = System.AppDomain.CurrentDomain.BaseDirectory + System.DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                using (StreamWriter sw = System.IO.File.AppendText(file))
                {
                    sw.WriteLine(LogItem);
                }
            }
            catch (Exception)
            {
            }

            _userLog.Enqueue(yyyyMMddHHmmss + log);
        }
    }

    /// <summary>
    /// Writes straight to the user log list, so unlike PostUserLog it must be called on the UI
    /// thread.
    /// </summary>
    private void PostLog(String log)
    {
        String LogItem = String.Format("{0}    {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), log);
        listBoxUserLog.Items.Add(LogItem);
        listBoxUserLog.TopIndex = listBoxUserLog.Items.Count - 1;
    }
	
    /// <summary>
    /// Reads the destination service's version string from the local machine registry; any error or
    /// missing value yields an empty string.
    /// </summary>
    private string GetEcoDcVersion()
    {
        string ver = "";
        string registryPath = @"SOFTWARE\JavaSoft\Prefs\jaten\eco/D/C";

        try
		{
            RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath, true);
			if (key != null)
			{
                if (key.GetValue(@"/Version", null) != null)
                {
                    ver = Convert.ToString(key.GetValue(@"/Version", null));
                }
				key.Close();
			}
		}
		catch (Exception)
		{
		}

        return ver;
    }


    /// <summary>
    /// Reads DBVERSION from sys_para in sysdb.mdb under the given folder and returns it trimmed, or
    /// empty when it is absent, null or unreadable. It also sets _sysConnectString to that file as
    /// a side effect, which later steps rely on.
    /// </summary>
    private string GetEcoDbVersion(string ecoInstallDir)
    {
        string ver = "";

        string dbFile = ecoInstallDir;
        dbFile = dbFile.Replace("/", "\\");
        if (!dbFile.EndsWith("\\"))
        {
            dbFile += @"\";
        }
        dbFile += "sysdb.mdb";
        this._sysConnectString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbFile + ";Jet OLEDB:Database Password=<SYSDB_PASSWORD>";

		OleDbConnection conn = new OleDbConnection();
		OleDbCommand cmd = new OleDbCommand();
		OleDbDataAdapter sda = new OleDbDataAdapter();
		try
		{
			DataTable dt = new DataTable();
			conn.ConnectionString = this._sysConnectString;
			conn.Open();

			cmd.Connection = conn;
			cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT para_name, para_value FROM sys_para where para_name='DBVERSION' or  para_name='COMPATIBLEDB'";

			sda.SelectCommand = cmd;
			sda.Fill(dt);

			for (int i = 0; i < dt.Rows.Count; i++)
			{
				if (dt.Rows[i].ItemArray[0].ToString().Equals("DBVERSION", StringComparison.InvariantCultureIgnoreCase))
				{
                    if (dt.Rows[i].ItemArray[1] == DBNull.Value)
                    {
                        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "DBVERSION not found");
                        return String.Empty;
                    }

					ver = dt.Rows[i].ItemArray[1].ToString().Trim();
                    return ver;
				}
			}
		}
		catch (Exception ex)
		{
            // Version too low
            MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "GetDbVersion: failed " + ex.Message);
		}
		finally
		{
			if (cmd != null)
			{
				cmd.Dispose();
			}
			if (sda != null)
			{
				sda.Dispose();
			}
			if (conn != null)
			{
				conn.Close();
				conn.Dispose();
			}
		}

        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "No DBVERSION");
        return String.Empty;
    }
	
	private bool CheckSysDBVersion()
	{
        string dbFile = _workSource + "sysdb.mdb";
        this._sysConnectString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbFile + ";Jet OLEDB:Database Password=<SYSDB_PASSWORD>";

		OleDbConnection conn = new OleDbConnection();
		OleDbCommand cmd = new OleDbCommand();
		OleDbDataAdapter sda = new OleDbDataAdapter();

        this.Log4GardeRo("Checking system DB version ...");
        
		try
		{
			DataTable dt = new DataTable();
			conn.ConnectionString = this._sysConnectString;
			conn.Open();

			cmd.Connection = conn;
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = "SELECT para_name, para_value FROM sys_para where para_name='DBVERSION' or  para_name='COMPATIBLEDB'";
			sda.SelectCommand = cmd;
			sda.Fill(dt);

            string currentver = "";
            string compatibleVer = "";

			for (int i = 0; i < dt.Rows.Count; i++)
			{
				if (dt.Rows[i].ItemArray[0].ToString().Equals("DBVERSION", StringComparison.InvariantCultureIgnoreCase))
				{
                    if (dt.Rows[i].ItemArray[1] == DBNull.Value)
                    {
                        this.Log4GardeRo("There is no version information in table sys_para");
                        return false;
                    }

					currentver = dt.Rows[i].ItemArray[1].ToString().Trim();
                    // A mismatch on the DBVERSION row returns at once, so later rows are not read.
                    if (!currentver.Equals(COMPATIBLE_DBVERSION))
                    {
                        this.Log4GardeRo("Not supported for " + currentver + " (1.4.1.6 expected)");
                        if (!_SilentMode)
                        {
                            MessageBox.Show(this, getString("DBVerNotSupported"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        }
                        return false;
                    }
				}
                if (dt.Rows[i].ItemArray[0].ToString().Equals("COMPATIBLEDB", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (dt.Rows[i].ItemArray[1] == DBNull.Value)
                    {
                        this.Log4GardeRo("There is no compatiable information in table sys_para");
                        return false;
                    }

                    compatibleVer = dt.Rows[i].ItemArray[1].ToString().Trim();
                }
			}

			if (String.IsNullOrEmpty(currentver))
			{
				this.Log4GardeRo("There is no version information in table sys_para");
				return false;
			}

			if (currentver.CompareTo("1.4.0.3") < 0)
			{
                this.Log4GardeRo(String.Format("Unsupported DB version: [{0}] (before 1.4.0.3)", currentver));
                return false;
			}
			else if (currentver.CompareTo("1.4.0.3") > 0)
			{
                if (String.IsNullOrEmpty(compatibleVer))
                {
                    this.Log4GardeRo(String.Format("No compatible information"));
                    return false;
                }
                else if (compatibleVer.CompareTo(COMPATIBLE_DBVERSION) > 0)
                {
                    this.Log4GardeRo(String.Format("Compatiable version [{0}] (beyond {1})", compatibleVer, COMPATIBLE_DBVERSION));
                    return false;
                }
			}

			this.Log4GardeRo("      DB version " + currentver);

			return true;
		}
		catch (Exception ex)
		{
			this.Log4GardeRo("      Failed, " + ex.Message);
		}
		finally
		{
			if (cmd != null)
			{
				cmd.Dispose();
			}
			if (sda != null)
			{
				sda.Dispose();
			}
			if (conn != null)
			{
				conn.Close();
				conn.Dispose();
			}
		}

		return false;
	}

	/// <summary>
	/// Opens sysdb.mdb and logs the row counts of ten configuration tables to the summary. A failed
	/// open or query returns false, and a null or DBNull count leaves that count at 0.
	/// </summary>
	private bool CheckDataObjects()
	{
        string dbFile = _workSource + "sysdb.mdb";
        String dataConnectString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbFile + ";Jet OLEDB:Database Password=<SYSDB_PASSWORD>";

		OleDbConnection conn = new OleDbConnection();
		OleDbCommand cmd = null;
		OleDbDataAdapter sda = null;

		this.Log4GardeRo("Checking data objects ...");

		try
		{
			DataTable dt = new DataTable();
			conn.ConnectionString = dataConnectString;
			conn.Open();

            int numberOfUsers = 0;
            int numberOfZones = 0;
            int numberOfGroups = 0;
            int numberOfRacks = 0;
            int numberOfDevices = 0;
            int numberOfBanks = 0;
            int numberOfPorts = 0;
            int numberOfSensors = 0;
            int numberOfLines = 0;
            int numberOfDoorSensors = 0;

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "SELECT count(*) FROM sys_users";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfUsers = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "SELECT count(*) FROM zone_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfZones = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM data_group";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfGroups = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM device_addr_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfRacks = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM device_base_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfDevices = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM bank_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfBanks = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM port_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfPorts = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}
		
			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM line_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfLines = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM device_sensor_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfSensors = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

			cmd = conn.CreateCommand();
			if (cmd != null)
			{
				cmd.CommandText = "SELECT count(*) FROM door_sensor_info";
				Object result = cmd.ExecuteScalar();
				if (result != null && result != DBNull.Value)
				{
                    numberOfDoorSensors = Convert.ToInt32(result);
				}
                cmd.Dispose();
			}

            this.Log4GardeRo(String.Format("      Users: {0}", numberOfUsers));
            this.Log4GardeRo(String.Format("      Zones: {0}", numberOfZones));
            this.Log4GardeRo(String.Format("      Groups: {0}", numberOfGroups));
            this.Log4GardeRo(String.Format("      Racks: {0}", numberOfRacks ));
            this.Log4GardeRo(String.Format("      Devices: {0}", numberOfDevices));
            this.Log4GardeRo(String.Format("      Banks: {0}", numberOfBanks ));
            this.Log4GardeRo(String.Format("      Ports: {0}", numberOfPorts));
            this.Log4GardeRo(String.Format("      Sensors: {0}", numberOfSensors));
            this.Log4GardeRo(String.Format("      Lines: {0}", numberOfLines ));
            this.Log4GardeRo(String.Format("      Door Sensors: {0}", numberOfDoorSensors ));
			return true;
		}
		catch (Exception ex)
		{
			this.Log4GardeRo("      Failed, " + ex.Message);
		}
		finally
		{
			if (cmd != null)
			{
				cmd.Dispose();
			}
			if (sda != null)
			{
				sda.Dispose();
			}
			if (conn != null)
			{
				conn.Close();
				conn.Dispose();
			}
		}

		return false;
	}
	
	/// <summary>
	/// Reads the single active dbsource row (active_flag 2) from sysdb.mdb and loads the data
	/// database settings. Zero or several rows, a null type, or a type other than Access or MySQL
	/// returns false. For MySQL it also builds _mySqlConnectString.
	/// </summary>
	private bool CheckDataSourceDB()
	{
        string dbFile = _workSource + "sysdb.mdb";
        String dataConnectString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbFile + ";Jet OLEDB:Database Password=<SYSDB_PASSWORD>";

		OleDbConnection conn = new OleDbConnection();
		OleDbCommand cmd = null;
		OleDbDataAdapter sda = null;

		this.Log4GardeRo("Checking data DB ...");

		try
		{
			DataTable dt = new DataTable();
			conn.ConnectionString = dataConnectString;
			conn.Open();

			cmd = new OleDbCommand();
			cmd.Connection = conn;
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = "SELECT db_type,db_name,host_path,port,user_name,pwd FROM dbsource where active_flag=2";
			sda = new OleDbDataAdapter();
			sda.SelectCommand = cmd;
			sda.Fill(dt);
			sda.Dispose();
			cmd.Dispose();

			if (dt.Rows.Count != 1)
			{
				this.Log4GardeRo("Table dbsource is incorrect");
				return false;
			}

			if (dt.Rows[0].ItemArray[0] == DBNull.Value)
            {
				this.Log4GardeRo("Null field in table dbsource");
				return false;
			}

			_sDBType = dt.Rows[0].ItemArray[0].ToString().Trim();
			if (_sDBType.Equals("Access", StringComparison.InvariantCultureIgnoreCase))
			{
				this._sDBType = "Access";
			}
			else if (_sDBType.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
			{
				this._sDBType = "MySQL";
			}
			else
			{
				this.Log4GardeRo("Unknown DB type: " + _sDBType);
				return false;
			}

			_dbName = "";
			_dbHostPath = "";
			_dbPort = 0;
			_dbUser = "";
			_dbPass = "";

			if (dt.Rows[0].ItemArray[1] != DBNull.Value)
			{
				_dbName = dt.Rows[0].ItemArray[1].ToString().Trim();
			}
			if (dt.Rows[0].ItemArray[2] != DBNull.Value)
			{
				_dbHostPath = dt.Rows[0].ItemArray[2].ToString().Trim();
			}
			if (dt.Rows[0].ItemArray[3] != DBNull.Value)
			{
				_dbPort = Convert.ToInt32(dt.Rows[0].ItemArray[3]);
			}
			if (dt.Rows[0].ItemArray[4] != DBNull.Value)
			{
				_dbUser = dt.Rows[0].ItemArray[4].ToString().Trim();
			}
			if (dt.Rows[0].ItemArray[5] != DBNull.Value)
			{
				_dbPass = dt.Rows[0].ItemArray[5].ToString().Trim();
			}

			this.Log4GardeRo("      DB type " + _sDBType);
			if (_sDBType.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
			{
				_mySqlConnectString = "Database=" + _dbName + ";" + "Data Source='127.0.0.1';Port=" + _dbPort + ";" + "User Id=" + _dbUser + ";" + "Pooling=true;Min Pool Size=0;Max Pool Size=150;Default Command Timeout=0;charset=utf8;" + "Password=" + _dbPass;
				this.Log4GardeRo(String.Format("      Database {0} @ {1}:{2}", _dbName, _dbHostPath, _dbPort));
			}
            
			return true;
		}
		catch (Exception ex)
		{
			this.Log4GardeRo("      Failed, " + ex.Message);
		}
		finally
		{
			if (cmd != null)
			{
				cmd.Dispose();
			}
			if (sda != null)
			{
				sda.Dispose();
			}
			if (conn != null)
			{
				conn.Close();
				conn.Dispose();
			}
		}

		return false;
	}

    /// <summary>
    /// Re-checks the chosen source. If it differs from the saved source and the user agrees, the
    /// whole export folder is deleted and history mode is restored before the installation is
    /// checked again.
    /// </summary>
    private void buttonSource_Click(object sender, EventArgs e)
    {
        this._dbConnectOK = false;
        this.buttonStart.Enabled = this._dbConnectOK;

		if (IsConfigChanged("PATH_GARDERO"))
		{
			if (MessageBox.Show(this, getString("CleanConfirm"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
			{
				try
				{
					if (Directory.Exists(_exportTo))
					{
						Directory.Delete(_exportTo, true);
					}
                    Interlocked.Exchange(ref this._nHistoryEnable, 1);
                    Interlocked.Exchange(ref this._nMigrateEnable, 0);
				}
				catch (Exception)
				{
				}
			}
		}

        CheckInstallation(this.comboBoxSource.Text);
        ReloadBackupContext();

        CheckAvailableButtonsWhenIdle();
    }

    /// <summary>
    /// Normalizes the folder into _workSource and runs the checks in order: version (followed by
    /// DbAPI.ConvertAllID on the system DB), object counts, then data source. For MySQL it opens a
    /// test connection, and _dbConnectOK and Start follow the result. Only on success does
    /// Recalculating rescan days and estimate size. The message label gets " Master" when the path
    /// contains "master".
    /// </summary>
    void CheckInstallation(String folder)
    {
        _workSource = folder.Replace("/", "\\");
        if (!_workSource.EndsWith("\\"))
        {
            _workSource += "\\";
        }

        string ecoVersionString = "eco Sensors";
        if (_workSource.IndexOf("master", 0, _workSource.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
        {
            ecoVersionString += " Master";
        }

        Log4GardeRo("#################################################################");
        Log4GardeRo("GardeRo: " + _workSource);

        this.Cursor = Cursors.WaitCursor;
        if (CheckSysDBVersion())
        {
			DbUtil.DbAPI.ConvertAllID(this._sysConnectString);

            if (CheckDataObjects() && CheckDataSourceDB())
            {
                this._dbConnectOK = true;

                if (this._sDBType.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
                {
                    this._dbConnectOK = false;
                    MySqlConnection myconn = null;
                    try
                    {
                        myconn = new MySqlConnection(this._mySqlConnectString);
                        myconn.Open();
                        if (myconn != null)
                        { 
                            this._dbConnectOK = true;
                            myconn.Close();
                        }
                    }
                    catch (System.Exception)
                    {
                        this._dbConnectOK = false;
                    }
                }

                this.buttonStart.Enabled = this._dbConnectOK;

                if (this._dbConnectOK)
                {
                    Log4GardeRo("Checking data period ...");

                    this.Recalculating();
                }
                else
                {
                    Log4GardeRo("      Failed to connect dataDB");

                    PostUserLog(String.Format(getString("msgNoMySQL"), ecoVersionString));
                }
            }
        }

        this.buttonStart.Visible = true;
        this.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Rescans the available days, estimates output size behind a modal wait dialog, reloads saved
    /// progress and decides whether Start can be used. Start is disabled when the export folder is
    /// missing, or when the estimate minus existing packages exceeds free space minus
    /// STOP_WHEN_LOWER_THAN.
    /// </summary>
    void Recalculating()
    {
        string ecoVersionString = "eco Sensors";
        if (_workSource.IndexOf("master", 0, _workSource.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
        {
            ecoVersionString += " Master";
        }

        // Pending pack items are dropped because a rescan rebuilds the day statuses they came
        // from.
        while (_dataCompressQueue.Count > 0)
        {
            try
            {
                string day;
                _dataCompressQueue.TryDequeue(out day);
            }
            catch (Exception)
            {
            }
        }

	    RescanDataHistory();

        // Clear Wait Queue
        string msg;
        while (_waitMsgQueue.Count > 0)
        {
            try
            {
                _waitMsgQueue.TryDequeue(out msg);
            }
            catch (Exception)
            {
            }
        }

        this.Waiting4CalculatingDone(_dataDates.Count, _waitMsgQueue, new DoWorkEventHandler(ThreadSpaceCalculating));

        ReloadBackupContext();
        CheckAvailableButtonsWhenIdle();

		if (_dataDates.Count <= 0)
		{
			Log4GardeRo("      No data");
		}
		else
		{
			Log4GardeRo(String.Format("      [{0} ~ {1}], Valid Days:{2}", _dataDates[0], _dataDates[_dataDates.Count - 1], _dataDates.Count));
		}

		if (String.IsNullOrEmpty(textBoxExportTo.Text) || !Directory.Exists(textBoxExportTo.Text))
		{
			this.buttonStart.Enabled = false;
            
            PostUserLog(String.Format(getString("msgInvalidExportPath")));
			return;
		}

        Int64 availableSpace = PublicUtil.Common.GetDriveFreeSpace(textBoxExportTo.Text);
        Int64 dailyExport = (Int64)_estiFinalSize;
        Int64 finishedSpace = GetFinishedSize();
        // Example: with an estimate of 3,000 MB and 1,000 MB already packed, 2,000 MB is still
        // needed. Start stays enabled only if 2,600 MB of free space minus STOP_WHEN_LOWER_THAN is
        // at least that.
        if (dailyExport - finishedSpace > availableSpace - STOP_WHEN_LOWER_THAN)
        {
            buttonStart.Enabled = false;

            PostUserLog(String.Format(getString("msgNoSpace"), ecoVersionString));
            return;
        }

        buttonStart.Enabled = this._dbConnectOK;

        // Migration is offered only in migrate mode, with a supported destination and every
        // prerequisite met.
        checkBoxMigrate.Enabled = (_ecoDCSupported && (_nMigrateEnable > 0) && hasMigrateRequisite());
        checkBoxMigrate.Visible = checkBoxMigrate.Enabled;
        
        if (checkBoxMigrate.Enabled)
        {
            checkBoxMigrate.Checked = true;
            if (checkBoxMigrate.Checked)
            {
                PostUserLog(String.Format(getString("msgReady2Migrate"), ecoVersionString));
            }
            else
            {
                checkBoxMigrate.Checked = false;
                PostUserLog(String.Format(getString("msgReady2Finilize"), ecoVersionString));
            }
        }
        else
        {
            PostUserLog(String.Format(getString("msgReady2Export"), ecoVersionString));
        }
    }

    /// <summary>
    /// Sums the sizes of all .tbk and .bak files anywhere under _exportTo, so space already used by
    /// packages counts against the estimate.
    /// </summary>
    private Int64 GetFinishedSize()
    {
        IEnumerable<String> files = Directory.EnumerateFiles(_exportTo, "*.*", SearchOption.AllDirectories).
        Where(s => s.EndsWith(".tbk") || s.EndsWith(".bak"));

        Int64 finishedSize = 0;
        foreach (String file in files)
        {
            finishedSize += new FileInfo(file).Length;
        }

        return finishedSize;
    }

	/// <summary>
	/// Rebuilds _convertDates and _dataStatus under _synData from the source's log and data dates.
	/// The range runs from the earliest to the latest day of both lists, taking each list's first
	/// and last entries as its bounds. A day missing in the range gets -1. An existing day starts
	/// at 0, with bit 1 preset when it has no data DB (except today) and bit 2 when it has no logs.
	/// </summary>
	private void RescanDataHistory()
	{
        lock (_synData)
        {
            this._dataStatus.Clear();

            this._convertDates.Clear();
            this._logDates = DbUtil.DbAPI.GetLogAllDates(this._workSource, false);
            this._dataDates = DbUtil.DbAPI.GetDataDates(_workSource, _sDBType, _dbName, _mySqlConnectString, true);
            
            foreach (string day in _logDates)
            {
                if (!_convertDates.ContainsKey(day))
                {
                    _convertDates[day] = 0;
                }
                _convertDates[day] = _convertDates[day] | 2;
            }
            foreach (string day in _dataDates)
            {
                if (!_convertDates.ContainsKey(day))
                {
                    _convertDates[day] = 0;
                }
                _convertDates[day] = _convertDates[day] | 1;
            }

	        DateTime min = DateTime.MaxValue;
	        DateTime max = DateTime.MinValue;
	        if (this._dataDates.Count > 0)
	        {
                String minDate = _dataDates[0];
                if (minDate.IndexOf("-") < 0)
                {
                    minDate = minDate.Insert(6, "-");
                    minDate = minDate.Insert(4, "-");
                }

                String maxDate = _dataDates[_dataDates.Count - 1];
                if (maxDate.IndexOf("-") < 0)
                {
                    maxDate = maxDate.Insert(6, "-");
                    maxDate = maxDate.Insert(4, "-");
                }

                min = PublicUtil.Common.String2DateTime(minDate);
                max = PublicUtil.Common.String2DateTime(maxDate);
	        }

	        if (this._logDates.Count > 0)
	        {
                String minDate = _logDates[0];
                if (minDate.IndexOf("-") < 0)
                {
                    minDate = minDate.Insert(6, "-");
                    minDate = minDate.Insert(4, "-");
                }

                String maxDate = _logDates[_logDates.Count - 1];
                if (maxDate.IndexOf("-") < 0)
                {
                    maxDate = maxDate.Insert(6, "-");
                    maxDate = maxDate.Insert(4, "-");
                }

		        DateTime dateMin = PublicUtil.Common.String2DateTime(minDate);
		        if (min > dateMin)
		        {
			        min = dateMin;
		        }

                DateTime dateMax = PublicUtil.Common.String2DateTime(maxDate);
		        if (max < dateMax)
		        {
			        max = dateMax;
		        }
	        }

            if (_dataDates.Count > 0 || _logDates.Count > 0)
	        {
		        {
			        for(DateTime current = min ; current <= max ; current = current.AddDays(1))
			        {
				        String yyyyMMdd = current.ToString("yyyyMMdd");
				        if (_convertDates.ContainsKey(yyyyMMdd))
				        {
                            if (!_dataStatus.ContainsKey(yyyyMMdd))
                            {
                                _dataStatus[yyyyMMdd] = 0;
                            }
                            if ((_convertDates[yyyyMMdd] & 1) == 0)
                            {
                                // Today's data DB can still grow, so today's data part is never
                                // preset as done.
                                if (!yyyyMMdd.Equals(DateTime.Now.ToString("yyyyMMdd")))
                                {
                                    _dataStatus[yyyyMMdd] = _dataStatus[yyyyMMdd] | 1;
                                }
                            }
                            if ((_convertDates[yyyyMMdd] & 2) == 0)
                            {
                                _dataStatus[yyyyMMdd] = _dataStatus[yyyyMMdd] | 2;
                            }
                        }
				        else
				        {
					        _dataStatus[yyyyMMdd] = -1;
				        }
			        }
		        }
				
	        }
        }
	}

    /// <summary>
    /// Binds the chosen export folder to the source it already belongs to, or else to the current
    /// source, and re-runs the source selection so the binding takes effect. It returns false
    /// whenever a source was found, and also after the unknown-source warning, telling the caller
    /// not to apply the path itself. It returns true only when no source is known.
    /// </summary>
    private bool ReplaceExportPath(string expectDest)
    {
        string ecoPath = _gardeRoStatus.GetEcoPathByExport(expectDest);
        if (String.IsNullOrEmpty(ecoPath))
        {
            ecoPath = this.comboBoxSource.Text;
        }
        
        if (!String.IsNullOrEmpty(ecoPath))
        {
            for (int i = 0; i < this.comboBoxSource.Items.Count; i++)
            {
                if (ecoPath.Equals(this.comboBoxSource.Items[i].ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    this._gardeRoStatus.UpdateEcoPathBinding(ecoPath, expectDest);
                    if (this.comboBoxSource.Text.Equals(this.comboBoxSource.Items[i].ToString()))
                    {
                        comboBoxSource_SelectedIndexChanged(null, null);
                    }
                    else
                    {
                        this.comboBoxSource.SelectedIndex = i;
                    }
                    return false;
                }
            }

            MessageBox.Show(this, getString("UnknownGardeRo"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Lets the user pick an export folder. The folder gets a trailing backslash before binding,
    /// and ValidateContext runs only when ReplaceExportPath returns true.
    /// </summary>
    private void buttonExportTo_Click(object sender, EventArgs e)
    {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
        folderBrowserDialog.SelectedPath = AppDomain.CurrentDomain.BaseDirectory;
        if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
        {
            String folder = folderBrowserDialog.SelectedPath.Replace("/", "\\");
            if (!folder.EndsWith("\\"))
            {
                folder += "\\";
            }

            if (!ReplaceExportPath(folder))
            {
                return;
            }

            _workDestination = folder;
            textBoxExportTo.Text = _workDestination;

            PostUserLog(String.Format(getString("msgChangeExportPath"), _workDestination));

            ValidateContext();
        }
    }

    /// <summary>
    /// Runs when the user picks a source and is ignored until loading completes. It clears
    /// in-memory status, derives and creates the bound export folder, and checks the source DB
    /// version against DbAPI.minSrcDbVersion. It then offers to clear an export made for another
    /// source, validates the context, and shows the accumulated elapsed time and progress.
    /// </summary>
    void comboBoxSource_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (this._uiLoaded <= 0)
        {
            return;
        }

        ClearMemoryStatus();

		this._ecoSupported = false;

        _workDestination = _gardeRoStatus.GetEcoBakPath(this.comboBoxSource.Text.Replace("/", "\\"), PublicUtil.Common.GetParentFolder(_ecoDCPath));
        textBoxExportTo.Text = _workDestination;

        if (!String.IsNullOrEmpty(_workDestination))
        {
            try
            {
                if (!Directory.Exists(_workDestination))
                {
                    System.IO.Directory.CreateDirectory(_workDestination);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
        }

		_exportTo = _workDestination;
		_manageFolder = _exportTo + @".migrate\";
        // Reset here; ValidateContext sets it again through CheckInstallation, so Start stays
        // disabled until then.
        _dbConnectOK = false;

		// Also sets _sysConnectString for this source as a side effect.
		string dbver = GetEcoDbVersion(comboBoxSource.Text);
		if (dbver.CompareTo(DbUtil.DbAPI.minSrcDbVersion) < 0)
		{
			this.buttonStart.Enabled = false;
            
            if (_servicePath.ContainsKey("eco Sensors Monitor") && comboBoxSource.Text.Equals(_servicePath["eco Sensors Monitor"]))
            {
                PostUserLog(getString("dalnoTorNotSupported"));
                MessageBox.Show(this, getString("dalnoTorNotSupported"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
            else if (_servicePath.ContainsKey("eco Sensors Master") && comboBoxSource.Text.Equals(_servicePath["eco Sensors Master"]))
            {
                PostUserLog(getString("ecoMasterNotSupported"));
                MessageBox.Show(this, getString("ecoMasterNotSupported"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

			return;
		}

        this.buttonStart.Enabled = this._dbConnectOK;

        if (IsConfigChanged("PATH_GARDERO"))
        {
            if (MessageBox.Show(this, getString("CleanConfirm"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    if (Directory.Exists(_exportTo))
                    {
                        Directory.Delete(_exportTo, true);
                    }
                    lock (this._synData)
                    {
                        if (_exportStatus != null)
                        {
                            _exportStatus.Clear();
                        }
                    }
                    Interlocked.Exchange(ref this._nHistoryEnable, 1);
                    Interlocked.Exchange(ref this._nMigrateEnable, 0);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Declining keeps the old export and restores the saved source text in the combo.
                Dictionary<string, string> pairs = PublicUtil.Common.LoadConfig(_manageFolder + "config.xml");
                if (pairs != null && pairs.ContainsKey("PATH_GARDERO"))
                {
                    comboBoxSource.Text = pairs["PATH_GARDERO"].Trim();
                }
            }
        }

        bool isContextValid = ValidateContext();

        if (isContextValid)
        {
            Double msElapsed = GetLastExportedTime().TotalMilliseconds;
            if (msElapsed <= 0.0)
            {
                msElapsed = 0.0;
            }
            textBoxElapsed.Text = PublicUtil.Common.Ms2TimeSpan(msElapsed);


            Int64 totalRows = _gardeRoStatus.GetTotalRows(comboBoxSource.Text);
            if (totalRows > 0)
            {
                List<string> allDays = new List<string>();

                lock (_synData)
                {
                    allDays = _exportStatus.Keys.ToList();
                    if (System.IO.File.Exists(_exportTo + "migration.tbk"))
                    {
                        if (!allDays.Contains(DateTime.Now.ToString("yyyyMMdd")))
                        {
                            allDays.Add(DateTime.Now.ToString("yyyyMMdd"));
                        }
                    }
                }

                double finishedRows = _gardeRoStatus.GetLastFinished(comboBoxSource.Text, allDays);

                finishedRows *= 100;
                finishedRows /= totalRows;
                this.progressBar.Value = (Int32)Math.Min(100, finishedRows);

                if (_taskbarInstance != null)
                {
                    _taskbarInstance.SetProgressValue(progressBar.Value, 100);
                }
            }
        }

        UpdateButtonText();
    }

	/// <summary>
	/// Checks the export folder in order: writable, empty or already holding .migrate, existing,
	/// and above the free-space floor. Each failure returns false; all but the missing-folder case,
	/// which disables Start, color the box pink. On success it reloads the config, checks the
	/// installation, reloads progress and updates the modes.
	/// </summary>
	private bool ValidateContext()
	{
		try
		{
            string folder = textBoxExportTo.Text;
            if (folder.EndsWith( @"\" ) || folder.EndsWith( @"/" ))
            {
                folder = folder.Substring(0, folder.Length - 1);
            }

            _exportTo = folder + @"\";
            _manageFolder = _exportTo + @".migrate\";

            if(_exportTo.StartsWith(PublicUtil.Common.GetParentFolder(_ecoDCPath)))
            {
            }

            if (!PublicUtil.Common.IsDirectoryWritable(textBoxExportTo.Text, false))
            {
                textBoxExportTo.BackColor = Color.LightPink;
                if (!_SilentMode)
                {
                    MessageBox.Show(this, getString("noFolderPermission"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
				return false;
			}

            // A non-empty folder without .migrate is refused rather than mixed with an export.
            if (PublicUtil.Common.hasFilesInFolder(_workDestination) && !System.IO.Directory.Exists(_manageFolder))
            {
				textBoxExportTo.BackColor = Color.LightPink;
                if (!_SilentMode)
                {
                    MessageBox.Show(this, getString("FolderNotEmpty"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
				return false;
			}


            if (String.IsNullOrEmpty(this.textBoxExportTo.Text) || !Directory.Exists(this.textBoxExportTo.Text))
            {
                this.buttonStart.Enabled = false;

                PostUserLog(String.Format(getString("msgInvalidExportPath")));
                return false;
            }

            Int64 nSpace = PublicUtil.Common.GetDriveFreeSpace(textBoxExportTo.Text);
            if (nSpace < STOP_WHEN_LOWER_THAN)
            {
                textBoxExportTo.BackColor = Color.LightPink;
                if (!_SilentMode)
                {
                    MessageBox.Show(this, getString("DiskNotEnough"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
				return false;
            }

			ReloadBackupConfig();
            CheckInstallation(this.comboBoxSource.Text);
            ReloadBackupContext();
            CheckAvailableButtonsWhenIdle();

			textBoxExportTo.BackColor = comboBoxSource.BackColor;

            Log4GardeRo("Export To: " + _workDestination);

			return true;
		}
		catch (UnauthorizedAccessException)
		{
			textBoxExportTo.BackColor = Color.LightPink;
            if (!_SilentMode)
            {
                MessageBox.Show(this, getString("noFolderPermission"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
		}
		catch (Exception)
		{
		}

		return false;
	}
	
	/// <summary>
	/// Replaces all worker tabs with one page per worker from textBoxWorkers, each a label and an
	/// anchored list box cloned from the template geometry. _logForWorkers and _notifyForWorkers
	/// are rebuilt in the same order. Each list box is 22 px narrower and 55 px shorter than the
	/// tab control.
	/// </summary>
	private void RecreateTab4Tasks()
	{
		this.tabControlTask.SuspendLayout();
		this.SuspendLayout();
		
		this.tabControlTask.TabPages[0].Text = getString("TabWorker") + "#1";

        while (this.tabControlTask.TabPages.Count > 0)
        {
            this.tabControlTask.TabPages.RemoveAt(this.tabControlTask.TabPages.Count - 1);
        }
        this._logForWorkers.Clear();
        this._notifyForWorkers.Clear();

		Size large = this.tabControlTask.Bounds.Size;
        large.Width = this.tabControlTask.Width - 22;
        large.Height = this.tabControlTask.Height - 55;

		for (int cnt = 0; cnt < Convert.ToInt32(this.textBoxWorkers.Text); cnt++)
		{
			Label label = new Label();
            ListBox listBox = new ListBox();
            this._logForWorkers.Add(listBox);
            this._notifyForWorkers.Add(new ConcurrentQueue<String>());

            TabPage tabPage = new TabPage();
			tabPage.Controls.Add(label);
            tabPage.Controls.Add(listBox);
            this.tabControlTask.TabPages.Add(tabPage);

			// labelX
    		label.AutoSize = true;
    		label.Location = new System.Drawing.Point(this._labelLocation.X, this._labelLocation.Y);
    		label.Name = "labelTask" + (cnt + 1);
    		label.Size = new System.Drawing.Size(this._labelSize.Width, this._labelSize.Height);
    		label.Text = this._labelText;
    		// listBoxX
    		listBox.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom)
                            | AnchorStyles.Left)
                            | AnchorStyles.Right;
    		listBox.FormattingEnabled = true;
    		listBox.Location = new System.Drawing.Point(this._listLocation.X, this._listLocation.Y);
    		listBox.Name = "listBoxTaskLog" + (cnt + 1);
    		listBox.Size = new System.Drawing.Size(large.Width, large.Height);
			// tabPageX
    		tabPage.Name = getString("TabWorker") + "#" + (cnt + 1);
			tabPage.Text = getString("TabWorker") + "#" + (cnt + 1);
    		tabPage.UseVisualStyleBackColor = true;
		}
		this.tabControlTask.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}

    /// <summary>
    /// Deletes migration.tbk before a new run so that tbkIsReady only sees one produced by this
    /// run; errors are ignored.
    /// </summary>
    private void RemoveTbk()
    {
        try
        {
            string path = _exportTo + "migration.tbk";
            
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (System.Exception)
        {}
    }

    private bool tbkIsReady()
    {
        string path = _exportTo + "migration.tbk";

        return System.IO.File.Exists(path);
    }

    /// <summary>
    /// Migration needs a working data connection, Java, a known and supported destination install
    /// path, and the utility jar in that folder; any missing item returns false.
    /// </summary>
    bool hasMigrateRequisite()
    {
        if (!_dbConnectOK)
        {
            return false;
        }

        if (!PublicUtil.Common.IsJavaInstalled())
        {
            return false;
        }

        if(String.IsNullOrEmpty(_ecoDCPath))
        {
            return false;
        }

        if(!_ecoDCSupported)
        {
            return false;
        }
            
        string ecoDCexePath = _ecoDCPath.Replace("/", "\\");
        if (!ecoDCexePath.EndsWith("\\"))
        {
            ecoDCexePath += "\\";
        }
        string jarFile = ecoDCexePath + "ecoDCUtility.jar";

        if (!File.Exists(jarFile))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds the run's elapsed ticks to ELAPSED_TIME in data_status.xml and saves at once; a 90 s
    /// run adds 900,000,000 ticks. Nothing is stored when _exportStatus is null.
    /// </summary>
    public void AppendExportedTime(TimeSpan tElapsed)
    {
        lock (_synData)
        {
            if (_exportStatus != null)
            {
                long stored = 0;
                if (_exportStatus.ContainsKey("ELAPSED_TIME"))
                {
                    stored = Convert.ToInt64(_exportStatus["ELAPSED_TIME"]);
                }
                stored += tElapsed.Ticks;
                _exportStatus["ELAPSED_TIME"] = Convert.ToString(stored);
                PublicUtil.Common.SaveConfig(_manageFolder + "data_status.xml", _exportStatus, "DataStatus");
            }
        }
    }
    /// <summary>
    /// Returns the accumulated ELAPSED_TIME as a TimeSpan, or zero when it is absent.
    /// </summary>
    public TimeSpan GetLastExportedTime()
    {
        lock (_synData)
        {
            if (_exportStatus != null)
            {
                long stored = 0;
                if (_exportStatus.ContainsKey("ELAPSED_TIME"))
                {
                    stored = Convert.ToInt64(_exportStatus["ELAPSED_TIME"]);
                }
                return new TimeSpan(stored);
            }

            return new TimeSpan(0);
        }
    }

	/// <summary>
	/// Start and stop share this handler. With a run active it stops it: a user click (non-null
	/// arguments) asks before aborting and marks the run canceled, while null arguments from the
	/// timer mean the run ended by itself. Without a run it validates the form and saves the
	/// config. It then rebuilds the worker tabs and starts the process manager and both threads.
	/// </summary>
	private void buttonStart_Click(object sender, EventArgs e)
	{
		buttonStart.Enabled = false;

		if (_running > 0)
		{
			bool dayChanged = false;
			if (e != null && sender != null)
			{
				if (!_SilentMode && MessageBox.Show(this, getString("SureToAbort"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
				{
                    buttonStart.Enabled = this._dbConnectOK;
					return;
				}
                PostUserLog(String.Format(getString("msgCanceled")));
				PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "Canceling ...");
			}
			else
			{
				// An automatic stop on a different day than the start schedules a rescan. A
				// test.flag file beside the executable forces the same and is deleted.
				DateTime now = DateTime.Now;
				if(!now.ToString("yyyyMMdd").Equals(this._started.ToString("yyyyMMdd")))
				{
					dayChanged = true;
				}

                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"test.flag"))
                {
                    dayChanged = true;
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"test.flag");
                }
			}

			if (_ProcessManager != null)
			{
				RefreshWorkerStatus();
                _ProcessManager.Stop(3000);
				PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "ProcessManager stopprd");
			}

            try
            {
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "Stopping compression ...");
                // The queue is emptied both before and after aborting the threads, so items added
                // while they stop are dropped too.
                while (this._dataCompressQueue.Count > 0)
                {
                    try
                    {
                       string d;
                       this._dataCompressQueue.TryDequeue(out d);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (_threadPrepareTask != null)
                {
                    _threadPrepareTask.Abort();
                }
                if (_threadCompressTask != null)
                {
                    _threadCompressTask.Abort();
                }
                _threadPrepareTask = null;
                _threadCompressTask = null;

                while (this._dataCompressQueue.Count > 0)
                {
                    try
                    {
                        string d;
                        this._dataCompressQueue.TryDequeue(out d);
                    }
                    catch (Exception)
                    {
                    }
                }
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "Compression stopped");
            }
            catch (Exception)
            {}

            // Loads the saved state, trims it to the contiguous packed days, then reloads so the
            // maps match the files just written.
            ReloadBackupContext();

			SyncLogDataStatus(e != null && sender != null);

			this.ReloadBackupContext();
			
            if (e == null && sender == null)
			{
                this.textBoxTimeLeft.Text = "00:00:00";
            }

			if (_taskbarInstance != null)
			{
				_taskbarInstance.SetProgressState(TaskbarProgressBarState.NoProgress);
			}

            // The shared-memory codebook is released once the workers have stopped.
            if (_mmfCodebook != null)
            {
                _mmfCodebook.Dispose();
            }
            _mmfCodebook = null;

            if (DbUtil.DbAPI._deleteTempFiles)
            {
                try
                {
                    String folder = this.textBoxExportTo.Text.Trim();
                    folder = folder.Replace("/", "\\");
                    if (!folder.EndsWith("\\"))
                    {
                        folder += "\\";
                    }

                    if (Directory.Exists(folder + this._pathRelative))
                    {
                        Directory.Delete(folder + this._pathRelative, true);
                    }
                }
                catch (Exception)
                {}
            }

            AppendExportedTime(DateTime.Now - this._started);

			textBoxTimeLeft.BackColor = comboBoxSource.BackColor;
			buttonStart.Enabled = this._dbConnectOK;
			// Only a self-finished run at stage 2 continues into finalization or migration.
			if (e == null && sender == null	// Finished task is not canceled
				&& 	this._convertAllDone >= 2)			// Finished Okay
			{
                _threadLog.Enqueue(String.Format("Final storage size: {0}", PublicUtil.Common.Size2ShortFormat(PublicUtil.Common.DirSize(_exportTo), true)));
                
				CheckAvailableButtonsWhenIdle();
                
                checkBoxMigrate.Enabled = (_ecoDCSupported && (_nMigrateEnable > 0) && hasMigrateRequisite());
                checkBoxMigrate.Visible = checkBoxMigrate.Enabled;
                // In migrate mode without a tbk the box is ticked. If migration.tbk exists, the
                // utility is launched at once and the method returns with _running already 0.
                if (checkBoxMigrate.Enabled && !tbkIsReady())
                {
                    checkBoxMigrate.Checked = true;
                }

                if (checkBoxMigrate.Checked)
                {
                    if (tbkIsReady())
                    {
                        dayChanged = false;
                        Interlocked.Exchange(ref this._running, 0);
                        ShowMe();
                        CallUtility();
                        return;
                    }
                    checkBoxMigrate.Checked = (checkBoxMigrate.Enabled);
					checkBoxMigrate.Visible = checkBoxMigrate.Enabled;

                    PostUserLog(String.Format(getString("msgReady2Migrate")));
                }
                else if (tbkIsReady())
                {
                    dayChanged = false;
                    PostUserLog(String.Format(getString("msgSuccessFinalize")));
                }
                else
                {
                    PostUserLog(String.Format(getString("msgReady2Finilize")));
                }
			}
            
            // Captured before _convertAllDone is reset, so the low-disk warning can still be shown
            // below.
            bool bUnderFlow = (_convertAllDone < 0);
			// So that _running=0 will NOT trigger DbMigrate.timerUpdate_Tick to recursively callback buttonStart_Click()
			Interlocked.Exchange(ref this._running, 0);
            Interlocked.Exchange(ref this._convertAllDone, 0);
            _migrateState = MigrateState.Idle;
            this.UpdateControls();
            this.comboBoxSource.Enabled = true;
            UpdateButtonText();

            if (bUnderFlow)
            {
				dayChanged = false;
				_threadLog.Enqueue(String.Format("No enough storage for the migration."));

                ShowMe();
                MessageBox.Show(getString("DiskNotEnough"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

			if (dayChanged)
			{
                this._newDayProcess = true;
			}
		}
		else
		{
            if(e != null || sender != null)
            { 
                // A user start is refused while the utility's Migrating.do marker exists.
                if (this.IsUtilityRunning())
                {
                    MessageBox.Show(this, getString("Utility_dup"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    buttonStart.Enabled = this._dbConnectOK;
                    return;
                }
            }
            
			try
			{
                // With a debuglog folder present, temporary CSV files are kept after the run.
                if (DbUtil.DbAPI._deleteTempFiles && System.IO.Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + "debuglog\\"))
                {
                    DbUtil.DbAPI._deleteTempFiles = false;
                }

                RemoveTbk();

				string vCPUCore = this.textBoxCPUCore.Text;
				if (!String.IsNullOrEmpty(vCPUCore))
				{
					vCPUCore = vCPUCore.Trim();
				}
				string vExportTo = this.textBoxExportTo.Text;
				if (!String.IsNullOrEmpty(vExportTo))
				{
					vExportTo = vExportTo.Trim();
				}
				string vWorkers = this.textBoxWorkers.Text;
				if (!String.IsNullOrEmpty(vWorkers))
				{
					vWorkers = vWorkers.Trim();
				}
				string vColumnDelimiter = this.textBoxColDelimiter.Text;
				if (!String.IsNullOrEmpty(vColumnDelimiter))
				{
					vColumnDelimiter = vColumnDelimiter.Trim();
				}
				string vTextEncloser = this.textBoxTextEncloser.Text;
				if (!String.IsNullOrEmpty(vTextEncloser))
				{
					vTextEncloser = vTextEncloser.Trim();
				}

				// Export path, core text, a numeric worker count, delimiter and encloser are
				// required; the NULL and line feed fields may be empty.
				if (String.IsNullOrEmpty(vExportTo) ||
					(String.IsNullOrEmpty(vCPUCore) ||
					!PublicUtil.Common.IsInteger(vWorkers)) ||
					String.IsNullOrEmpty(vColumnDelimiter) ||
					String.IsNullOrEmpty(vTextEncloser))
				{
					if (!_SilentMode)
					{
						MessageBox.Show(this, getString("EmptyParameter"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					}
                    buttonStart.Enabled = this._dbConnectOK;
					return;
				}

                string folder = textBoxExportTo.Text;
                if (folder.EndsWith(@"\") || folder.EndsWith(@"/"))
                {
                    folder = folder.Substring(0, folder.Length - 1);
                }

                _exportTo = folder + @"\";
                _manageFolder = _exportTo + @".migrate\";

                // Without an item name every saved setting is compared. Accepting deletes the
                // whole export folder and clears the packed days, so the run starts over in
                // history mode.
                if (IsConfigChanged())
				{
                    if (MessageBox.Show(this, getString("CleanConfirm"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                    { 
                        buttonStart.Enabled = this._dbConnectOK;
						Dictionary<string, string> pairs = PublicUtil.Common.LoadConfig(_manageFolder + "config.xml");
						if (pairs != null && pairs.ContainsKey("PATH_GARDERO"))
						{
							comboBoxSource.Text = pairs["PATH_GARDERO"].Trim();
						}
                        return;
					}
					try
					{
						if(Directory.Exists(_exportTo))
						{
							Directory.Delete(_exportTo, true);
						}
                        lock (this._synData)
                        {
                            if (_exportStatus != null)
                            {
                                _exportStatus.Clear();
                            }
                        }
                        Interlocked.Exchange(ref this._nHistoryEnable, 1);
                        Interlocked.Exchange(ref this._nMigrateEnable, 0);
					}
					catch (Exception)
					{
					}
				}

                // The export path must not name an existing file.
                if(File.Exists(folder))
                {
                    textBoxExportTo.BackColor = Color.LightPink;
                    if (!_SilentMode)
                    {
                        MessageBox.Show(this, getString("SameNameFileExist"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                    buttonStart.Enabled = this._dbConnectOK;
                    return;
                }

                // A new folder gets .migrate at once, which lets later checks accept it even when
                // it is not empty.
                if(!Directory.Exists(_exportTo))
                {
					Directory.CreateDirectory(_exportTo);
					Directory.CreateDirectory(_manageFolder);
                }
                else
                {
                    if (PublicUtil.Common.hasFilesInFolder(this.textBoxExportTo.Text) && !System.IO.Directory.Exists(_manageFolder))
					{
						textBoxExportTo.BackColor = Color.LightPink;
                        if (!_SilentMode)
                        {
                            MessageBox.Show(this, getString("FolderNotEmpty"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        }
                        buttonStart.Enabled = this._dbConnectOK;
                        return;
					}
                }
							
				textBoxExportTo.BackColor = comboBoxSource.BackColor;
			}
			catch (Exception)
			{

				buttonStart.Enabled = this._dbConnectOK;
				return;
			}

	        // Binds source to destination before saving, so later selections of this source reuse
	        // the folder.
	        _gardeRoStatus.UpdateEcoPathBinding(this.comboBoxSource.Text, _workDestination);
            
			SaveBackupConfig();
            ReloadBackupContext();
            CheckAvailableButtonsWhenIdle();

            // In migrate mode the user confirms either launching the utility after the export or
            // finalizing.
            if (_nMigrateEnable > 0)
            {
                if (checkBoxMigrate.Checked)
                {
                    if (System.Windows.Forms.MessageBox.Show(this, getString("LaunchUtility"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                    {
                        buttonStart.Enabled = this._dbConnectOK;
                        return;
                    }
                }
                else
                {
                    if (System.Windows.Forms.MessageBox.Show(this, getString("finalizeConfirm"), getString("Information"), System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Information) != System.Windows.Forms.DialogResult.Yes)
                    {
                        buttonStart.Enabled = this._dbConnectOK;
                        return;
                    }                
                }
            }

			RecreateTab4Tasks();

			// The process manager runs at most textBoxWorkers processes at once.
			this._ProcessManager._MaxProcess = Convert.ToInt32(this.textBoxWorkers.Text);
			this._ProcessManager._ManagerName = "Process Manager Thread";
			this._ProcessManager._cbOnTaskStarted = new ProcessManager.DelegateOnSchedulerChanged(OnProcessStarted);
			this._ProcessManager._cbOnTaskFinished = new ProcessManager.DelegateOnSchedulerChanged(OnProcessFinished);
			this._ProcessManager.Start(0);
            PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Concurrent Process Count: {0}", this._ProcessManager._MaxProcess));


            comboBoxSource.Enabled = false;
            buttonStart.Enabled = false;

			this._started = DateTime.Now;
			// Elapsed time restarts from now but adds the stored total from earlier runs.
			this._lastElapsed = GetLastExportedTime();


            // Workers, tasks
            while (this._dataCompressQueue.Count > 0)
            {
                try
                {
                            string d;
                            this._dataCompressQueue.TryDequeue(out d);
                }
                catch (Exception)
                {
                }
            }

            ConvertOption convertOption = new ConvertOption();
			convertOption._beginDay = DateTime.MinValue;

            // History mode exports through yesterday without the system DB; migrate mode also
            // takes today and includes the system DB. In migrate mode today's status is reset to
            // 0, with bit 2 preset when today has no log entries.
            this._convertHistoryEnd = DateTime.Now.AddDays(-1);
            if (_nMigrateEnable > 0)
            {
                convertOption._includeSysdb = true;
                convertOption._endDay = DateTime.Now;

                string yyyyMMdd = DateTime.Now.ToString("yyyyMMdd");
                lock (_synData)
                {
                    if (_dataStatus.ContainsKey(yyyyMMdd))
                    {
                        _dataStatus[yyyyMMdd] = 0;
                        if (!_logDates.Contains(yyyyMMdd))
                        {
                            _dataStatus[yyyyMMdd] = _dataStatus[yyyyMMdd] | 2;
                        }
                    }
                }
            }
            else
            {
                convertOption._includeSysdb = false;
                convertOption._endDay = DateTime.Now.AddDays(-1);
            }

            convertOption._lastLogFile = "";
            convertOption._lastLogCount = -1;
            convertOption._lastLogID = -1;
            convertOption._lastLogTUID = -1;

            convertOption._EXPORT_ROOT = this._exportTo;
            convertOption._COL_DELIMITER = this.textBoxColDelimiter.Text;
            convertOption._TEXT_ENCLOSER = this.textBoxTextEncloser.Text;
            convertOption._NULL_FIELD = this.textBoxNULL.Text;
            convertOption._LINE_FEED = this.textBoxLineFeed.Text;

            // Resumes the log export from the LOG_LAST_* values of the latest day in _logStatus;
            // yyyyMMdd keys sort chronologically as strings.
            if (_logStatus != null && _logStatus.Count > 0)
            {
                List<string> days = new List<string>();
                foreach (string day in _logStatus.Keys)
                {
                    days.Add(day);
                }
                days.Sort();
                string lastDay = days[days.Count - 1];
                if (_logStatus.ContainsKey(lastDay))
                {
                    if (_logStatus[lastDay].ContainsKey("LOG_LAST_FILE"))
                    {
                        convertOption._lastLogFile = _logStatus[lastDay]["LOG_LAST_FILE"];
                    }
                    if (_logStatus[lastDay].ContainsKey("LOG_LAST_COUNT"))
                    {
                        convertOption._lastLogCount = Convert.ToInt64(_logStatus[lastDay]["LOG_LAST_COUNT"]);
                    }
                    if (_logStatus[lastDay].ContainsKey("LOG_LAST_ID"))
                    {
                        convertOption._lastLogID = Convert.ToInt64(_logStatus[lastDay]["LOG_LAST_ID"]);
                    }
                    if (_logStatus[lastDay].ContainsKey("LOG_LAST_TUID"))
                    {
                        convertOption._lastLogTUID = Convert.ToInt64(_logStatus[lastDay]["LOG_LAST_TUID"]);
                    }
                }
            }


            // Set before the threads start because the compression thread loops only while
            // _running is positive.
            Interlocked.Exchange(ref this._running, 1);
            Interlocked.Exchange(ref this._convertAllDone, 0);

            UpdateButtonText();

            // Walks back from the end day, marking each day that has no data or log as -1 until it
            // reaches a known day, so empty trailing days are not waited for. Example: an end day
            // of today with data only up to two days ago marks today and yesterday -1.
            DateTime begin = convertOption._endDay;
            lock (_synData)
            {
                for (DateTime day = begin; day <= begin && day > DateTime.MinValue; day = day.AddDays(-1))
                {
                    string yyyyMMdd = day.ToString("yyyyMMdd");
                    if (_convertDates.ContainsKey(yyyyMMdd))
                    {
                        break;
                    }

                    _dataStatus[yyyyMMdd] = -1;
                }
            }

            // The prepare thread plans tasks from the ConvertOption, and the compression thread
            // receives the end day as CONVERT_END.
            _threadPrepareTask = new Thread(ThreadPrepareTasks);
            _threadPrepareTask.Start(convertOption);

            Dictionary<string, string> others = new Dictionary<string,string>();
            others["CONVERT_END"] = convertOption._endDay.ToString("yyyyMMdd");
            _threadCompressTask = new Thread(ThreadCompressDailyBackup);
            _threadCompressTask.Start(others);
		}

		// Worker and CSV settings and Reset are usable only while idle.
		textBoxWorkers.Enabled = this._running <= 0;
		textBoxColDelimiter.Enabled = this._running <= 0;
		textBoxTextEncloser.Enabled = this._running <= 0;
		textBoxLineFeed.Enabled = this._running <= 0;
		textBoxNULL.Enabled = this._running <= 0;
        buttonReset.Enabled = this._running <= 0;

		if (this._running > 0)
		{
			checkBoxMigrate.Enabled = false;
		}

        // The export folder button is enabled only when no destination install path is known.
        buttonExportTo.Enabled = String.IsNullOrEmpty(_ecoDCPath);
	}

    /// <summary>
    /// The utility counts as running while Migrating.do exists in the destination install folder.
    /// </summary>
    private bool IsUtilityRunning()
    {
        if (File.Exists(_ecoDCPath + @"Migrating.do"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts java.exe with "-jar", the utility jar, "Migrate" and the path of migration.tbk,
    /// working in the destination service folder, through ProcessMonitor; migrateChecking then
    /// reads its output on each tick. It does nothing when the service or its folder is missing.
    /// </summary>
    private void CallUtility()
    {
        try
        {
            if (!ServiceUtil.ServiceAPI.ServiceExists("ecoDCservice"))
            {
                return;
            }

            string ecoDCexePath = ServiceUtil.ServiceAPI.GetServiceInstallFolder("ecoDCservice");
            if (!Directory.Exists(ecoDCexePath))
            {
                return;
            }

            string jarFile = ecoDCexePath + "ecoDCUtility.jar";
            string arguments = @"-jar " + "\"" + jarFile + "\"" + " Migrate " + "\"" + _exportTo + "migration.tbk" + "\"";

            this._migrateResult = 0;
            this._migrateProcess = new ProcessMonitor();
            if (!this._migrateProcess.Start(@"java.exe", arguments, ecoDCexePath, false))
            {
                MessageBox.Show(this, getString("UtilityFailed"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

            buttonStart.Enabled = false;
            checkBoxMigrate.Enabled = false;
            checkBoxMigrate.Visible = checkBoxMigrate.Enabled;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// True when HISTORY_END in data_status.xml is yesterday or later. A value without a dash is
    /// turned into yyyy-MM-dd 00:00:00 before parsing, and the days are compared as yyyyMMdd
    /// strings.
    /// </summary>
    private bool IsHistoryDone()
    {
        bool bEnough = false;
        lock (_synData)
        {
            if (_exportStatus != null && _exportStatus.Count > 0 && _exportStatus.ContainsKey("HISTORY_END"))
            {
                string lastDay = _exportStatus["HISTORY_END"];
                if (lastDay.IndexOf("-") <= 0)
                {
                    lastDay = lastDay.Insert(6, "-");
                    lastDay = lastDay.Insert(4, "-");
                    lastDay += " 00:00:00";
                }
                DateTime completeDay = PublicUtil.Common.String2DateTime(lastDay);
                if (completeDay.ToString("yyyyMMdd").CompareTo(DateTime.Now.AddDays(-1).ToString("yyyyMMdd")) >= 0)
                {
                    bEnough = true;
                }
            }
        }
        return bEnough;
    }

    /// <summary>
    /// Sets exactly one mode: migrate when the history is complete up to yesterday, history
    /// otherwise. The migrate box is enabled only in migrate mode with all prerequisites; in every
    /// other case it is unticked and hidden. Ends by refreshing the Start text.
    /// </summary>
    private void CheckAvailableButtonsWhenIdle()
    {
        bool bEnough = IsHistoryDone();

        Interlocked.Exchange(ref this._nHistoryEnable, 0);
        Interlocked.Exchange(ref this._nMigrateEnable, 0);

        if (bEnough)
        {
            Interlocked.Exchange(ref this._nHistoryEnable, 0);
            Interlocked.Exchange(ref this._nMigrateEnable, 1);
            if (hasMigrateRequisite())
            {
                this.checkBoxMigrate.Enabled = true;
                this.checkBoxMigrate.Visible = this.checkBoxMigrate.Enabled;
            }
            else
            {
                this.checkBoxMigrate.Enabled = false;
                this.checkBoxMigrate.Checked = false;
                this.checkBoxMigrate.Visible = this.checkBoxMigrate.Enabled;
            }
        }
        else
        {
            this.checkBoxMigrate.Enabled = false;
            this.checkBoxMigrate.Checked = false;
            this.checkBoxMigrate.Visible = this.checkBoxMigrate.Enabled;
            Interlocked.Exchange(ref this._nHistoryEnable, 1);
            Interlocked.Exchange(ref this._nMigrateEnable, 0);
        }
        UpdateButtonText();
    }

    /// <summary>
    /// A worker reported logs converted through dayNoDash. Under _synData, every numeric day up to
    /// and including it gets bit 2.
    /// </summary>
    void OnProcessLogConverted(string dayNoDash)
    {
		List<String> allDays;
		lock (_synData)
		{
            allDays = _dataStatus.Keys.ToList();
            foreach (string day in allDays)
            {
                if (PublicUtil.Common.IsInteger(day) && day.CompareTo(dayNoDash) <= 0)
                {
                    if ((_dataStatus[day] & 2) == 0)
                    {
                        _dataStatus[day] = _dataStatus[day] | 2;
                    }
                }
            }            
		}
        PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "OnLogConverted: " + dayNoDash);
    }

    /// <summary>
    /// Sets bit 1 for the day unless it is -1, and with withSysdb also bit 2 when the day has no
    /// log entries. The day must be a key of _dataStatus, and with withSysdb also of _convertDates,
    /// or the indexer throws KeyNotFoundException.
    /// </summary>
    void OnProcessDataConverted(string dayNoDash, bool withSysdb = false)
    {
		lock (_synData)
		{
            if (_dataStatus[dayNoDash] >= 0)
            {
                _dataStatus[dayNoDash] = _dataStatus[dayNoDash] | 1;
                if (withSysdb && (_convertDates[dayNoDash] & 2) == 0)
                {
                    _dataStatus[dayNoDash] = _dataStatus[dayNoDash] | 2;
                }
            }            
		}
        PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "OnDataConverted: " + dayNoDash + ", sysdb: " + withSysdb);
    }

    /// <summary>
    /// Called by the compression thread after a package is built. It totals the day's failed rows
    /// from _csvFinishedInfo and records the day as OK in data_status.xml. It then posts a success
    /// or data-loss message and sets the day to 3.
    /// </summary>
    void OnThreadDayPacked(string dayNoDash)
    {
        long failedRows = 0;
        lock (_syncSummary)
        {
            foreach (string tableName in this._csvFinishedInfo.Keys)
            {
                if (dayNoDash.Equals(this._csvFinishedInfo[tableName]._tblDay))
                {
					failedRows += this._csvFinishedInfo[tableName]._tblFailedCount;
                }
            }
        }
        lock (_synData)
        {
            if (_exportStatus == null)
            {
                _exportStatus = new Dictionary<string, string>();
            }

            this._exportStatus[dayNoDash.Replace("-", "")] = "OK";
			string dd_MM_yyyy = dayNoDash;
            // Same dash insertion order, 6 then 4, as elsewhere, giving the dashed form for the
            // message.
            dd_MM_yyyy = dd_MM_yyyy.Insert(6, "-");
			dd_MM_yyyy = dd_MM_yyyy.Insert(4, "-");

			if (failedRows == 0)
			{
				PostUserLog(String.Format(getString("msgSuccessDay"), PublicUtil.Common.GetDateString(dd_MM_yyyy, true)));
			}
			else
			{
				PostUserLog(String.Format(getString("msgFailedDayWithLoss"), PublicUtil.Common.GetDateString(dd_MM_yyyy, true)));
			}

        
            PublicUtil.Common.SaveConfig(this._manageFolder + "data_status.xml", this._exportStatus, "DataStatus");

            if (_dataStatus.ContainsKey(dayNoDash))
            {
                _dataStatus[dayNoDash] = 3;       // Packed
            }
        }
        PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "OnDayPacked: " + dayNoDash);
    }

    /// <summary>
    /// Called once all tasks are done and the queue is empty. It records lastCompleteDay as
    /// HISTORY_END, drops packed days after it and saves data_status.xml.
    /// </summary>
    void OnThreadPackAllDone(string lastCompleteDay)
    {
		List<String> allDays;
		lock (_synData)
		{
            this._exportStatus["HISTORY_END"] = lastCompleteDay;

            allDays = this._exportStatus.Keys.ToList();
            foreach(string day in allDays)
            {
                if (PublicUtil.Common.IsInteger(day) && day.CompareTo(lastCompleteDay) > 0)
                {
                    this._exportStatus.Remove(day);
                }
            }

            PublicUtil.Common.SaveConfig(this._manageFolder + "data_status.xml", this._exportStatus, "DataStatus");            
		}
        PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "OnPackAllDone: " + lastCompleteDay);
    }

    /// <summary>
    /// Worker callback for key/value reports; it decides when a day is ready to pack. A value may
    /// carry a comma and more text: the date part is kept, and for data or system reports the comma
    /// also posts a failure message for that day. A past log-only day packs on WorkingLogDate and a
    /// data-only day on DatadbDone. A day with both packs once its status reaches 3, and SysdbDone
    /// always packs as type SYS.
    /// </summary>
    void OnProcessKeyValue(int channel, string key, string value)
    {
        bool packDay = false;
        string type = "DAT";
		
		string yyyyMMdd = value.Replace("-", "");

        if (key.Equals("WorkingLogDate", StringComparison.InvariantCultureIgnoreCase))
        {
			int index = yyyyMMdd.IndexOf(",");
            if (index >= 0)
            {
				yyyyMMdd = yyyyMMdd.Substring(0, index);
			}
            OnProcessLogConverted(yyyyMMdd);
            if (!yyyyMMdd.Equals(DateTime.Now.ToString("yyyyMMdd"))
                && _dataStatus.ContainsKey(yyyyMMdd)
                && !_dataDates.Contains(yyyyMMdd))
            {
                packDay = true;
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "WorkingLogDate: trigger packing @ " + yyyyMMdd);
            }
        }

        if (key.Equals("DatadbDone", StringComparison.InvariantCultureIgnoreCase))
        {
			int index = yyyyMMdd.IndexOf(",");
            if (index >= 0)
            {
				yyyyMMdd = yyyyMMdd.Substring(0, index);

                PostUserLog(String.Format(getString("msgFailedDay"), PublicUtil.Common.GetDateString(yyyyMMdd, true)));
			}
            OnProcessDataConverted(yyyyMMdd);

            type = "DAT";

            if (_dataStatus.ContainsKey(yyyyMMdd) && !_logDates.Contains(yyyyMMdd))
            {
                packDay = true;
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "DatadbDone: trigger packing @ " + yyyyMMdd);
            }
        }

        // datadb next line MUST be sysdb
        if (key.Equals("SysdbDone", StringComparison.InvariantCultureIgnoreCase))
        {
			int index = yyyyMMdd.IndexOf(",");
            if (index >= 0)
            {
				yyyyMMdd = yyyyMMdd.Substring(0, index);

                PostUserLog(String.Format(getString("msgFailedDay"), PublicUtil.Common.GetDateString(yyyyMMdd, true)));
			}
            OnProcessDataConverted(yyyyMMdd, true);
			
            type = "SYS";
            packDay = true;
			
            MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "SysdbDone: trigger packing @ " + yyyyMMdd);
        }

		// Example: DatadbDone for a day already at 2 (logs done) sets bit 1, making 3, so the day
		// is queued as DAT plus the dashed day even though packDay is false.
		lock (_synData)
		{
			if (_dataStatus.ContainsKey(yyyyMMdd))
			{
				if (packDay || (_dataStatus[yyyyMMdd] == 3))
				{
					string dayNoDash = yyyyMMdd;
					if (dayNoDash.IndexOf("-") < 0)
					{
						dayNoDash = dayNoDash.Insert(6, "-");
						dayNoDash = dayNoDash.Insert(4, "-");
					}

					this._dataCompressQueue.Enqueue(type + dayNoDash);

                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("Enqueue packing @ type={0}, day={1}, pack={2}, flag={3}", type, dayNoDash, packDay, _dataStatus[yyyyMMdd]));
				}
			}
        }

        // The report is logged only for channels that have a worker tab.
        if (channel < tabControlTask.TabPages.Count)
        {
            string sCustomized = String.Format("Customized Info: {0}={1}", key, value);
            PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, sCustomized);
        }
    }

    /// <summary>
    /// Runs on its own thread during a run. It pops pack items, writes the day's DATA_STAMPS file
    /// if missing, builds the daily backup and records the day as packed. When the queue is empty
    /// and all tasks are done (stage 1), it records the history end and leaves the loop. It then
    /// sets stage 2, which lets the timer finish the run.
    /// </summary>
    private void ThreadCompressDailyBackup(object obj)
    {
        Dictionary<string, string> others = (Dictionary<string, string>)obj;

        string eco_bak = this._pathRelative;

        lock (_synData)
        {
            // Reloads the saved status so days packed in earlier runs are known here.
            _exportStatus = PublicUtil.Common.LoadConfig(this._manageFolder + "data_status.xml");
            if (_exportStatus == null)
            {
                _exportStatus = new Dictionary<string, string>();
            }
        }

        string convertEnd = others["CONVERT_END"];
        // CONVERT_END is taken out so only the remaining entries reach BuildDailyBackup.
        others.Remove("CONVERT_END");
        while (this._running > 0)
		{
            string packItem = null;
			try
			{
                if (this._dataCompressQueue.Count > 0)
                {
                    if (this._dataCompressQueue.TryDequeue(out packItem))
					{
                        // The first three characters are the type and the rest the dashed day, as
                        // enqueued by OnProcessKeyValue.
                        string type = packItem.Substring(0,3);
						string day = packItem.Substring(3);

						string dayNoDash = day.Replace("-", "");
						string stampFile = String.Format("{0}{1}\\DATA_STAMPS_{1}.csv", _exportTo + eco_bak, dayNoDash);
					
						if (!System.IO.File.Exists(stampFile))
						{
							System.IO.StreamWriter writer = new System.IO.StreamWriter(stampFile, false, System.Text.Encoding.ASCII);
							// The stamp line has two empty fields followed by the day at midnight
							// twice, each in double quotes.
							string middleContext = String.Format(",,\"{0} 00:00:00\",\"{0} 00:00:00\"", day);
							writer.WriteLine(middleContext);
							writer.Close();
							writer.Dispose();
						}

                        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Creating package ..., " + day);
                        if (!DbUtil.DbAPI.BuildDailyBackup(this._exportTo, this._exportTo + eco_bak, day, type, others))
                        {
                            // Thrown to reach the catch below, which reports the day as failed.
                            throw new IOException("The package of " + day + " was not made.");
                        }
                        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "    Package done, " + day);

                        this.OnThreadDayPacked(dayNoDash);
                        // Package notices go to the first worker tab only.
                        _notifyForWorkers[0].Enqueue("Package done: " + day);
                    }
                }
                else
                {
                    if (this._convertAllDone == 1)
                    {
                        this.OnThreadPackAllDone(this._convertHistoryEnd.ToString("yyyyMMdd"));
                        _notifyForWorkers[0].Enqueue("All packages done: " + this._convertHistoryEnd.ToString("yyyyMMdd"));
                        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "    All packages done, " + this._convertHistoryEnd.ToString("yyyyMMdd"));
						break;
					}

					System.Threading.Thread.Sleep(50);
				}
			}
			catch (Exception ex)
			{
                // The day is not recorded as packed, so the next run exports it again.
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "    Package failed: " + ex.Message);
                if (packItem != null && !(ex is ThreadAbortException))
                {
                    PostUserLog(String.Format(getString("msgFailedDay"), PublicUtil.Common.GetDateString(packItem.Substring(3).Replace("-", ""), true)));
                }
			}
		}

        _notifyForWorkers[0].Enqueue("All packages done, " + PublicUtil.Common.Size2ShortFormat(PublicUtil.Common.DirSize(_exportTo), true));
        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "All packages done, " + PublicUtil.Common.Size2ShortFormat(PublicUtil.Common.DirSize(_exportTo), true));

        Interlocked.Exchange(ref this._convertAllDone, 2);

		PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "Compression thread end");

        this._threadCompressTask = null;
    }

	/// <summary>
	/// Runs on its own thread at the start of a run. It resets the counters and totals the rows to
	/// convert: the log store plus each unpacked day within the option's range. It builds the
	/// shared ID codebook and queues one log task and one task per data day on the process manager,
	/// all running MigrateTask.exe. With no rows and no system DB it sets stage 2 and queues
	/// nothing.
	/// </summary>
	private void ThreadPrepareTasks(object obj)
	{     
        bool override4CSV = true;
		_threadLog.Enqueue(String.Format("Calculating total rows ..."));

        ConvertOption option = (ConvertOption)obj;

        Dictionary<string, List<CsvInfo>> tblListByDate = _gardeRoStatus.GetCalculatedByDate(_workSource);

        // Recalculate Finish Signal
        _rowTotal = 0;
        _rowProgress = 0;
        _sumTotalResult = 0;
        lock(this._syncSummary)
        {
            this._csvFinishedInfo.Clear();
        }

        this._dtFinalResult = new DataTable();
        this._dtFinalResult.Columns.Add("TableName", typeof(String));
        this._dtFinalResult.Columns.Add("Rows", typeof(int));
        this._dtFinalResult.Columns.Add("CsvSize", typeof(int));
        this._dtFinalResult.Columns.Add("Columns", typeof(int));
        this._dtFinalResult.Columns.Add("FailedRows", typeof(int));
        this._dtFinalResult.Columns.Add("Date", typeof(string));
        
		DataTable dtAll = new DataTable();

        List<string> dates = this._dataDates.ToList();

        DbUtil.MigrateContext context = new DbUtil.MigrateContext();
        context._SYSDB = this._sysConnectString;
        context._DATADB_TYPE = this._sDBType;
        context._DATADB_NAME = this._dbName;
        context._EXPORT_ROOT = option._EXPORT_ROOT;
        context._EXPORT_RELATIVE = this._pathRelative;
        context._COL_DELIMITER = option._COL_DELIMITER;
        context._TEXT_ENCLOSER = option._TEXT_ENCLOSER;
        context._NULL_FIELD = option._NULL_FIELD;
        context._LINE_FEED = option._LINE_FEED;
        context._DATA_CONNECT = "";
        context._DATA_DATE = option.GetEndDayString();
        context._LOG_LAST_FILE = option._lastLogFile;
        context._LOG_LAST_COUNT = option._lastLogCount;
        context._LOG_LAST_ID = option._lastLogID;
        context._LOG_LAST_TUID = option._lastLogTUID;
        context._INCLUDE_SYSDB = "0";

        DataTable dt = Worker.DbWorker.ExportLogDbByDate(true, context);
        if (dt != null)
        {
            dtAll.Merge(dt);
        }
	
        // Migrate mode adds the end day even without a data DB, so the system DB is exported with
        // it.
        if (option._includeSysdb)
        {
            if (!dates.Contains(context._DATA_DATE))
            {
                dates.Add(context._DATA_DATE);
            }
        }
        dates.Sort();

		for (int i = 0; i < dates.Count; i++)
		{
			String connectString = this._mySqlConnectString;
			
			if (this._sDBType.Equals("Access", StringComparison.InvariantCultureIgnoreCase))
			{
				String folder = this._workSource;
				if (!folder.EndsWith("/") && !folder.EndsWith("\\"))
				{
					folder = folder + "\\";
				}
				folder = folder + @"datadb\";
				string dbFile = String.Format(@"{0}ndatadb_{1}.mdb", folder, dates[i]);
				connectString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbFile + ";Jet OLEDB:Database Password=root";
			}
			else if (this._sDBType.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
			{
				connectString = this._mySqlConnectString;  // no database specified
			}

            // Packed days and days outside the begin and end dates are skipped both here and when
            // tasks are queued below, so the totals and the tasks cover the same days.
            if (_exportStatus != null)
            {
                if (_exportStatus.ContainsKey(dates[i]))
                {
                    continue;
                }
            }

            if (Convert.ToInt32(dates[i]) < option.GetBeginDayLong())
            {
                continue;
            }
            if (Convert.ToInt32(dates[i]) > option.GetEndDayLong())
            {
                continue;
            }

            context._DATA_DATE = dates[i];
            context._DATA_CONNECT = connectString;
            context._INCLUDE_SYSDB = option._includeSysdb ? "1" : "0";

            if (tblListByDate.ContainsKey(dates[i]))
            {
                dt = CsvDataInfo2Table(tblListByDate, dates[i]);
            }
            else
            {
                dt = Worker.DbWorker.ExportDataDb(true, context);
            }
            if (dt != null)
            {
                dtAll.Merge(dt);

                if (!tblListByDate.ContainsKey(dates[i]))
                {
                    _gardeRoStatus.UpdateCalculated(_workSource, dt);
                }
            }
            else
            {
                PostUserLog(String.Format(getString("dbConnectionLost")));
            }
		}

        if (dtAll != null && dtAll.Rows.Count > 0)
		{
			for (int cnt = 0; cnt < dtAll.Rows.Count; cnt++)
			{
				string tableName = Convert.ToString(dtAll.Rows[cnt]["TableName"]).Trim().ToUpper();
				long nRows = Convert.ToInt64(dtAll.Rows[cnt]["Rows"]);
				long nCsvSize = Convert.ToInt64(dtAll.Rows[cnt]["CsvSize"]);
				MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, String.Format("{0}: {1}", tableName, nRows));

				_rowTotal += nRows;
			}
		}

		_threadLog.Enqueue(String.Format("Total rows to be converted: {0}", _rowTotal));

        // Stage 2 makes IsAllFinished true on the next tick, so the timer stops the run.
        if (_rowTotal == 0 && !option._includeSysdb)
        {
            Interlocked.Exchange(ref this._convertAllDone, 2);
            return;
        }

        try
        {
            Dictionary<string, object> codebooks = new Dictionary<string,object>();

			DbUtil.DbAPI.ConvertAllID(this._sysConnectString);
			Dictionary<string, System.Collections.Specialized.OrderedDictionary> dirs = DbUtil.DbAPI.GetAllIDDirectory();
            foreach (string tbl in dirs.Keys)
            {
                codebooks[tbl] = dirs[tbl];
            }

            // CreateMMF fills _shmCodebookName; after a failure the workers receive an empty
            // CODE_BOOK name.
            _mmfCodebook = PublicUtil.Common.CreateMMF(ref _shmCodebookName, codebooks);
        }
        catch (Exception)
        {
            if (_mmfCodebook != null)
            {
                _mmfCodebook.Dispose();
            }
            _mmfCodebook = null;
            _shmCodebookName = "";
        }


        {
            try
            {
                ProcessUtil.ProcessContext param = new ProcessUtil.ProcessContext();

                // We must initialize the event handlers of newly created Argument instance
                param.cbOnKeyValue = new ProcessUtil.ProcessContext.DelegateOnKey(OnProcessKeyValue);

                // MMF flag
                param._UseMMF = override4CSV;
                // Exclusive task
                param._Exclusive = false;

                // Worker Type
                param._WorkerType = "CONVERT_LOGDB";
                param._TaskIdentity = "ConvertLogDB";
                param._ExePath = System.AppDomain.CurrentDomain.BaseDirectory + "MigrateTask.exe";

                // Each parameter line is passed to the worker by key; null values become empty
                // strings.
                param._ProcessParamLines["SYSDB:"] = this._sysConnectString == null ? "" : this._sysConnectString;
                param._ProcessParamLines["DATADB_TYPE:"] = _sDBType == null ? "" : _sDBType;
                param._ProcessParamLines["DATADB_NAME:"] = _dbName == null ? "" : _dbName;
                param._ProcessParamLines["EXPORT_ROOT:"] = option._EXPORT_ROOT == null ? "" : option._EXPORT_ROOT;
                param._ProcessParamLines["EXPORT_RELATIVE:"] = _pathRelative;
                param._ProcessParamLines["COL_DELIMITER:"] = option._COL_DELIMITER == null ? "" : option._COL_DELIMITER;
                param._ProcessParamLines["TEXT_ENCLOSER:"] = option._TEXT_ENCLOSER == null ? "" : option._TEXT_ENCLOSER;
                param._ProcessParamLines["NULL_FIELD:"] = option._NULL_FIELD == null ? "" : option._NULL_FIELD;
                param._ProcessParamLines["LINE_FEED:"] = option._LINE_FEED == null ? "" : option._LINE_FEED;
                param._ProcessParamLines["CODE_BOOK:"] = _shmCodebookName;

                param._ProcessParamLines["DATA_DATE:"] = option.GetEndDayString();
                param._ProcessParamLines["LOG_LAST_FILE:"] = option._lastLogFile;
                param._ProcessParamLines["LOG_LAST_COUNT:"] = Convert.ToString(option._lastLogCount);
                param._ProcessParamLines["LOG_LAST_ID:"] = Convert.ToString(option._lastLogID);
                param._ProcessParamLines["LOG_LAST_TUID:"] = Convert.ToString(option._lastLogTUID);
                param._ProcessParamLines["INCLUDE_SYSDB:"] = "0";   // Must not include SYSDB for LOG

                if (this._ProcessManager != null)
                {
                    this._ProcessManager.AddContext(param);
                }
            }
            catch (Exception ex)
            {
                this._threadLog.Enqueue(String.Format("ProcessContext for log: {0}", ex.Message));
            }
        }

        for (int i = 0; i < dates.Count; i++)
        {
            string day = dates[i] == null ? "" : dates[i];

            try
            {
                ProcessUtil.ProcessContext param = new ProcessUtil.ProcessContext();

                // We must initialize the event handlers of newly created Argument instance
                param.cbOnKeyValue = new ProcessUtil.ProcessContext.DelegateOnKey(OnProcessKeyValue);

                // MMF flag
                param._UseMMF = override4CSV;
                // Exclusive task
                param._Exclusive = false;

                // Worker Type
                param._WorkerType = "CONVERT_DATADB";
                // Task identities number days from 1 by their position in the sorted list, skipped
                // days included.
                param._TaskIdentity = "ConvertDataDB#" + (i + 1);
                param._ExePath = System.AppDomain.CurrentDomain.BaseDirectory + "MigrateTask.exe";

                string connectString = this._mySqlConnectString;

                if (_sDBType.Equals("Access", StringComparison.InvariantCultureIgnoreCase))
                {
                    String folder = this._workSource;
                    if (!folder.EndsWith("/") && !folder.EndsWith("\\"))
                    {
                        folder = folder + "\\";
                    }
                    folder = folder + @"datadb\";
                    string dbFile = String.Format(@"{0}ndatadb_{1}.mdb", folder, day);
                    connectString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbFile + ";Jet OLEDB:Database Password=root";
                }
                else if (_sDBType.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
                {
                    connectString = this._mySqlConnectString;  // no database specified
                }

                if (_exportStatus != null)
                {
                    if (_exportStatus.ContainsKey(dates[i]))
                    {
                        continue;
                    }
                }
                if (Convert.ToInt32(dates[i]) < option.GetBeginDayLong())
                {
                    continue;
                }
                if (Convert.ToInt32(dates[i]) > option.GetEndDayLong())
                {
                    continue;
                }

                param._ProcessParamLines["SYSDB:"] = this._sysConnectString == null ? "" : this._sysConnectString;
                param._ProcessParamLines["DATADB_TYPE:"] = _sDBType == null ? "" : _sDBType;
                param._ProcessParamLines["DATADB_NAME:"] = _dbName == null ? "" : _dbName;
                param._ProcessParamLines["EXPORT_ROOT:"] = option._EXPORT_ROOT == null ? "" : option._EXPORT_ROOT;
                param._ProcessParamLines["EXPORT_RELATIVE:"] = _pathRelative;
                param._ProcessParamLines["COL_DELIMITER:"] = option._COL_DELIMITER == null ? "" : option._COL_DELIMITER;
                param._ProcessParamLines["TEXT_ENCLOSER:"] = option._TEXT_ENCLOSER == null ? "" : option._TEXT_ENCLOSER;
                param._ProcessParamLines["NULL_FIELD:"] = option._NULL_FIELD == null ? "" : option._NULL_FIELD;
                param._ProcessParamLines["LINE_FEED:"] = option._LINE_FEED == null ? "" : option._LINE_FEED;
                param._ProcessParamLines["DATA_CONNECT:"] = connectString == null ? "" : connectString;
                param._ProcessParamLines["CODE_BOOK:"] = _shmCodebookName;

                param._ProcessParamLines["DATA_DATE:"] = day;
                param._ProcessParamLines["LOG_LAST_FILE:"] = option._lastLogFile;
                param._ProcessParamLines["LOG_LAST_COUNT:"] = Convert.ToString(option._lastLogCount);
                param._ProcessParamLines["LOG_LAST_ID:"] = Convert.ToString(option._lastLogID);
                param._ProcessParamLines["LOG_LAST_TUID:"] = Convert.ToString(option._lastLogTUID);
                param._ProcessParamLines["INCLUDE_SYSDB:"] = option._includeSysdb ? "1" : "0";

                if (this._ProcessManager != null)
                {
                    this._ProcessManager.AddContext(param);
                }
            }
            catch (Exception ex)
            {
                this._threadLog.Enqueue(String.Format("ProcessContext for data: {0}, {1}", ex.Message, day));
            }
        }
        PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_DEBUG, "PrepareTask thread end");

        this._threadPrepareTask = null;
    }

    /// <summary>
    /// Refuses to close while an export runs or the utility process is being watched; otherwise it
    /// logs the exit and stops the timer.
    /// </summary>
    private void DbMigrate_FormClosing(object sender, FormClosingEventArgs e)
    {
        if (_running > 0 || _migrateProcess != null)
        {
            MessageBox.Show(getString("StopWarning"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            e.Cancel = true;
            return;
        }

        PostUserLog(getString("msgExit"));
        timerUpdate.Enabled = false;        
    }

    /// <summary>
    /// Draws each worker's busy intervals as horizontal lines, one row per worker tab, within a
    /// window of windowTicks starting at offsetTicks. Each worker's timing list is read as
    /// start/end pairs, and an odd last value is ignored. The window start is clamped to no later
    /// than half a window before the latest tick and no earlier than the earliest; the result is
    /// stored in _windowOffset.
    /// </summary>
    private void DrawTiming(Graphics g, int nWidth, int nHeight, int padding, int offsetTicks, int windowTicks)
    {
		int Thickness = 4;
		Color[] TableColor = {	Color.Black				// undefined
                ,	Color.Blue				// Dataset
                ,	Color.Magenta			// Bank
                ,	Color.Maroon			// Line
                ,	Color.BlueViolet		// Port
                ,	Color.MediumAquamarine  // Sensor
                ,   Color.Orange			// Data
				};

		Rectangle rect = new Rectangle(0, 0, nWidth, nHeight);
		using (SolidBrush white = new SolidBrush(Color.White))
			g.FillRectangle(white, rect);
		
		using (Region clip = new Region(new System.Drawing.Rectangle(padding, 0, nWidth - padding * 2, nHeight)))
			g.Clip = clip;
		if (_ProcessManager != null)
		{
			List<List<long>> workload = new List<List<long>>();
			for (int cnt = 0; cnt < this.tabControlTask.TabPages.Count; cnt++)
			{
				workload.Add(this._ProcessManager.GetTiming(cnt));
			}
			
			
			if (workload.Count > 0 )
			{
				long nMin = long.MaxValue;
				long nMax = -long.MaxValue;
				int cnt;
				int cnt2;
				for (cnt = 0 ; cnt < workload.Count ; cnt++)
				{
					for (cnt2 = 0 ; cnt2 < workload[cnt].Count ; cnt2++)
					{
						if (nMin > workload[cnt][cnt2])
						{
							nMin = workload[cnt][cnt2];
						}
						if (nMax < workload[cnt][cnt2])
						{
							nMax = workload[cnt][cnt2];
						}
					}
				}
				
				long tick = offsetTicks;
				if (tick > nMax - windowTicks / 2)
				{
					tick = nMax - windowTicks / 2;
				}
				if (tick < nMin)
				{
					tick = nMin;
				}
				_windowOffset = (int) tick;		// sometime, tick < offsetTicks

				if (windowTicks > 0)
				{
					// Example: width 600, padding 10 and a 60,000-tick window give 580/60,000 ≈
					// 0.0097 px per tick. An interval from tick+6,000 to tick+12,000 is then drawn
					// from x ≈ 68 to x ≈ 126.
					_lastScaleX = (double)(nWidth - 2 * padding) /  windowTicks;
					int colorIndex = 0;
					for (cnt = 0 ; cnt < workload.Count ; cnt++)
					{
						// Colors cycle per interval, starting at an offset given by the worker's
						// row.
						colorIndex = cnt % TableColor.Length;

						// Rows are spaced evenly: with 3 workers and height 100 the lines sit at y
						// = 25, 50 and 75.
						double y = (double)(cnt + 1) * nHeight / (workload.Count + 1);
						for(cnt2 = 0 ; cnt2 < workload[cnt].Count / 2 ; cnt2++)
						{
							Pen pen = new Pen(TableColor[colorIndex], Thickness);
							
							double x0 = _lastScaleX * (workload[cnt][cnt2 * 2 + 0] - tick) + padding;
							double x1 = _lastScaleX * (workload[cnt][cnt2 * 2 + 1] - tick) + padding;
							g.DrawLine(pen, (int)x0, (int)y, (int)x1, (int)y);
							pen.Dispose();
							
							colorIndex++;
							if (colorIndex >= TableColor.Length)
							{
								colorIndex = 0;
							}
						}
					}
				}
			}
		}
    }


    /// <summary>
    /// Redraw here
    /// </summary>
    private void RedrawTiming()
    {
        // Skipped while minimized. The chart is drawn into a new bitmap, and the old one is
        // disposed only after the picture box shows the new one.
        if (this.WindowState == FormWindowState.Minimized)
        {
            return;
        }

        Bitmap shown = _bmpTiming;
        _bmpTiming = new Bitmap(pictureBoxTiming.Size.Width, pictureBoxTiming.Size.Height);
        Graphics g = Graphics.FromImage(_bmpTiming);

		int nHeight = this.pictureBoxTiming.Height;
		int nWidth = this.pictureBoxTiming.Width;

        this.DrawTiming(g, nWidth, nHeight, this._paddingPixel, this._windowOffset, this._windowTicks);
        
        pictureBoxTiming.Image = _bmpTiming;
		g.Dispose();
        if (shown != null)
            shown.Dispose();
    }

    /// <summary>
    /// Draws the chart directly on the paint surface with the same window settings.
    /// </summary>
    private void pictureBoxTiming_Paint(object sender, PaintEventArgs e)
    {
        int nHeight = this.pictureBoxTiming.Height;
        int nWidth = this.pictureBoxTiming.Width;

        this.DrawTiming(e.Graphics, nWidth, nHeight, this._paddingPixel, this._windowOffset, this._windowTicks);
    }

    private void DbMigrate_Resize(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Empties every in-memory day map and list; the status files on disk are left as they are.
    /// </summary>
    private void ClearMemoryStatus()
    {
        this._dataDates.Clear();
        this._logDates.Clear();

        this._convertDates.Clear();

        this._dataStatus.Clear();
        this._csvFinishedInfo.Clear();
        this._logStatus.Clear();
        this._exportStatus.Clear();
    }

    /// <summary>
    /// Deletes the export folder and gardero_info.xml beside the executable, clears memory,
    /// rescans the services and reselects the source. Refused while the migration marker file
    /// exists.
    /// </summary>
    private void buttonReset_Click(object sender, EventArgs e)
    {
        if (this.IsUtilityRunning())
        {
            MessageBox.Show(this, getString("Utility_dup"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        if (MessageBox.Show(this, getString("ClearWorkContext"), getString("Warning"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Controls stay disabled while files are deleted; the source handler at the end
            // re-validates and decides whether Start is enabled.
            this.comboBoxSource.Enabled = false;
            this.buttonReset.Enabled = false;

            this.buttonStart.Enabled = false;
            checkBoxMigrate.Enabled = false;

            try
            {
                if (Directory.Exists(this.textBoxExportTo.Text))
                {
                    Directory.Delete(this.textBoxExportTo.Text, true);
                }
            }
            catch (Exception ex)
            {
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, ex.Message);
            }

            try
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "gardero_info.xml"))
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "gardero_info.xml");
                }
            }
            catch (Exception ex)
            {
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, ex.Message);
            }

            ClearMemoryStatus();

            // Rescans services, which can add combo items, and exits the application when no
            // sensor service remains.
            ReInitialize();
            this.comboBoxSource.Enabled = (this.comboBoxSource.Items.Count > 1);
            buttonReset.Enabled = true;
            checkBoxMigrate.Checked = false;

            // Called directly because the selection may not change; _uiLoaded is 1 here, so the
            // handler runs in full.
            this.comboBoxSource_SelectedIndexChanged(null, null);
        }
        catch (Exception ex)
        {
            PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, ex.Message);
        }
    }

    private void UpdateControls()
    {

    }

    /// <summary>
    /// Sets the Start text and tooltip by precedence: Stop while running; in migrate mode, Migrate
    /// when ticked and possible, otherwise Finalize; Finalize in history mode once the history is
    /// complete; Start otherwise. The migrate box state is re-derived first.
    /// </summary>
    private void UpdateButtonText()
    {
        checkBoxMigrate.Enabled = (_ecoDCSupported && (_nMigrateEnable > 0) && hasMigrateRequisite());
        checkBoxMigrate.Visible = checkBoxMigrate.Enabled;

        string txt = getString("ButtonStart");
        string tip = getString("ButtonStart");
        if (_running > 0)
        {
            txt = getString("ButtonStop");
            tip = getString("ButtonStop");
        }
        else if (_nMigrateEnable > 0)
        {
            if (hasMigrateRequisite() && checkBoxMigrate.Checked)
            {
                txt = getString("ButtonMigrate");
                tip = getString("hintMigrate");
            }
            else
            {
                txt = getString("ButtonFinalize");
                tip = getString("hintFinalize");
            }
        }
        else if (_nHistoryEnable > 0 && IsHistoryDone())
        {
            txt = getString("ButtonFinalize");
            tip = getString("hintFinalize");
        }

        this.buttonStart.Text = txt;
        toolTip.SetToolTip(this.buttonStart, tip);
    }

    /// <summary>
    /// Ticking or unticking the migrate box switches the Start text between Migrate and Finalize.
    /// </summary>
    private void checkBoxMigrate_CheckedChanged(object sender, EventArgs e)
    {
        UpdateButtonText();
    }
}

}
