using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Xml;
using System.Threading;

using System.Data.OleDb;
using MySql.Data.MySqlClient;
using System.Data;

using ProcessUtil;
using PublicUtil;
using DbUtil;
using System.Data.Common;
using CustomXmlSerialization;
using System.Collections;

namespace Worker
{
    public class DbWorker
    {
        /// <summary>
        /// Set by Start before the worker thread begins. Run joins every element, with no
        /// separator, into one shared-memory name, and an empty or missing array selects the
        /// standard-input path instead.
        /// </summary>
        private string[] _Args;
        private Dictionary<string, object> _objPairs = null;
        /// <summary>
        /// The link to the parent process. Run gives it UTF-8 console streams if none are set, uses
        /// it to receive parameters, send log lines, progress, keys and the result, and waits on it
        /// for the parent's final reply. The context gets the same object as _worker.
        /// </summary>
        private ProcessWorker _CHANNEL = new ProcessWorker();
        private MigrateContext _context = new MigrateContext();

        /// <summary>
        /// Log level passed to MessageCenter.WriteLog for the start and end line of each export
        /// stage (sysdb, logdb, datadb), as opposed to the info and error levels used for details.
        /// </summary>
        private const int LOG_LEVEL_STAGE = 2;

        public DbWorker()
        {
        }

        /// <summary>
        /// Startup from main function
        /// </summary>
        public void Start(params string[] args)
        {
            // Stored before the thread starts, so Run sees the arguments as soon as it begins.
            _Args = args;

            // Run executes on its own thread and Start returns at once. Run ends the whole process
            // itself through Environment.Exit in most paths, so the caller does not need to join
            // this thread.
            Thread tt = new Thread(Run);
            tt.Start();
        }

        /// <summary>
        /// These fixed negative IDs name the single datacenter, building, floor and room. They
        /// cannot clash with IDs from the source tables. ROOM_MIN equals the -2546 used in the RCI
        /// queries.
        /// </summary>
        public static readonly int DATACENTER_MIN = -16;
        /// <summary>
        /// Used as the parent of the floor row and the child of the datacenter row in
        /// INSTALL_TOPO.csv.
        /// </summary>
        public static readonly int BUILDING_MIN = -113;
        /// <summary>
        /// Used as the parent of the room row and the child of the building row in
        /// INSTALL_TOPO.csv.
        /// </summary>
        public static readonly int FLOOR_MIN = -498;
        public static readonly int ROOM_MIN = -2546;

        /// <summary>
        /// This is the number of log records per LOG*.log file before a new file starts.
        /// </summary>
        public static readonly int MAX_ITEMS_IN_LOGFILE = 100000;

        #region Parameters

        /// <summary>
        /// This maps a sys_para name to one target key, with an optional value map. A null entry
        /// means the parameter is not carried over. A null value map means the value is copied as
        /// it is. Keys match without regard to case.
        /// </summary>
        static Dictionary<string, Dictionary<string, Dictionary<string, string>>> _paramMapping = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>()
        {
            // Sysdb > [Query Definition] > [Param Mapping] > Value Convert

            // AUTHEN
            {"AUTHEN", new Dictionary<string, Dictionary<string, string>>() { { "snmpagtauthprot", new Dictionary<string, string>(){ {"None", "0"}, {"MD5", "1"}, {"AES", "2"} } } } },
            // AUTHENPWD
            {"AUTHENPWD", new Dictionary<string, Dictionary<string,string>>() { { "snmpagtauthpsw", null } } },
            // PRIVACY
            {"PRIVACY", new Dictionary<string, Dictionary<string, string>>() { { "snmpagtprivprot", new Dictionary<string, string>(){{"None", "0"}, {"MD5", "1"}, {"AES", "2"} } } } },
            // PRIVACYPWD
            {"PRIVACYPWD", new Dictionary<string, Dictionary<string, string>>() { { "snmpagtprivpsw", null } } },
            // CO2COST
            {"CO2COST", new Dictionary<string, Dictionary<string, string>>() { { "miscprice_co2", null } } },
            // CO2KG
            {"CO2KG", new Dictionary<string, Dictionary<string, string>>() { { "miscco2_elec", null } } },
            // CURRENCY
            {"CURRENCY", new Dictionary<string, Dictionary<string, string>>() { { "misccurrency", new Dictionary<string, string>() { { "$", "$"}, { "¥", "¥"}, { "£", "£"}, { "€", "€"}, { "KOR$", "₩"} } } } },
            // DAYLIMIT
            {"DAYLIMIT", new Dictionary<string, Dictionary<string, string>>() { { "EventDays", null } } },
            // DBVERSION
            {"DBVERSION", null },
            // DEFINEPATH
            {"DEFINEPATH", null },
            // DELETELOGINTERVAL
            {"DELETELOGINTERVAL", null },
            // DEVICEUPDATEFLAG
            {"DEVICEUPDATEFLAG", null },
            // ELECTRICITY
            {"ELECTRICITY", new Dictionary<string, Dictionary<string, string>>() { { "miscprice_elec", null } } },
            // ENABLEPOWERCTRL
            {"ENABLEPOWERCTRL", new Dictionary<string, Dictionary<string, string>>() { { "DevRmtOLCtrl", new Dictionary<string, string>(){ { "0", "true"}, { "1", "false"}} } } },
            // ENERGY
            {"ENERGY", null},
            // LIMITTYPE
            {"LIMITTYPE", null },
            // PAGESIZE
            {"PAGESIZE", null },
            // PORTSTATUSFLAG
            {"PORTSTATUSFLAG", null },
            // RACKEFFECTINTERVAL
            {"RACKEFFECTINTERVAL", null },
            // RACKFULLNAMEFLAG
            {"RACKFULLNAMEFLAG", null },
            // RECORDSLIMIT
            {"RECORDSLIMIT", null },
            // REFRESHTHFLAG
            {"REFRESHTHFLAG", null },
            // SAVERANGE
            {"SAVERANGE", null },
            // COLLECTMINUTES
            {"COLLECTMINUTES", null },
            // COMPATIBLEDB
            {"COMPATIBLEDB", null },

            // BILL_RATETYPE
            {"BILL_RATETYPE", new Dictionary<string, Dictionary<string, string>>() { { "miscBillRateType", null } } },
            // BILL_1RATE
            {"BILL_1RATE", new Dictionary<string, Dictionary<string, string>>() { { "miscSingleRate", null } } },
            // BILL_2RATE1
            {"BILL_2RATE1", new Dictionary<string, Dictionary<string, string>>() { { "miscPeakRate", null } } },
            // BILL_2RATE2
            {"BILL_2RATE2", new Dictionary<string, Dictionary<string, string>>() { { "miscunPeakRate", null } } },
            // BILL_2FROM1
            {"BILL_2FROM1", new Dictionary<string, Dictionary<string, string>>() { { "miscPeakFrom", null } } },
            // BILL_2DUR1
            {"BILL_2DUR1", new Dictionary<string, Dictionary<string, string>>() { { "miscPeakDura", null } } },

            // PORT
            {"PORT", new Dictionary<string, Dictionary<string, string>>() { { "snmpagtport", null } } },
            // RETRY
            {"RETRY", new Dictionary<string, Dictionary<string, string>>() { { "snmpagtretry", null } } },
            // TAUTHEN
            {"TAUTHEN", new Dictionary<string, Dictionary<string, string>>() { { "EventSNMPAuthProt", new Dictionary<string, string>(){{"None", "0"}, {"MD5", "1"}, {"AES", "2"} } } } },
            // TAUTHENPWD
            {"TAUTHENPWD", new Dictionary<string, Dictionary<string, string>>() { { "EventSNMPAuthPsw", null } } },
            // TPRIVACY
            {"TPRIVACY", new Dictionary<string, Dictionary<string, string>>() { { "EventSNMPPrivProt", new Dictionary<string, string>(){{"None", "0"}, {"MD5", "1"}, {"AES", "2"} } } } },
            // TPRIVACYPWD
            {"TPRIVACYPWD", new Dictionary<string, Dictionary<string, string>>() { { "EventSNMPPrivPsw", null } } },
            // TRAPPORT
            {"TRAPPORT", new Dictionary<string, Dictionary<string, string>>() { { "EventSNMPPort", null } } },
            // TEMPERATUREUNIT
            {"TEMPERATUREUNIT", new Dictionary<string, Dictionary<string, string>>() { { "misctempUnit", null } } },
            // TIMEOUT
            {"TIMEOUT", new Dictionary<string, Dictionary<string, string>>() { { "snmpagttimeout", null } } },
            // USERNAME
            {"USERNAME", new Dictionary<string, Dictionary<string, string>>() { { "snmpagtcommunity", null } } },

            // RACKLEAKFLAG
            {"RACKLEAKFLAG", new Dictionary<string, Dictionary<string, string>>() { { "miscleakcurrent", new Dictionary<string, string>() { { "0", "false"}, { "1", "true"} } } } },
            // SERVICEDELAY
            {"SERVICEDELAY", new Dictionary<string, Dictionary<string, string>>() { { "srverdelay", new Dictionary<string, string>(){{ "30", "1"}, { "60", "2"}, { "180", "4"}, { "300", "5"}, { "600", "5"}, { "900", "5"} } } } },
        };
        #endregion
        #region RunAsChild
        public void Run()
        {
            // Worker - Dispatcher Testing:

            // Worker.exe [ %SHM% ]
            // 1. Pairs in SHM
            // 2. Standard Input

            // Standard Output as the channel
            if (_CHANNEL._standardInput == null)
            {
                // The parent talks to this process over standard input and output, in UTF-8.
                _CHANNEL._standardInput = new StreamReader(System.Console.OpenStandardInput(), Encoding.UTF8);
            }

            if (_CHANNEL._standardOutput == null)
            {
                _CHANNEL._standardOutput = new StreamWriter(System.Console.OpenStandardOutput(), Encoding.UTF8);
            }

            // Stays empty when no arguments are given, which later selects the standard-input path
            // and also leaves the SHM line out of the logged parameter list.
            string shmName = "";

            // Holds the result block. It is kept outside the try blocks so the finally block can
            // dispose it only after the parent has had the chance to read it.
            MemoryMappedFile mmfRst = null;

            _objPairs = null;

            try
            {
                if (_Args != null)
                {
                    // All arguments are joined into one shared-memory name. An empty result means
                    // the parameters will come over standard input.
                    for (int i = 0; i < _Args.Length; i++)
                    {
                        // Concatenation uses no separator. For example, the arguments "AB" and
                        // "CD" give the name "ABCD".
                        shmName += _Args[i];
                    }
                }
                // Trimming makes arguments that contain only whitespace count as no name, so the
                // standard-input path is used.
                shmName = shmName.Trim();

                if (!string.IsNullOrEmpty(shmName))
                {
                    MessageCenter.WriteLog(shmName, MessageCenter.LOGLEVEL_INFO);

                    // SHM
                    MemoryMappedFile mmfPara = MemoryMappedFile.OpenExisting(shmName, MemoryMappedFileRights.Read);

                    // The shared-memory name is logged above, before opening, so a failed open can
                    // be matched with the name that was tried.
                    if (mmfPara != null)
                    {
                        // Offset 0 with size 0 maps the view from the start of the block to its
                        // end, so the whole parameter block is read.
                        MemoryMappedViewStream mmfStreamData = mmfPara.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
                        if (mmfStreamData != null)
                        {
                            BinaryReader reader = new BinaryReader(mmfStreamData);

                            // The shared-memory block holds UTF-16 XML of a string-to-object
                            // dictionary. The whole view is read. A failure here cancels the run.
                            byte[] bytes = reader.ReadBytes((int)mmfStreamData.Length);
                            if (bytes != null)
                            {
                                string xml = Encoding.Unicode.GetString(bytes);
                                // The cast requires the decoded root object to be a
                                // Dictionary<string, object>. Any other root type throws
                                // InvalidCastException, and the catch below cancels the run with
                                // "No Param".
                                _objPairs = (Dictionary<string, object>)(CustomXmlDeserializer.Deserialize(xml, WriteMode.IncludeAllMembersAndTheirHierarchy, new TestMeTypeConverter()));
                            }
                        }

                        // The mapping is released as soon as the parameters are decoded; only the
                        // dictionary is needed from here on.
                        mmfPara.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening, reading or decoding the parameter block lands here.
                // The message and stack trace go to the local log, and the parent gets "No Param"
                // and a Canceled acknowledgement.
                MessageCenter.WriteLog(ex.Message + ex.StackTrace, MessageCenter.LOGLEVEL_ERROR);

                _CHANNEL.SendLog("No Param");

                // Ack
                _CHANNEL.Finished(false, "Canceled");

                // This return is outside the try/finally that follows, so the SafeToExit wait and
                // Environment.Exit are skipped and only this worker thread ends.
                return;
            }

            bool bCalcSuc = false;

            TimeSpan tsElapsed = TimeSpan.Zero;
            // dtStart is reset before each phase, so each elapsed-time log line covers one phase:
            // waiting for parameters, calculation, serialization, sending and acknowledgement.
            DateTime dtStart = DateTime.Now;
            // Receives the raw "name:value" or "name=value" strings from either source. The same
            // list is logged below with passwords masked, so it must hold the text exactly as
            // received.
            List<string> paramList = new List<string>();

            try
            {
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Waiting Parameters");

                // Parameters come from shared memory when present. Otherwise the process waits up
                // to 10 s for them on standard input.
                if (_objPairs != null && _objPairs.Count > 0)
                {
                    // GetParametersFromShm fills paramList from the decoded pairs. A false result
                    // cancels the run with the same "No Param" reply as a failed standard-input
                    // wait.
                    if (!_CHANNEL.GetParametersFromShm(_objPairs, ref paramList))
                    {
                        MessageCenter.WriteLog("No Param", MessageCenter.LOGLEVEL_INFO);

                        _CHANNEL.SendLog("No Param");

                        // Ack
                        _CHANNEL.Finished(false, "Canceled");

                        // This return is inside the try, so the finally block still waits up to 5
                        // s for SafeToExit and then exits the process.
                        return;
                    }
                }
                else
                {
                    // Wait start up
                    if (!_CHANNEL.WaitParametersEx(ref paramList, 10000))
                    {
                        MessageCenter.WriteLog("No Param", MessageCenter.LOGLEVEL_INFO);

                        _CHANNEL.SendLog("No Param");

                        // Ack
                        _CHANNEL.Finished(false, "Canceled");

                        return;
                    }

                    // Each received line is split at its first ':' or '=' and stored as one pair.
                    foreach (string en in paramList)
                    {
                        if (_objPairs == null)
                        {
                            _objPairs = new Dictionary<string, object>();
                        }

                        // IndexOfAny returns -1 when the line has neither character. The name is
                        // then empty and the whole line becomes the value, because Substring(0, 0)
                        // is "" and Substring(0) is the whole text.
                        int sizeKV = en.IndexOfAny(new char[] { ':', '=' });
                        string name = en.Substring(0, sizeKV + 1);
                        string value = en.Substring(sizeKV + 1);

                        // Indexer assignment lets a later line with the same name overwrite an
                        // earlier one instead of throwing on a duplicate key.
                        _objPairs[name] = value;
                    }
                }

                // The identity details the channel holds are logged once before any work starts,
                // so later log lines can be tied to this worker.
                MessageCenter.WriteLog(string.Format("PARENT_PID:{0}", _CHANNEL.GetParentID()), MessageCenter.LOGLEVEL_INFO);
                MessageCenter.WriteLog(string.Format("WORKER_ID:{0}", _CHANNEL.GetWorkerID()), MessageCenter.LOGLEVEL_INFO);
                MessageCenter.WriteLog(string.Format("WORKER_TYPE:{0}", _CHANNEL.GetWorkerType()), MessageCenter.LOGLEVEL_INFO);
                MessageCenter.WriteLog(string.Format("EXCLUSIVE:{0}", _CHANNEL.isExclusive()), MessageCenter.LOGLEVEL_INFO);

                StringBuilder sb = new StringBuilder();

                sb.Append("Parameters\r\n");

                // The SHM line appears only when the parameters came from shared memory.
                if (!string.IsNullOrEmpty(shmName))
                {
                    sb.Append("    SHM: " + shmName + "\r\n");
                }

                for (int i = 0; i < paramList.Count; i++)
                {
                    // The password in the log copy is masked with one '*' per character after
                    // "Password=". For example, "Password=abc" becomes "Password=***".
                    int offsetIdx = paramList[i].IndexOf("Password=");
                    if (offsetIdx >= 0)
                    {
                        string seg = paramList[i];

                        string passSeg = seg.Substring(offsetIdx + "Password=".Length);

                        // Everything after "Password=" to the end of the entry is starred. Any
                        // fields that follow the password in the same connection string are
                        // therefore hidden too: "Password=ab;Mode=1" becomes "Password=*********".
                        seg = seg.Substring(0, offsetIdx + "Password=".Length) + new string('*', passSeg.Length);

                        sb.Append("    " + seg + "\r\n");
                    }
                    else
                    {
                        sb.Append("    " + paramList[i] + "\r\n");
                    }
                }
                sb.Append("\r\n\r\n");
                MessageCenter.WriteLog(sb.ToString(), MessageCenter.LOGLEVEL_INFO);

                tsElapsed = (DateTime.Now - dtStart);
                // The worker type is logged together with the wait time so the log shows which
                // export is about to be attempted.
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Waiting Parameters done, elapsed=" + Common.Ms2TimeSpan(tsElapsed.TotalMilliseconds, true) + ", Type=" + _CHANNEL.GetWorkerType());

                dtStart = DateTime.Now;

                // The worker type decides which export runs. The three accepted types are compared
                // without regard to case. Any other type is cancelled here, before the watcher
                // thread or any export starts.
                if(!_CHANNEL.GetWorkerType().Equals("CONVERT_SYSDB", StringComparison.InvariantCultureIgnoreCase) &&
                    !_CHANNEL.GetWorkerType().Equals("CONVERT_LOGDB", StringComparison.InvariantCultureIgnoreCase) &&
                    !_CHANNEL.GetWorkerType().Equals("CONVERT_DATADB", StringComparison.InvariantCultureIgnoreCase))
                {
                    MessageCenter.WriteLog("Unknown WorkerType", MessageCenter.LOGLEVEL_INFO);
                    _CHANNEL.SendLog("Unknown WorkerType");

                    // Ack
                    _CHANNEL.Finished(false, "Canceled");

                    // This return is inside the try, so the finally block still runs the
                    // acknowledgement wait and exits.
                    return;
                }

                // This background thread ends the process as soon as the parent disappears, so an
                // orphaned run stops.
                Thread thWatching = new Thread(watchParent);
                // A background thread does not keep the process alive by itself. Run's
                // Environment.Exit ends it together with everything else.
                thWatching.IsBackground = true;
                thWatching.Start();

                // The static export methods reach the channel only through the context, for log
                // lines, keys and progress. Without this assignment they would skip all parent
                // messages, since each call checks _worker for null first.
                _context._worker = _CHANNEL;

                bCalcSuc = false;

                _CHANNEL.SendLog("#######################################################");

                DataTable result = new DataTable();

                DataTable dt = ToDo(_CHANNEL, _objPairs);
                if (dt != null)
                {
                    // Inside this branch dt is known to be non-null, so bCalcSuc becomes true
                    // here.
                    bCalcSuc = (dt != null);
                    result = dt;
                }

                tsElapsed = (DateTime.Now - dtStart);
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "[" + _context._DATA_DATE + "] Calculation done, elapsed=" + Common.Ms2TimeSpan(tsElapsed.TotalMilliseconds, true));
                _CHANNEL.SendLog("      [" + _context._DATA_DATE + "] Calculation done, elapsed=" + Common.Ms2TimeSpan(tsElapsed.TotalMilliseconds, true));

                dtStart = DateTime.Now;

                // A non-empty result goes back in a new shared-memory block named by an upper-case
                // GUID, with only the name sent over the channel. An empty result is sent inline.
                if (result.Rows.Count > 0)
                {
                    // The parent receives the table under the name QueryResult.
                    result.TableName = "QueryResult";

                    try
                    {
                        Guid mmfGuid = System.Guid.NewGuid();
                        // A fresh GUID gives a block name that does not clash with any other run.
                        // The "D" form prints as 8-4-4-4-12 hex digits, and ToUpper makes its
                        // letters upper-case.
                        string _MMF_NAME_ = string.Format("{0}", mmfGuid).ToUpper();

                        // The table goes through the same custom serializer and write mode used to
                        // decode the parameter block, wrapped in a root named ChildResult.
                        XmlDocument doc = CustomXmlSerializer.Serialize(result, WriteMode.IncludeAllMembersAndTheirHierarchy, "ChildResult");
                        string xml = doc.OuterXml;
                        // UTF-16 bytes, matching the encoding used to read the parameter block.
                        byte[] txtBytes = Encoding.Unicode.GetBytes(xml);

                        tsElapsed = (DateTime.Now - dtStart);
                        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Serialization done, elapsed=" + Common.Ms2TimeSpan(tsElapsed.TotalMilliseconds, true));

                        dtStart = DateTime.Now;

                        // Result
                        mmfRst = MemoryMappedFile.CreateOrOpen(_MMF_NAME_, txtBytes.Length, MemoryMappedFileAccess.ReadWrite);

                        // The block capacity is the serialized byte count, and only the name is
                        // sent to the parent, once the bytes have been written.
                        if (mmfRst != null)
                        {
                            MemoryMappedViewStream mmfStreamData = mmfRst.CreateViewStream();
                            if (mmfStreamData != null)
                            {
                                BinaryWriter writer = new BinaryWriter(mmfStreamData);

                                writer.Write(txtBytes);
                            }

                            // OK
                            _CHANNEL.SendResultTable(_MMF_NAME_);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A serialization or shared-memory failure turns a finished calculation
                        // into a reported failure. The name is never sent in that case.
                        bCalcSuc = false;

                        MessageCenter.WriteLog("MMF: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                    }
                }
                else
                {
                    // An empty table is sent inline, with ',' as the separator argument.
                    _CHANNEL.SendResultTable(result, ",");
                }

                // The final row count is sent whatever the outcome, so the parent sees the total
                // even when it is not a multiple of 1000 and no periodic update reported it.
                _CHANNEL.SetProgress(_context._rowsCounter);

                if (bCalcSuc)
                {
                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "      " + _CHANNEL.GetWorkerID() + ": Succeeded, type=" + _CHANNEL.GetWorkerType());
                    _CHANNEL.SendLog("      " + _CHANNEL.GetWorkerID() + ": Succeeded, type=" + _CHANNEL.GetWorkerType());
                    // Finished carries the overall outcome. The result itself was already sent
                    // above.
                    _CHANNEL.Finished(true, "Success");
                }
                else
                {
                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "      " + _CHANNEL.GetWorkerID() + ": Failed, type=" + _CHANNEL.GetWorkerType());
                    _CHANNEL.SendLog("      " + _CHANNEL.GetWorkerID() + ": Failed, type=" + _CHANNEL.GetWorkerType());
                    _CHANNEL.Finished(false, "Failed");
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception in any step above lands here and is reported as Failed.
                // The finally block still waits for SafeToExit and exits.
                MessageCenter.WriteLog("Child#2: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                MessageCenter.WriteLog("Child#2: " + ex.StackTrace, MessageCenter.LOGLEVEL_ERROR);

                // Ack
                _CHANNEL.Finished(false, "Failed");
            }
            finally
            {
                // Measures the time spent sending the result and reporting the outcome.
                tsElapsed = (DateTime.Now - dtStart);
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Send Result done, elapsed=" + Common.Ms2TimeSpan(tsElapsed.TotalMilliseconds, true));

                dtStart = DateTime.Now;

                // The shared-memory result must stay alive until the parent confirms it has read
                // it, up to 5 s. After that the process always exits with code 0. Success or
                // failure has already been reported through Finished.
                if (!_CHANNEL.WaitResponse("SafeToExit", 5000))
                {
                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Wait Response timeout");
                }
                else
                {
                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Parent acknowledged");
                }

                tsElapsed = (DateTime.Now - dtStart);
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Got Ack, elapsed=" + Common.Ms2TimeSpan(tsElapsed.TotalMilliseconds, true));

                // Disposed only after the wait, so the result block stays open while the parent
                // may still be reading it.
                if (mmfRst != null)
                {
                    mmfRst.Dispose();
                }

                // Safe to exit, Proc exit
                Environment.Exit(0);
            }
        }
        #endregion
        #region Watch Parent
        /// <summary>
        /// Runs on the background thread started by Run once the worker type is accepted. It never
        /// returns on its own: it either keeps polling or ends the whole process.
        /// </summary>
        public void watchParent()
        {
            // This polls every 200 ms.
            while (true)
            {
                if (_CHANNEL.IsParentRunning())
                {
                    Thread.Sleep(200);
                    continue;
                }

                MessageCenter.WriteLog("Parent can't be detected", MessageCenter.LOGLEVEL_INFO);

                // Exits with code 0 directly, without sending Finished and without closing any
                // file or connection an export is still using.
                Environment.Exit(0);
            }
        }
        #endregion
        #region Worker Tasks
        /// <summary>
        /// This applies the parameters to the context, then runs the export for the worker type. It
        /// sends the completion key: SysdbDone or WorkingLogDate with the date 2100-01-01, or
        /// DatadbDone/SysdbDone with the data date. ",false" marks failure. It returns null on
        /// failure.
        /// </summary>
        private DataTable ToDo(ProcessWorker worker, Dictionary<string, object> param)
        {
            bool success = false;

            // Replaced by the export result, which is null when the export fails.
            DataTable dtRst = new DataTable();

            try
            {
                // Repeat GetType for immediately detection

                if (!worker.GetWorkerType().Equals("CONVERT_SYSDB", StringComparison.InvariantCultureIgnoreCase) &&
                    !_CHANNEL.GetWorkerType().Equals("CONVERT_LOGDB", StringComparison.InvariantCultureIgnoreCase) &&
                    !worker.GetWorkerType().Equals("CONVERT_DATADB", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Null here makes Run report the run as Failed.
                    return null;
                }

                string title = string.Format("{0}: Running, type={1}, exclusive={2}", worker.GetWorkerID(), worker.GetWorkerType(), worker.isExclusive());

                worker.SendLog(title);

                // Each parameter is applied in dictionary order. Names are matched without regard
                // to case, so "sysdb", "SYSDB=" and "SysDb:" all set _SYSDB.
                foreach (string key in param.Keys)
                {
                    // Nested dictionaries are not parameters and are skipped.
                    if (param[key].GetType() == typeof(OrderedDictionary))
                    {
                        continue;
                    }

                    string folderValue = param[key].ToString().Trim();
                    // logValue is only for the log line. folderValue keeps the real text for the
                    // context.
                    string logValue = folderValue;

                    // The last "Password=" is masked for the log. The real value is kept in
                    // folderValue.
                    int idx = folderValue.LastIndexOf("Password=");
                    if (idx >= 0)
                    {
                        string passSeg = folderValue.Substring(idx + "Password=".Length);
                        logValue = folderValue.Substring(0, idx + "Password=".Length) + new string('*', passSeg.Length);
                    }

                    string paramName = key;
                    if (key.EndsWith("=") || key.EndsWith(":"))
                    {
                        // Removes the one separator kept by Run when reading standard input. For
                        // example, "DATA_DATE=" becomes "DATA_DATE". Names from shared memory
                        // usually have no separator and pass unchanged.
                        paramName = key.Substring(0, key.Length - 1);
                    }

                    // Every parameter is logged, with the password masked, before it is applied.
                    MessageCenter.WriteLog(string.Format("{0}:{1}", paramName, logValue), MessageCenter.LOGLEVEL_INFO);

                    if (paramName.Equals("SYSDB", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Used as the OLE DB connection string for the system database. The log
                        // database and the thermal database connections are derived from it by
                        // replacing its file name.
                        _context._SYSDB = folderValue;
                    }
                    else if (paramName.Equals("DATADB_TYPE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Compared with "MySQL", without regard to case, by the data export. Any
                        // other value selects an OLE DB connection.
                        _context._DATADB_TYPE = folderValue;
                    }
                    else if (paramName.Equals("DATADB_NAME", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _context._DATADB_NAME = folderValue;
                    }
                    else if (paramName.Equals("EXPORT_ROOT", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The root is joined with EXPORT_RELATIVE and the date to form output
                        // folders, so the trailing backslash added below is needed for the joins
                        // to produce separate path segments.
                        _context._EXPORT_ROOT = folderValue;

                        // Paths use backslashes and end with one. For example, "C:/out" becomes
                        // "C:\out\".
                        _context._EXPORT_ROOT = _context._EXPORT_ROOT.Replace("/", "\\");
                        if (!_context._EXPORT_ROOT.EndsWith("\\"))
                        {
                            _context._EXPORT_ROOT += "\\";
                        }
                    }
                    else if (paramName.Equals("EXPORT_RELATIVE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The same rules as for the root apply. For example, "datadb" becomes
                        // "datadb\" and "a/b" becomes "a\b\".
                        _context._EXPORT_RELATIVE = folderValue;

                        _context._EXPORT_RELATIVE = _context._EXPORT_RELATIVE.Replace("/", "\\");
                        if (!_context._EXPORT_RELATIVE.EndsWith("\\"))
                        {
                            _context._EXPORT_RELATIVE += "\\";
                        }
                    }
                    else if (paramName.Equals("COL_DELIMITER", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Put between fields in most CSV rows. The log files use "~" instead.
                        _context._COL_DELIMITER = folderValue;
                    }
                    else if (paramName.Equals("TEXT_ENCLOSER", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Wrapped around text fields by EncloseString and doubled when it appears
                        // inside them.
                        _context._TEXT_ENCLOSER = folderValue;
                    }
                    else if (paramName.Equals("NULL_FIELD", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Written for database nulls and for the fixed padding fields the target
                        // layout needs. It is never enclosed.
                        _context._NULL_FIELD = folderValue;
                    }
                    else if (paramName.Equals("LINE_FEED", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _context._LINE_FEED = folderValue;

                        // Escaped line feeds from the parameter text become real characters:
                        // "\\r\\n" becomes CRLF.
                        _context._LINE_FEED = _context._LINE_FEED.Replace("\\r", "\r");
                        _context._LINE_FEED = _context._LINE_FEED.Replace("\\n", "\n");
                    }
                    else if (paramName.Equals("DATA_DATE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // 20151231
                        _context._DATA_DATE = folderValue;
                        // After trimming and removing dashes, "2015-10-01" becomes "20151001". The
                        // log, timestamp and RCI exports insert dashes at indexes 6 and 4, so they
                        // rely on this eight-digit form.
                        _context._DATA_DATE = _context._DATA_DATE.Trim();
                        _context._DATA_DATE = _context._DATA_DATE.Replace("-", "");
                    }
                    else if (paramName.Equals("DATA_CONNECT", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Connection string for the data database. It is opened as MySqlConnection
                        // or OleDbConnection depending on DATADB_TYPE.
                        _context._DATA_CONNECT = folderValue;
                    }
                    else if (paramName.Equals("BOOLTRUEAS", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A value of "1" gives the pair 1/0. Any other value gives true/false, and
                        // the words are quoted when the given value contains a quote.
                        _context._BOOL_TRUE_AS = folderValue.ToLower();

                        if (_context._BOOL_TRUE_AS.Equals("1"))
                        {
                            _context._BOOL_FALSE_AS = "0";
                        }
                        else
                        {
                            // The quote test uses the original text. For example, a value of
                            // "\"True\"" gives the tokens "\"true\"" and "\"false\"", while "TRUE"
                            // gives true and false.
                            if (folderValue.IndexOf("\"") >= 0)
                            {
                                _context._BOOL_TRUE_AS = "\"true\"";
                                _context._BOOL_FALSE_AS = "\"false\"";
                            }
                            else
                            {
                                _context._BOOL_TRUE_AS = "true";
                                _context._BOOL_FALSE_AS = "false";
                            }
                        }
                    }
                    else if (paramName.Equals("CODE_BOOK", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // CODE_BOOK names a shared-memory block that holds the ID maps. They are
                        // loaded into DbAPI before any export uses them.
                        string sharedMemory = folderValue.Trim();

                        // An empty CODE_BOOK value leaves the DbAPI maps as they are.
                        if (!string.IsNullOrEmpty(sharedMemory))
                        {
                            Dictionary<string, object> dictIDFlatTree = new Dictionary<string, object>();

                            MemoryMappedFile mmfPara = MemoryMappedFile.OpenExisting(sharedMemory, MemoryMappedFileRights.Read);
                            if (mmfPara != null)
                            {
                                MemoryMappedViewStream mmfStreamData = mmfPara.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
                                if (mmfStreamData != null)
                                {
                                    BinaryReader reader = new BinaryReader(mmfStreamData);

                                    byte[] bytes = reader.ReadBytes((int)mmfStreamData.Length);
                                    if (bytes != null)
                                    {
                                        string xml = Encoding.Unicode.GetString(bytes);
                                        dictIDFlatTree = (Dictionary<string, object>)(CustomXmlDeserializer.Deserialize(xml, WriteMode.IncludeAllMembersAndTheirHierarchy, new TestMeTypeConverter()));
                                        
                                        DbAPI.SetAllIDDirectory(dictIDFlatTree);
                                    }
                                }

                                mmfPara.Dispose();
                            }
                        }
                    }
                    else if (paramName.Equals("INCLUDE_SYSDB", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Kept as text. It is read as a number when the DATADB export ends and by
                        // the timestamp and date-list steps.
                        _context._INCLUDE_SYSDB = folderValue;
                    }
                    else if (paramName.Equals("LOG_LAST_FILE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Name of the log file where an earlier run stopped. ExportLogDbByDate
                        // resumes from it only when it is not empty.
                        _context._LOG_LAST_FILE = folderValue;
                    }
                    else if (paramName.Equals("LOG_LAST_COUNT", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // An empty value gives the defaults: count 0, and id and TUID -1, meaning
                        // nothing exported yet.
                        _context._LOG_LAST_COUNT = 0;
                        if (!string.IsNullOrEmpty(folderValue))
                        {
                            _context._LOG_LAST_COUNT = Convert.ToInt64(folderValue);
                        }
                    }
                    else if (paramName.Equals("LOG_LAST_ID", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // With -1 the log filter "id > -1" starts from id 0.
                        _context._LOG_LAST_ID = -1;
                        if (!string.IsNullOrEmpty(folderValue))
                        {
                            _context._LOG_LAST_ID = Convert.ToInt64(folderValue);
                        }
                    }
                    else if (paramName.Equals("LOG_LAST_TUID", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // -1 lets the first computed TUID pass the strictly-increasing check
                        // unchanged for any record time after 1970.
                        _context._LOG_LAST_TUID = -1;
                        if (!string.IsNullOrEmpty(folderValue))
                        {
                            _context._LOG_LAST_TUID = Convert.ToInt64(folderValue);
                        }
                    }
                }

                worker.SendLog("      -------------------------------------------------");

                if (worker.GetWorkerType().Equals("CONVERT_SYSDB", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The system database is written under <root>sysdb\. EXPORT_RELATIVE is not
                    // used for this type.
                    dtRst = ExportSysDb(false, "sysdb\\", _context);

                    // Finished 2100-01-01
                    if (worker != null)
                    {
                        if (dtRst != null)
                        {
                            worker.SendKey("SysdbDone", "2100-01-01");
                        }
                        else
                        {
                            worker.SendKey("SysdbDone", "2100-01-01,false");
                        }

                        MessageCenter.WriteLog(string.Format("SysdbDone, 2100-01-01"), MessageCenter.LOGLEVEL_INFO);
                    }
                }
                else if (_CHANNEL.GetWorkerType().Equals("CONVERT_LOGDB", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The log export takes its start point from the LOG_LAST_* values and its end
                    // from DATA_DATE, and announces each day with WorkingLogDate while it runs.
                    dtRst = ExportLogDbByDate(false, _context);

                    // Finished 2100-01-01
                    if (worker != null)
                    {
                        if (dtRst != null)
                        {
                            worker.SendKey("WorkingLogDate", "2100-01-01");
                        }
                        else
                        {
                            worker.SendKey("WorkingLogDate", "2100-01-01,false");
                        }

                        MessageCenter.WriteLog(string.Format("WorkingLogDate, 2100-01-01"), MessageCenter.LOGLEVEL_INFO);
                    }
                }
                else if (worker.GetWorkerType().Equals("CONVERT_DATADB", StringComparison.InvariantCultureIgnoreCase))
                {
                    // This also exports the system database into the same day folder when
                    // INCLUDE_SYSDB is above 0.
                    dtRst = ExportDataDb(false, _context);

                    // Finished, Date
                    if (worker != null)
                    {
                        // INCLUDE_SYSDB must be numeric here. An empty or non-numeric value
                        // throws, and the run counts as failed.
                        if (Convert.ToInt64(_context._INCLUDE_SYSDB) > 0)
                        {
                            if (dtRst != null)
                            {
                                // With INCLUDE_SYSDB the day is reported as SysdbDone instead of
                                // DatadbDone, and it carries DATA_DATE rather than a fixed date.
                                worker.SendKey("SysdbDone", _context._DATA_DATE);
                            }
                            else
                            {
                                worker.SendKey("SysdbDone", _context._DATA_DATE + ",false");
                            }

                            MessageCenter.WriteLog(string.Format("SysdbDone, {0}", _context._DATA_DATE), MessageCenter.LOGLEVEL_INFO);
                        }
                        else
                        {
                            if (dtRst != null)
                            {
                                worker.SendKey("DatadbDone", _context._DATA_DATE);
                            }
                            else
                            {
                                worker.SendKey("DatadbDone", _context._DATA_DATE + ",false");
                            }

                            MessageCenter.WriteLog(string.Format("DatadbDone, {0}", _context._DATA_DATE), MessageCenter.LOGLEVEL_INFO);
                        }
                    }
                }

                // Only a null from the export counts as failure. An empty table still counts as
                // success.
                success = (dtRst != null);
            }
            catch (Exception ex)
            {
                worker.SendLog("      ToDo #### " + ex.Message);

                success = false;
            }

            if (success)
            {
                return dtRst;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The text is trimmed and wrapped in the encloser, and any encloser inside it is doubled:
        /// with '"', ab"c becomes "ab""c". A null becomes NULL_FIELD, without an encloser.
        /// </summary>
        private static string EncloseString(MigrateContext ctx, string src)
        {
            if (src == null)
            {
                return ctx._NULL_FIELD;
            }

            return ctx._TEXT_ENCLOSER + src.Trim().Replace(ctx._TEXT_ENCLOSER, ctx._TEXT_ENCLOSER + ctx._TEXT_ENCLOSER) + ctx._TEXT_ENCLOSER;
        }

        /// <summary>
        /// Opens the system database, lists its user tables through the OLE DB schema and merges a
        /// per-table summary into one table. It returns null when opening or listing fails, and
        /// skips tables that fail one by one.
        /// </summary>
        private DataTable ExportAllTablesInSysDb(ProcessWorker worker)
        {
            DataTable dtNumber = new DataTable();

            OleDbConnection conn = null;

            // Output goes to root plus the relative folder, with no date.
            string folder = _context._EXPORT_ROOT + _context._EXPORT_RELATIVE;
            try
            {

                conn = new OleDbConnection(_context._SYSDB);
                conn.Open();

                // The four restrictions are catalog, schema, table name and table type. Only the
                // type is given, and "TABLE" leaves out views and system tables.
                DataTable dtTables = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                if (dtTables.Rows.Count > 0)
                {
                    // Write File
                    if (!Directory.Exists(folder))
                    {
                        // The folder is created only when at least one table exists.
                        Directory.CreateDirectory(folder);
                    }

                    for (int i = 0; i < dtTables.Rows.Count; i++)
                    {
                        DataRow row = dtTables.Rows[i];

                        string name = Convert.ToString(row["TABLE_NAME"]);
                        string type = Convert.ToString(row["TABLE_TYPE"]);

                        try
                        {
                            DataTable csvTable = null;

                            dtNumber.Merge(csvTable);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one table is logged and the loop moves on to the next.
                            worker.SendLog("      ExportSysDb #### " + ex.Message);
                        }

                    }
                }

                // Closed here on success. The finally block closes it again, and closing an
                // already-closed connection does nothing.
                conn.Close();

                return dtNumber;

            }
            catch (Exception ex)
            {
                worker.SendLog("      ExportSysDb #### " + ex.Message);
                MessageCenter.WriteLog("      ExportSysDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);

                return null;
            }
            finally
            {
                try
                {
                    if (conn != null)
                    {
                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    worker.SendLog("      ExportSysDb #### " + ex.Message);
                    MessageCenter.WriteLog("      ExportSysDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                }
            }



        }

        /// <summary>
        /// Builds the list of data table names from DbAPI._tblPrefix, opens the data database of
        /// the configured type, and compares its table names with that list without regard to case.
        /// It returns null when opening fails.
        /// </summary>
        private DataTable ExportAllTablesInDataDb(ProcessWorker worker)
        {
            bool isMySQL = false;

            if (_context._DATADB_TYPE.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
            {
                isMySQL = true;
            }

            // DataDB output goes into a folder per day: <root><relative><yyyyMMdd>\.
            string folder = _context._EXPORT_ROOT + _context._EXPORT_RELATIVE + _context._DATA_DATE + "\\";

            // Holds the exact table names wanted for this day.
            List<string> listTableToConvert = new List<string>();

            foreach (string pfx in DbAPI._tblPrefix)
            {
                // For MySQL, prefixes ending in "_" get the date to match the daily table names.
                if (isMySQL && pfx.EndsWith("_"))
                {
                    listTableToConvert.Add(pfx + _context._DATA_DATE);
                }
                else
                {
                    // Other prefixes are used as they stand, so an OLE DB database is matched on
                    // the undated name.
                    listTableToConvert.Add(pfx);
                }

            }

            MySqlConnection conMySQL = null;
            OleDbConnection conMsAccess = null;

            DataTable dtTotal = new DataTable();

            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                List<string> listTables = new List<string>();

                if (isMySQL)
                {
                    conMySQL = new MySqlConnection(_context._DATA_CONNECT);
                    conMySQL.Open();

                    // An empty third argument is passed for both database types here, whereas
                    // ExportDataDb passes the date for MySQL.
                    listTables = DbAPI.GetTableNameList(isMySQL, conMySQL, "");
                }
                else
                {
                    conMsAccess = new OleDbConnection(_context._DATA_CONNECT);
                    conMsAccess.Open();

                    listTables = DbAPI.GetTableNameList(isMySQL, conMsAccess, "");
                }

                // Each database table is compared with every wanted name. The first match ends the
                // inner loop.
                for (int i = 0; i < listTables.Count; i++)
                {
                    string nameTable = listTables[i];

                    foreach (string name in listTableToConvert)
                    {
                        if (name.Equals(nameTable, StringComparison.InvariantCultureIgnoreCase))
                        {
                            try
                            {
                                DataTable CSVTable = null;

                                if (CSVTable != null)
                                {
                                    dtTotal.Merge(CSVTable);
                                }
                                // Leaving the inner loop after a match means each database table
                                // is handled once, even if two prefixes give the same name.
                                break;
                            }
                            catch (Exception ex)
                            {
                                worker.SendLog("      ExportDataDb #### " + ex.Message);
                                MessageCenter.WriteLog("      ExportDataDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                            }
                        }
                    }
                }

                return dtTotal;

            }
            catch (Exception ex)
            {
                worker.SendLog("      ExportDataDb #### " + ex.Message);
                MessageCenter.WriteLog("      ExportDataDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);

                return null;
            }
            finally
            {
                try
                {
                    // Both connections are closed and disposed whatever happened. At most one of
                    // them is non-null.
                    if (conMsAccess != null)
                    {
                        conMsAccess.Close();

                        conMsAccess.Dispose();
                    }

                    if (conMySQL != null)
                    {
                        conMySQL.Close();

                        conMySQL.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    worker.SendLog("      ExportDataDb #### " + ex.Message);
                    MessageCenter.WriteLog("      ExportDataDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// The number of columns is the number of comma-separated items between SELECT and FROM.
        /// For example, "SELECT a,b,c FROM t" gives 3. Commas inside function calls would also be
        /// counted. Without SELECT or FROM the result is 0.
        /// </summary>
        private static int GetColumnCount(string sql)
        {
            int cnt = 0;

            // Upper-casing makes the keyword search case-insensitive. The first occurrence of each
            // keyword is used, even inside a name: "SELECT fromdate,x FROM t" finds FROM at the
            // start of the list and gives 1.
            string tmp = sql.ToUpper().Trim();

            int offset = tmp.IndexOf("SELECT");
            if (offset >= 0)
            {
                tmp = tmp.Substring(offset + "SELECT".Length);
                tmp = tmp.Trim();

                offset = tmp.IndexOf("FROM");
                if (offset >= 0)
                {
                    tmp = tmp.Substring(0, offset);
                    tmp = tmp.Trim();

                    // Split on an empty list still returns one element, so "SELECT FROM t" gives
                    // 1, not 0.
                    string[] arrCols = tmp.Split(',');

                    return arrCols.Length;
                }
            }

            return cnt;
        }
        #endregion
        #region GetRowCount / ExportTableByDefine

        /// <summary>
        /// This is the count-mode counterpart of ExportTableByDefine. It has the same summary
        /// layout, with CsvSize 0. The column count is estimated from the SELECT text.
        /// </summary>
        public static DataTable GetRowCount(bool isMySQL, object conn, string tblFromName, string sql, string filter, string tblToName, ref MigrateContext ctx)
        {
            // The six columns match every other summary table, so DataTable.Merge lines them up by
            // name.
            DataTable dtTable = new DataTable();

            dtTable.Columns.Add("TableName", typeof(string));
            dtTable.Columns.Add("Rows", typeof(int));
            dtTable.Columns.Add("CsvSize", typeof(int));
            dtTable.Columns.Add("Columns", typeof(int));
            dtTable.Columns.Add("FailedRows", typeof(int));
            dtTable.Columns.Add("Date", typeof(string));

            int cnt = 0;

            DbCommand cmd = null;
            try
            {
                // The filter is appended without change. It must already use the target database's
                // date-literal syntax.
                string query = "SELECT count(*) FROM " + tblFromName;
                if (!string.IsNullOrEmpty(filter))
                {
                    // For example, the RCI filter gives "SELECT count(*) FROM RCI_HOURLY WHERE
                    // INSERT_TIME >= #2015-10-01 00:00:00# AND INSERT_TIME < #2015-10-02
                    // 00:00:00#".
                    query += " WHERE " + filter;
                }

                // conn must be an OleDbConnection when isMySQL is false and a MySqlConnection
                // otherwise. A mismatch throws at the cast and the method returns null.
                if (!isMySQL)
                {
                    cmd = new OleDbCommand(query, (OleDbConnection)conn);
                }
                else
                {
                    cmd = new MySqlCommand(query, (MySqlConnection)conn);
                }

                // ExecuteScalar returns the first column of the first row. A null or DBNull leaves
                // the count at 0.
                object objCnt = cmd.ExecuteScalar();
                if (objCnt != null && objCnt != DBNull.Value)
                {
                    // Convert.ToInt32 accepts whatever numeric type the provider returns for
                    // count(*).
                    cnt = Convert.ToInt32(objCnt);
                }

                DataRow row = dtTable.NewRow();

                // The target name, not the source table, is reported, so count-mode rows and
                // export-mode rows share names.
                row["TableName"] = tblToName;
                row["Rows"] = cnt;
                row["CsvSize"] = 0;
                row["Columns"] = GetColumnCount(sql);
                row["FailedRows"] = 0;
                row["Date"] = ctx._DATA_DATE;

                dtTable.Rows.Add(row);

            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    // The log tag joins the source table and the date. For example,
                    // "GetRowCount[RCI_HOURLY20151001]".
                    ctx._worker.SendLog(string.Format("      GetRowCount[{0}{1}] #### {2}", tblFromName, ctx._DATA_DATE, ex.Message));
                }
                MessageCenter.WriteLog(string.Format("      GetRowCount[{0}{1}] #### {2}", tblFromName, ctx._DATA_DATE, ex.Message), MessageCenter.LOGLEVEL_ERROR);

                // Null tells the caller the count failed. ExportDataDb stops at a null from any
                // history step, while ExportSysDb only leaves the rows out.
                return null;
            }
            finally
            {
                try
                {
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog(string.Format("      GetRowCount[{0}{1}] #### {2}", tblFromName, ctx._DATA_DATE, ex.Message));
                    }
                    MessageCenter.WriteLog(string.Format("      GetRowCount[{0}{1}] #### {2}", tblFromName, ctx._DATA_DATE, ex.Message), MessageCenter.LOGLEVEL_ERROR);
                }
            }

            return dtTable;
        }

        /// <param name="outTableName">Export output table as name</param>
        /// <param name="colMapping">'null' will not be converted</param>
        public static DataTable ExportTableByDefine(bool isMySQL, object conn, string sql, string csvFileFolder, string outTableName, Encoding csvEncoding, Dictionary<string, FieldReplace> colMapping, ref MigrateContext ctx)
        {
            // All three resources are declared outside the try, so the finally block can release
            // whatever was opened before a failure.
            DbCommand cmd = null;
            DbDataReader reader = null;
            StreamWriter writer = null;

            bool isAlarmTable = false;
            bool isBillTable = false;
            bool isTimestampTable = false;

            // Counts rows per unknown ID, keyed by the int form of the ID. Only the first
            // occurrence of each ID is logged.
            Dictionary<int, int> mapErrors = new Dictionary<int, int>();

            // The table name selects the special per-column rules below. Thermal tables truncate
            // columns 1 to 3 to whole numbers. RCI_HOUR_ tables reduce column 3 to the hour.
            // DATA_STAMPS_ tables always get a CSV file.
            if ((outTableName.StartsWith("RACK_DAY_THERMAL_") || outTableName.StartsWith("RACK_HOUR_THERMAL_")))
            {
                isAlarmTable = true;
            }
            else if (outTableName.StartsWith("RCI_HOUR_"))
            {
                isBillTable = true;
            }
            else if (outTableName.StartsWith("DATA_STAMPS_"))
            {
                isTimestampTable = true;
            }

            #region Table By Table
            try
            {
                if (!Directory.Exists(csvFileFolder))
                {
                    // The folder is created even when the query returns no rows.
                    Directory.CreateDirectory(csvFileFolder);
                }

                int cntCols = 0;
                int cntRows = 0;
                int cntFails = 0;

                DataTable dtNumber = new DataTable();
                dtNumber.Columns.Add("TableName", typeof(string));
                dtNumber.Columns.Add("Rows", typeof(int));
                dtNumber.Columns.Add("CsvSize", typeof(int));
                dtNumber.Columns.Add("Columns", typeof(int));
                dtNumber.Columns.Add("FailedRows", typeof(int));
                dtNumber.Columns.Add("Date", typeof(string));

                // Stays empty until a file is opened. Then CsvSize reports 0 because no file
                // exists at that path.
                string csvPath = "";

                if (!isMySQL)
                {
                    cmd = new OleDbCommand(sql, (OleDbConnection)conn);
                }
                else
                {
                    cmd = new MySqlCommand(sql, (MySqlConnection)conn);
                }

                // The reader stays open for the whole export. Rows are formatted one at a time and
                // buffered, not loaded into a table.
                reader = cmd.ExecuteReader();

                // rowid is used as the column index in both loops below, not as a row number.
                int rowid = 0;

                StringBuilder sbRow = new StringBuilder();
                // sbRow holds one formatted row. sbTotal buffers rows until they pass
                // Common.WriteBlockSize and are then written in one call.
                StringBuilder sbTotal = new StringBuilder();

                // Get Columns in the select
                cntCols = reader.FieldCount;
                // Marks the columns written inside the text encloser: string and date columns.
                // Numbers are written bare.
                bool[] arrStringType = new bool[cntCols];
                // Column index to replacement rule. It is resolved once, by matching each field
                // name with the colMapping keys without regard to case.
                Dictionary<int, FieldReplace> mapReplace = new Dictionary<int, FieldReplace>();

                rowid = 0;
                for (; rowid < cntCols; rowid++)
                {
                    string fieldName = reader.GetName(rowid);

                    arrStringType[rowid] = false;

                    // String
                    if (reader.GetFieldType(rowid).ToString().IndexOf("String") >= 0)
                    {
                        // The test reads the .NET type name. For example, System.String matches
                        // here and System.DateTime matches the "Date" test below.
                        arrStringType[rowid] = true;
                    }

                    // Date
                    if (reader.GetFieldType(rowid).ToString().IndexOf("Date") >= 0)
                    {
                        arrStringType[rowid] = true;
                    }

                    if (colMapping != null)
                    {
                        foreach (string srcName in colMapping.Keys)
                        {
                            if (!fieldName.Equals(srcName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                continue;
                            }

                            // If several keys match the same column, the last one in key order
                            // wins.
                            mapReplace[rowid] = colMapping[srcName];
                        }
                    }
                }

                // Each row is formatted inside its own try, so a bad value fails only that row.
                while (reader.Read())
                {
                    try
                    {
                        // Set when a -2 ID lookup fails. The row text built so far is then
                        // discarded.
                        bool IDnotFound = false;
                        sbRow.Clear();

                        string rackIndex = null;
                        // For RACK the result has 8 columns: id, rack_nm, direction, sy, sx, ey,
                        // ex, label. Column 2 (direction) is replaced by "N" when sy equals ey,
                        // and by "W" otherwise. For example, sy=3 and ey=3 gives N.
                        if (outTableName.Equals("RACK", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // reader[3] and reader[5] must be non-null integers. A null throws,
                            // and the row is counted as failed.
                            int sy = Convert.ToInt32(reader[3]);
                            int ey = Convert.ToInt32(reader[5]);

                            rackIndex = "W";
                            if (sy == ey)
                            {
                                rackIndex = "N";
                            }
                        }

                        rowid = 0;
                        for (; rowid < cntCols; rowid++)
                        {
                            if (rowid != 0)
                            {
                                // The delimiter goes before every column except the first, so rows
                                // have no trailing delimiter.
                                sbRow.Append(ctx._COL_DELIMITER);
                            }

                            string strField = null;

                            if (reader.IsDBNull(rowid))
                            {
                                // A null column gets NULL_FIELD and skips every replacement rule
                                // below.
                                strField = ctx._NULL_FIELD;
                            }
                            else if (reader.GetFieldType(rowid).ToString().IndexOf("Date") >= 0)
                            {
                                DateTime dt = Convert.ToDateTime(reader[rowid]);

                                // In RCI hour tables column 3 is the insert time, which is reduced
                                // to its hour. For example, 2015-10-01 14:00:00 becomes "14". Both
                                // a DateTime column and a date string are handled, because MySQL
                                // and Access return it differently.
                                if (isBillTable && rowid == 3)
                                {
                                    strField = dt.ToString("HH");
                                }
                                else
                                {
                                    // Other date columns use a fixed 24-hour layout. For example,
                                    // 2015-10-01 14:05:09.
                                    strField = dt.ToString("yyyy-MM-dd HH:mm:ss");
                                }
                            }
                            else
                            {
                                // Non-date values use the provider's ToString, so the text of a
                                // fractional number follows the current culture.
                                strField = reader[rowid].ToString();
                                strField = strField.Trim();

                                if (!string.IsNullOrEmpty(rackIndex) && rowid == 2)
                                {
                                    // The direction text from the query is replaced. rackIndex is
                                    // set only for the RACK table.
                                    strField = rackIndex;
                                }

                                // Columns 1 to 3 hold the three peaks. Column 0 is the rack ID and
                                // is left to the ID map.
                                if (isAlarmTable && rowid > 0 && rowid <= 3)
                                {
                                    // Thermal peaks arrive already scaled by 10000. They are cut
                                    // to a whole number here: 215000.7 becomes 215000. The value
                                    // is parsed as a double first, so a decimal string does not
                                    // throw.
                                    strField = ((long)Convert.ToDouble(strField)).ToString();
                                }

                                // Both RCI hour queries return INSERT_TIME as formatted text, so
                                // for RCI_HOUR_ tables column 3 normally comes through this
                                // branch. For example, "2015-10-01 14:00:00" gives "14".
                                if (isBillTable && rowid == 3)
                                {
                                    // strField is a date string
                                    DateTime dt = Common.String2DateTime(strField);
                                    strField = dt.ToString("HH");
                                }

                                // The rules apply in this order: a positive length cap, then -3
                                // boolean tokens, then a value map with -4 comparisons, -2 ID
                                // lookup or a plain text match for any other length value.
                                if (mapReplace.ContainsKey(rowid))
                                {
                                    // A positive _nMaxCharLength caps the text length. For
                                    // example, with 64 a 70-character name keeps its first 64
                                    // characters.
                                    if (mapReplace[rowid]._nMaxCharLength > 0)
                                    {
                                        // Limit MaxCharLength
                                        if (strField.Length > mapReplace[rowid]._nMaxCharLength)
                                        {
                                            strField = strField.Substring(0, mapReplace[rowid]._nMaxCharLength);
                                        }
                                    }
                                    else if (mapReplace[rowid]._nMaxCharLength == -3)
                                    {
                                        // bool TRUE/FALSE
                                        string strValueFlag = strField.ToLower();

                                        // Substring tests on the lowered text. For example, "True"
                                        // gives BOOL_TRUE_AS and "False" gives BOOL_FALSE_AS.
                                        if (strValueFlag.IndexOf("true") >= 0)
                                        {
                                            strField = ctx._BOOL_TRUE_AS;
                                        }
                                        else if (strValueFlag.IndexOf("false") >= 0)
                                        {
                                            strField = ctx._BOOL_FALSE_AS;
                                        }
                                        else
                                        {
                                            // Anything else must be integer text. "2" gives the
                                            // true token, while "0" and "-1" give the false token.
                                            // Text such as "yes" throws, and the row is counted as
                                            // failed.
                                            if (Convert.ToInt32(strField) > 0)
                                            {
                                                strField = ctx._BOOL_TRUE_AS;
                                            }
                                            else
                                            {
                                                strField = ctx._BOOL_FALSE_AS;
                                            }
                                        }
                                    }
                                    else if (mapReplace[rowid]._valueReplace != null)
                                    {
                                        // The value -4 compares the number with each rule. The key
                                        // holds the operator ("=", ">=", "<=", ">", "<") and the
                                        // value holds the operand. For example, {">", "0"} with
                                        // input 2 gives the true token. The result is written
                                        // unenclosed.
                                        if (mapReplace[rowid]._nMaxCharLength == -4)
                                        {
                                            // query string compare
                                            arrStringType[rowid] = false;

                                            // Marking the column as non-text above means the token
                                            // is written bare. The value must be integer text, so
                                            // "1.0" throws and the row is counted as failed.
                                            Int64 nValue = Convert.ToInt64(strField);

                                            // Every rule is tested in turn and each one overwrites
                                            // strField, so with several rules the last one
                                            // decides.
                                            foreach (object aKey in mapReplace[rowid]._valueReplace.Keys)
                                            {
                                                string querySource = aKey.ToString();

                                                // The operand must be integer text too, or the row
                                                // fails.
                                                Int64 queryName = Convert.ToInt64(mapReplace[rowid]._valueReplace[aKey]);

                                                // Two-character operators are tested before ">" and
                                                // "<". Otherwise ">=" would match ">" first.
                                                if (querySource.StartsWith("="))
                                                {
                                                    // Equal
                                                    if (nValue == queryName)
                                                    {
                                                        strField = ctx._BOOL_TRUE_AS;
                                                    }
                                                    else
                                                    {
                                                        strField = ctx._BOOL_FALSE_AS;
                                                    }
                                                }
                                                else if (querySource.StartsWith(">="))
                                                {
                                                    if (nValue >= queryName)
                                                    {
                                                        strField = ctx._BOOL_TRUE_AS;
                                                    }
                                                    else
                                                    {
                                                        strField = ctx._BOOL_FALSE_AS;
                                                    }
                                                }
                                                else if (querySource.StartsWith("<="))
                                                {
                                                    if (nValue <= queryName)
                                                    {
                                                        strField = ctx._BOOL_TRUE_AS;
                                                    }
                                                    else
                                                    {
                                                        strField = ctx._BOOL_FALSE_AS;
                                                    }
                                                }
                                                else if (querySource.StartsWith(">"))
                                                {
                                                    if (nValue > queryName)
                                                    {
                                                        strField = ctx._BOOL_TRUE_AS;
                                                    }
                                                    else
                                                    {
                                                        strField = ctx._BOOL_FALSE_AS;
                                                    }
                                                }
                                                else if (querySource.StartsWith("<"))
                                                {
                                                    if (nValue < queryName)
                                                    {
                                                        strField = ctx._BOOL_TRUE_AS;
                                                    }
                                                    else
                                                    {
                                                        strField = ctx._BOOL_FALSE_AS;
                                                    }
                                                }
                                            }
                                        }
                                        else if (mapReplace[rowid]._nMaxCharLength == -2)
                                        {
                                            // The value is looked up as a boxed long first and
                                            // then as a boxed int. A boxed long key never equals a
                                            // boxed int key in an object-keyed map, so both forms
                                            // are tried.
                                            Object tmp_I8 = Convert.ToInt64(strField);
                                            if (mapReplace[rowid]._valueReplace.ContainsKey(tmp_I8))
                                            {
                                                strField = mapReplace[rowid]._valueReplace[tmp_I8].ToString();
                                            }
                                            else
                                            {
                                                // allrack alldev allbank allport alloutlet
                                                Object tmp_I4 = Convert.ToInt32(strField);
                                                // For example, a map built from Int64 keys finds 105
                                                // on the first lookup, and a map with int keys finds
                                                // it here.
                                                if (mapReplace[rowid]._valueReplace.ContainsKey(tmp_I4))
                                                {
                                                    strField = mapReplace[rowid]._valueReplace[tmp_I4].ToString();
                                                }
                                                else
                                                {
                                                    // (int)tmp_I4 unboxes the int, so error counts use
                                                    // the int form of the ID.
                                                    if (mapErrors.ContainsKey((int)tmp_I4))
                                                    {
                                                        mapErrors[(int)tmp_I4] = mapErrors[(int)tmp_I4] + 1;
                                                    }
                                                    else
                                                    {
                                                        mapErrors[(int)tmp_I4] = 1;
                                                        // One log line is written per distinct unknown ID in
                                                        // this table. Repeats only raise its count.
                                                        MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, string.Format("Table:{0}, Date:{1}, id:{2} unknown", outTableName, ctx._DATA_DATE, strField));
                                                    }

                                                    IDnotFound = true;
                                                    // This only leaves the column loop. The row is
                                                    // dropped by the IDnotFound check below, and it
                                                    // still counts toward cntRows and the progress
                                                    // counter.
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            foreach (object aKey in mapReplace[rowid]._valueReplace.Keys)
                                            {
                                                // Plain maps compare the trimmed key text without
                                                // regard to case. With the privacy map, "aes"
                                                // becomes "2". A value that matches no key is
                                                // written unchanged.
                                                if (strField.Equals(aKey.ToString().Trim(), StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    strField = mapReplace[rowid]._valueReplace[aKey].ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            if (arrStringType[rowid])
                            {
                                // A null in a text column is written as NULL_FIELD without an
                                // encloser, so it stays apart from an empty string.
                                if (reader.IsDBNull(rowid))
                                {
                                    sbRow.Append(ctx._NULL_FIELD);
                                }
                                else
                                {
                                    // Text and date values go through EncloseString, which trims
                                    // them and doubles any encloser inside them.
                                    sbRow.Append(EncloseString(ctx, strField));
                                }
                            }
                            else
                            {
                                // Numbers and the bare tokens from -4 rules are written without an
                                // encloser.
                                sbRow.Append(strField);
                            }
                        }

                        if (IDnotFound)
                        {
                            // continue moves to the next reader row. A dropped row is not written
                            // and also skips the cntRows and progress increments after the try.
                            continue;
                        }

                        sbTotal.Append(sbRow.ToString());
                        sbTotal.Append(ctx._LINE_FEED);

                        // Write block
                        if (sbTotal.Length > Common.WriteBlockSize)
                        {
                            // The CSV file is created only when the first block is written. An
                            // empty result leaves no file, and CsvSize is reported as 0.
                            if (writer == null)
                            {
                                csvPath = csvFileFolder + outTableName + ".csv";
                                // The false argument overwrites any file of the same name from an
                                // earlier run.
                                writer = new StreamWriter(csvPath, false, csvEncoding);
                            }

                            writer.Write(sbTotal.ToString());
                            sbTotal.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A formatting failure counts the row as failed. Its partial text is never
                        // written, because the append happens only after the column loop. The row
                        // still counts in cntRows and the progress counter, since those follow the
                        // try.
                        cntFails++;

                        if (ctx._worker != null)
                        {
                            ctx._worker.SendLog(string.Format("      ExportTableByDefine.Row[{0}] #### {1}", outTableName, ex.Message));
                        }
                        MessageCenter.WriteLog(string.Format("      ExportTableByDefine.Row[{0}] #### {1}", outTableName, ex.Message), MessageCenter.LOGLEVEL_ERROR);

                        // read error
                        if (((DbConnection)conn).State == System.Data.ConnectionState.Closed || ((DbConnection)conn).State >= System.Data.ConnectionState.Broken)
                        {
                            // A closed or broken connection ends the export with null, which stops
                            // ExportDataDb. The finally block still closes the writer.
                            return null;
                        }
                    }

                    cntRows++;

                    // The counter runs across all tables of the run, not per table.
                    Interlocked.Increment(ref ctx._rowsCounter);
                    // Progress goes to the parent once every 1000 rows of the shared counter, to
                    // limit channel traffic.
                    if (ctx._rowsCounter % 1000 == 0)
                    {
                        if (ctx._worker != null)
                        {
                            ctx._worker.SetProgress(ctx._rowsCounter);
                        }
                    }
                }

                // Left flushing
                if (sbTotal.Length > 0)
                {
                    if (writer == null)
                    {
                        csvPath = csvFileFolder + outTableName + ".csv";
                        writer = new StreamWriter(csvPath, false, csvEncoding);
                    }

                    writer.Write(sbTotal.ToString());
                    sbTotal.Clear();
                }

                // Release reader
                reader.Close();
                // Setting it to null keeps the finally block from closing it a second time.
                reader.Dispose();
                reader = null;

                // Release writer
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                }
                // Null here likewise keeps the finally block from closing the writer again.
                writer = null;

                // Timestamp table MUST have a record in csv
                if (cntRows == 0 && isTimestampTable)
                {
                    csvPath = csvFileFolder + outTableName + ".csv";

                    // Opening in append mode creates an empty file without changing an existing
                    // one. Setting csvPath lets CsvSize report its length, which is 0 for a new
                    // file.
                    writer = new StreamWriter(csvFileFolder + outTableName + ".csv", true, csvEncoding);
                    if (writer != null)
                    {
                        writer.Close();
                        writer.Dispose();
                    }
                    writer = null;
                }

                DataRow row = dtNumber.NewRow();

                row["TableName"] = outTableName;

                // Table names ending in "_" are reported with the date added. For example,
                // DEV_MIN_PW_PD_ becomes DEV_MIN_PW_PD_20151001.
                if (outTableName.EndsWith("_"))
                {
                    row["TableName"] = row["TableName"] + ctx._DATA_DATE;
                }

                row["Rows"] = cntRows;

                // CsvSize here is bytes on disk, so it depends on csvEncoding. ASCII gives one
                // byte per character, and UTF-16 gives two per character plus a two-byte order
                // mark.
                if (File.Exists(csvPath))
                {
                    row["CsvSize"] = new FileInfo(csvPath).Length;
                }
                else
                {
                    row["CsvSize"] = 0;
                }

                row["Columns"] = cntCols;
                row["FailedRows"] = cntFails;
                row["Date"] = ctx._DATA_DATE;

                dtNumber.Rows.Add(row);

                if (ctx._worker != null)
                {
                    // One progress line per table is sent to the parent, with the rows read.
                    ctx._worker.SendLog(string.Format("      {0}, rows:{1}", outTableName, cntRows));
                }

                return dtNumber;

            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog(string.Format("      ExportTableByDefine[{0}] #### {1}", outTableName, ex.Message));
                }
                MessageCenter.WriteLog(string.Format("      ExportTableByDefine[{0}] #### {1}", outTableName, ex.Message), MessageCenter.LOGLEVEL_ERROR);

                // Null stops ExportDataDb at this table, while ExportSysDb only leaves the rows
                // out.
                return null;
            }
            finally
            {

                try
                {
                    // Releases whatever the try left open. After a normal end the reader and
                    // writer are already null, and only the command remains.
                    if (writer != null)
                    {
                        writer.Close();
                        writer.Dispose();
                    }

                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }

                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog(string.Format("      ExportTableByDefine[{0}] #### {1}", outTableName, ex.Message));
                    }
                    MessageCenter.WriteLog(string.Format("      ExportTableByDefine[{0}] #### {1}", outTableName, ex.Message), MessageCenter.LOGLEVEL_ERROR);
                }
            }
            #endregion
        }

        #endregion
        #region Export / Convert LOGDB
        #region ExportLogDbByDate
        /// <summary>
        /// Exports the records of the log database into log files, one folder per day (yyyyMMdd)
        /// </summary>
        public static DataTable ExportLogDbByDate(bool countOnly, MigrateContext ctx)
        {
            // Character 30 is the ASCII record separator. It replaces "^|^" inside log parameters.
            char c_tagID = (char)30;
            // This is the Unix epoch in UTC. Record times are converted to UTC before subtraction,
            // so the millisecond values do not depend on the local time zone.
            DateTime ticks0 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            int cntRows = 0;

            // Table.Name, Table.Rows { yyyyMMdd, int }
            DataTable dtExported = new DataTable();
            // Per-day totals keyed by yyyyMMdd. A day written in several files, or booked more
            // than once, adds up here.
            Dictionary<string, LogDayInfo> dictCsvRows = new Dictionary<string, LogDayInfo>();

            OleDbConnection conn = null;
            OleDbCommand cmd = null;

            DbDataReader drLogdb = null;

            FileStream fs = null;
            StreamWriter writer = null;

            // Starts from the working day given in DATA_DATE.
            string strWorkingDate = ctx._DATA_DATE;
            // A DATA_DATE without dashes is turned into a full timestamp by inserting at index 6
            // and then index 4. For example, 20151001 becomes 2015-10-01 00:00:00. Index 6 is
            // inserted first so the second insert does not shift it.
            if (strWorkingDate.IndexOf("-") < 0)
            {
                strWorkingDate = strWorkingDate.Insert(6, "-");
                strWorkingDate = strWorkingDate.Insert(4, "-");
                strWorkingDate = strWorkingDate + " 00:00:00";
            }

            // String2DateTime parses the text built above.
            DateTime dateWorking = Common.String2DateTime(strWorkingDate);
            // Midnight after the working day is the exclusive upper bound, so the whole working
            // day is included and later days are not.
            dateWorking = dateWorking.AddDays(1);   // 2015-10-02

            // Progress state for log export lives under <EXPORT_ROOT>.migrate\log_status.xml. It
            // is loaded first so days from earlier runs are kept when days are added.
            string rootMigrate = ctx._EXPORT_ROOT + ".migrate\\";

            // Create relative folder
            if (!Directory.Exists(rootMigrate))
            {
                Directory.CreateDirectory(rootMigrate);
            }

            // Days already present keep their entries unless this run books the same day again,
            // which replaces that day's entry. A null result is replaced by an empty map below.
            Dictionary<string, Dictionary<string, string>> log_status = Common.LoadTreeConfig(rootMigrate + "log_status.xml");
            if (log_status == null)
            {
                log_status = new Dictionary<string, Dictionary<string, string>>();
            }

            // The day folders are added below, one per record date.
            string csvFileFolder = ctx._EXPORT_ROOT + ctx._EXPORT_RELATIVE;

            if (countOnly)
            {
                MessageCenter.WriteLog(LOG_LEVEL_STAGE, "Counting logdb ...");
            }
            else
            {
                MessageCenter.WriteLog(LOG_LEVEL_STAGE, "Exporting logdb ...");
            }

            // Date, 
            List<string> availableDate = new List<string>();

            try
            {
                string connect = ctx._SYSDB;

                // The log database sits next to the system database. Its connection string is
                // derived by swapping the file name in the sysdb string.
                connect = connect.Replace("sysdb.mdb", "logdb.mdb");
                connect = connect.Replace("<SYSDB_PASSWORD>", "<LOGDB_PASSWORD>");

                conn = new OleDbConnection(connect);
                // A failure to open the log database ends the export with null.
                conn.Open();

                dtExported.Columns.Add("TableName", typeof(string));
                dtExported.Columns.Add("Rows", typeof(int));
                dtExported.Columns.Add("CsvSize", typeof(int));
                dtExported.Columns.Add("Columns", typeof(int));
                dtExported.Columns.Add("FailedRows", typeof(int));
                dtExported.Columns.Add("Date", typeof(string));

                // lLastLogIndex names the current file. -1 means the next file takes its index
                // from the next record's time.
                long lLastLogIndex = -1;
                // Index of the last file opened in this run. It keeps later file names increasing.
                long lLastCsvIndex = -1;
                // Id of the last record handled. It starts the filter and is saved as the resume
                // point.
                long lLastLogID = -1;
                // Records already in the resumed file. It is 0 for a fresh start.
                long lLastLogCount = 0;
                long lLastTUID = -1;

                // Resume state is read only when a last file is given. Its name must be
                // "LOG<digits>.log", or Convert.ToInt64 throws and the export stops in the outer
                // catch.
                if (!string.IsNullOrEmpty(ctx._LOG_LAST_FILE))
                {
                    string tmp = "";

                    tmp = ctx._LOG_LAST_FILE;
                    tmp = tmp.Replace("LOG", "");
                    tmp = tmp.Replace(".log", "");

                    // For example, "LOG1443744000000.log" gives 1443744000000. The first file
                    // opened in this run then keeps that name, because the first record is a day
                    // change and no bump applies.
                    lLastLogIndex = Convert.ToInt64(tmp);

                    lLastLogID = Convert.ToInt64(ctx._LOG_LAST_ID);

                    lLastLogCount = Convert.ToInt64(ctx._LOG_LAST_COUNT);

                    lLastTUID = Convert.ToInt64(ctx._LOG_LAST_TUID);
                }

                // Only records after the last exported id and before midnight after the working
                // day are read. For DATA_DATE 20151001 the bound is ticks < #2015-10-02 00:00:00#,
                // in Access date-literal syntax.
                string filter = " WHERE id > " + lLastLogID + " AND ticks < #" + dateWorking.ToString("yyyy-MM-dd HH:mm:ss") + "#";

                Int64 totalLogSize = 0;

                // Count only
                if (countOnly)
                {
                    cmd = conn.CreateCommand();
                    if (cmd != null)
                    {
                        // Time, Rows
                        cmd.CommandType = CommandType.Text;
                        // This is count mode. It is grouped by day with Access FORMAT, where "mm"
                        // means month. The key is yyyymmdd, such as 20151001, and matches the
                        // folder names written in export mode.
                        cmd.CommandText = "select FORMAT(ticks, 'yyyymmdd'), count(*) from logrecords " + filter + " group by FORMAT(ticks, 'yyyymmdd')";

                        // Each result row is one day that has records in the range.
                        drLogdb = cmd.ExecuteReader();
                        while (drLogdb.Read())
                        {
                            string keyDate = Convert.ToString(drLogdb[0]);
                            long valCount = Convert.ToInt64(drLogdb[1]);

                            DataRow row = dtExported.NewRow();

                            // For example, day 20151001 is reported as LOGRECORDS20151001.
                            row["TableName"] = "LOGRECORDS" + keyDate;
                            row["Rows"] = valCount;
                            row["CsvSize"] = 0;
                            // Four columns are reported for the log layout, although each row
                            // holds five fields: TUID, EventID, LogPara and two null fields.
                            row["Columns"] = 4;
                            row["FailedRows"] = 0;
                            row["Date"] = ctx._DATA_DATE;

                            dtExported.Rows.Add(row);
                        }
                    }
                }
                // Export
                else
                {
                    // MinValue marks that no record has been read yet.
                    DateTime lastDateTime = DateTime.MinValue;

                    //  ^|^LOGRECORD^|^<EventID>^|^<LogPara>^|^System^|^Info
                    {
                        // Name of the open file. It is recorded in the status entry when a day is
                        // booked.
                        string currLogFile = "";

                        // The log files use "~" between fields and "^" around text. They do not
                        // use the configured CSV delimiter and encloser.
                        string strSeparator = "~";
                        string strEncloser = "^";

                        // csvRows and csvSize count the current day's records since the last
                        // booking. They reset each time a day is booked.
                        Int64 csvRows = 0;
                        Int64 csvSize = 0;
                        Int64 cntFails = 0;

                        DateTime dateTicks = DateTime.MaxValue;

                        StringBuilder stbRow = new StringBuilder();
                        StringBuilder stbTotal = new StringBuilder();

                        // Ordering by id makes lLastLogID a resume point: every record up to it
                        // has been handled.
                        cmd = new OleDbCommand("SELECT id, ticks, eventid, logpara FROM logrecords" + filter + " ORDER BY id", conn);
                        drLogdb = cmd.ExecuteReader();


                        while (drLogdb.Read())
                        {
                            try
                            {
                                // Column 0: id
                                // Column 1: ticks
                                // Column 2: eventid
                                // Column 3: logpara

                                Int64 id = Convert.ToInt64(drLogdb[0]);

                                // GetDateTime throws on a null time, so that row fails.
                                dateTicks = drLogdb.GetDateTime(1);

                                // GetString needs a text column, and a null eventid also throws.
                                string logEventID = drLogdb.GetString(2);

                                string logLogPara = ctx._NULL_FIELD;
                                if (!drLogdb.IsDBNull(3))
                                {
                                    logLogPara = drLogdb.GetString(3);
                                }

                                // This throws for a non-numeric event id, so such a row is counted
                                // in cntFails and skipped before anything is written for it.
                                Convert.ToInt32(logEventID);

                                // Each "^|^" inside a log parameter becomes the record-separator
                                // character (30) first, so the sequence cannot be read as a field
                                // break once rows are written with "~" and "^".
                                logLogPara = logLogPara.Replace("^|^", c_tagID + "");
                                // The encloser "^" is then doubled, as in CSV quoting: the text
                                // a^b is written as ^a^^b^. This must run after the "^|^"
                                // replacement, or that sequence's carets would be doubled first
                                // and the match would fail.
                                logLogPara = logLogPara.Replace(strEncloser, strEncloser + strEncloser);    //LOGRECORD is 'TEXT' instead of [LONG]TEXT

                                // milliseconds since 1970-01-01 UTC
                                Int64 ticks = (Int64)(dateTicks.ToUniversalTime() - ticks0).TotalMilliseconds;

                                // A fresh start names the first file after the first record's
                                // time.
                                if (lLastLogIndex < 0)
                                {
                                    lLastLogIndex = ticks;
                                }

                                // newFile stays true unless the day changes. It tells the file
                                // opening below whether a rollover (true) or a new day (false)
                                // closed the last file.
                                bool newFile = true;

                                // new date
                                if (!dateTicks.ToString("yyyyMMdd").Equals(lastDateTime.ToString("yyyyMMdd")))
                                {
                                    // A new day always gets its own file. For example, records at
                                    // 23:59 and 00:01 go to different day folders.
                                    newFile = false;

                                    if (writer != null)
                                    {
                                        // The buffered rows of the previous day are written before
                                        // its file closes.
                                        totalLogSize += stbTotal.Length;

                                        writer.Write(stbTotal.ToString());

                                        writer.Flush();

                                        writer.Close();
                                        writer.Dispose();
                                        writer = null;

                                        fs.Close();
                                        fs.Dispose();
                                        fs = null;

                                        stbTotal.Clear();
                                    }

                                    // lastDateTime is MinValue only before the first record is
                                    // read. The first day change therefore has no previous day to
                                    // book, and only opens a file.
                                    if (lastDateTime != DateTime.MinValue)
                                    {
                                        // 20151023
                                        string keyDate = lastDateTime.ToString("yyyyMMdd");

                                        if (!dictCsvRows.ContainsKey(keyDate))
                                        {
                                            dictCsvRows[keyDate] = new LogDayInfo();
                                        }

                                        LogDayInfo lastInfo = dictCsvRows[keyDate];

                                        // Records come in id order, so a day can reappear after
                                        // another. Its totals are then added to the earlier
                                        // booking.
                                        lastInfo.rows += csvRows;
                                        lastInfo.csvSize += csvSize;

                                        dictCsvRows[keyDate] = lastInfo;

                                        csvRows = 0;
                                        csvSize = 0;

                                        Dictionary<string, string> stat = new Dictionary<string, string>();
                                        stat["LOG_LAST_FILE"] = currLogFile;
                                        // The count stored is the number of records in the file
                                        // just closed, so a resumed run continues that count.
                                        stat["LOG_LAST_COUNT"] = lLastLogCount + "";
                                        stat["LOG_LAST_ID"] = lLastLogID + "";
                                        stat["LOG_LAST_TUID"] = lLastTUID + "";
                                        stat["LOG_ROWS"] = dictCsvRows[keyDate].rows + "";
                                        stat["LOG_CSV_SIZE"] = dictCsvRows[keyDate].csvSize + "";

                                        // The per-day resume point (file, count in file, last id,
                                        // last TUID, totals) is stored in memory here. It is
                                        // written to log_status.xml only at the end, after the
                                        // last file is closed.
                                        log_status[keyDate] = stat;
                                        // The new day's file counts its own records.
                                        lLastLogCount = 0;

                                        // Each day is announced to the parent once as
                                        // WorkingLogDate, in yyyy-MM-dd form. The parent receives
                                        // days in the order their records arrive, which is id
                                        // order.
                                        if (!availableDate.Contains(lastDateTime.ToString("yyyy-MM-dd")))
                                        {
                                            availableDate.Add(lastDateTime.ToString("yyyy-MM-dd"));

                                            if (ctx._worker != null)
                                            {
                                                ctx._worker.SendKey("WorkingLogDate", lastDateTime.ToString("yyyy-MM-dd"));
                                            }
                                        }
                                    }
                                }

                                // new file
                                if (writer == null)
                                {
                                    // This only applies after a rollover at MAX_ITEMS_IN_LOGFILE,
                                    // when newFile stays true. The next file's index is normally
                                    // the first record's millisecond time. If that is not above
                                    // the previous file's index, it is bumped to previous + 1 so
                                    // no two files share a name.
                                    if (newFile && lLastLogIndex <= lLastCsvIndex)
                                    {
                                        lLastLogIndex = lLastCsvIndex + 1;
                                    }

                                    // The file name is the index padded to 13 digits. For example,
                                    // index 1443744000000 gives LOG1443744000000.log. A resumed
                                    // run parses this name back into lLastLogIndex by stripping
                                    // "LOG" and ".log".
                                    currLogFile = string.Format("LOG{0:0000000000000}.log", lLastLogIndex);

                                    // The folder is chosen by the record's own date, not
                                    // DATA_DATE. For example, a record from 20150930 goes to
                                    // <root><relative>20150930\.
                                    string folder = csvFileFolder + dateTicks.ToString("yyyyMMdd") + "\\";

                                    if (!Directory.Exists(folder))
                                    {
                                        Directory.CreateDirectory(folder);
                                    }

                                    // FileMode.Create truncates the file. On resume, the file
                                    // named by LOG_LAST_FILE is therefore rewritten from the first
                                    // record after LOG_LAST_ID, not appended to.
                                    fs = File.Open(folder + currLogFile, FileMode.Create, FileAccess.Write, FileShare.Read);
                                    // The log files are written as UTF-16 (Encoding.Unicode).
                                    writer = new StreamWriter(fs, Encoding.Unicode);

                                    // Remembers this file's index for the uniqueness check at the
                                    // next rollover.
                                    lLastCsvIndex = lLastLogIndex;
                                }

                                // The time-unique ID is the event time in milliseconds since 1970
                                // (UTC) times 10000, which is the 100-ns tick scale. For example,
                                // 1443744000000 ms gives 14437440000000000.
                                long newTUID = ticks * 10000;
                                // Two records in the same millisecond would get the same ID. The
                                // ID is therefore forced to be strictly increasing: if the
                                // computed value is not above the last one written, it becomes
                                // last + 1. The check also holds across runs, because the last ID
                                // comes from LOG_LAST_TUID.
                                if (newTUID <= lLastTUID)
                                {
                                    newTUID = lLastTUID + 1;
                                }

                                stbRow.Clear();

                                // A row reads TUID~EventID~^LogPara^~null~null and ends with
                                // LINE_FEED. With NULL_FIELD set to NULL:
                                // 14437440000000000~1001~^text^~NULL~NULL.
                                stbRow.Append(newTUID + "");                                            // TUID<int64>        
                                // Converting to Int64 drops leading zeros, so "007" is written as
                                // 7.
                                stbRow.Append(strSeparator + Convert.ToInt64(logEventID));              // EventID<int64>
                                stbRow.Append(strSeparator + strEncloser + logLogPara + strEncloser);   // LogPara<text>
                                stbRow.Append(strSeparator + ctx._NULL_FIELD);                          // UserName<text>
                                stbRow.Append(strSeparator + ctx._NULL_FIELD);                          // UserIP<text>
                                stbRow.Append(ctx._LINE_FEED);

                                stbTotal.Append(stbRow.ToString());

                                // Write block
                                if (stbTotal.Length > Common.WriteBlockSize)
                                {
                                    // Large blocks are written in the middle of a day to keep the
                                    // buffer bounded.
                                    totalLogSize += stbTotal.Length;

                                    writer.Write(stbTotal.ToString());
                                    stbTotal.Clear();
                                }

                                // These are updated only after the row is buffered, so a failed
                                // row does not move the resume point.
                                lLastLogID = id;
                                lLastTUID = newTUID;

                                lastDateTime = dateTicks;

                                csvRows++;
                                // csvSize counts characters of row text, not bytes on disk. The
                                // file is UTF-16, so the byte size is about twice this.
                                csvSize += stbRow.Length;

                                cntRows++;

                                Interlocked.Increment(ref ctx._rowsCounter);
                                if (ctx._rowsCounter % 1000 == 0)
                                {
                                    if (ctx._worker != null)
                                    {
                                        ctx._worker.SetProgress(ctx._rowsCounter);
                                    }
                                }

                                // This counts records in the current file. It starts from
                                // LOG_LAST_COUNT when resuming, so a resumed file ends at the same
                                // 100000 limit as a fresh one.
                                lLastLogCount++;

                                // new file
                                if (lLastLogCount >= MAX_ITEMS_IN_LOGFILE)
                                {
                                    // -1 makes the next file take its index from the next record's
                                    // time, raised above the last index if needed.
                                    lLastLogIndex = -1;

                                    if (stbTotal.Length > 0 && writer != null)
                                    {
                                        totalLogSize += stbTotal.Length;

                                        writer.Write(stbTotal.ToString());
                                    }

                                    writer.Flush();

                                    writer.Close();
                                    writer.Dispose();
                                    writer = null;

                                    fs.Close();
                                    fs.Dispose();
                                    fs = null;

                                    // The new file starts its count from zero.
                                    lLastLogCount = 0;

                                    stbTotal.Clear();
                                }
                            }
                            catch (Exception)
                            {
                                // A failed row writes nothing and leaves the resume values
                                // unchanged.
                                cntFails++;
                            }
                        }

                        //  left records
                        if(writer != null)
                        {
                            // Rows still buffered for the last day are written before the final
                            // booking.
                            if (stbTotal.Length > 0)
                            {
                                writer.Write(stbTotal.ToString());
                            }

                            writer.Flush();

                            writer.Close();
                            writer.Dispose();
                            writer = null;

                            fs.Close();
                            fs.Dispose();
                            fs = null;

                            stbTotal.Clear();

                            // With no records read, writer is null and this block is skipped.
                            // log_status.xml is then left untouched and no day is announced.
                            string keyDate = lastDateTime.ToString("yyyyMMdd");
                            if (!dictCsvRows.ContainsKey(keyDate))
                            {
                                dictCsvRows[keyDate] = new LogDayInfo();
                            }

                            LogDayInfo lastInfo = dictCsvRows[keyDate];

                            lastInfo.rows += csvRows;
                            lastInfo.csvSize += csvSize;

                            dictCsvRows[keyDate] = lastInfo;

                            csvRows = 0;
                            csvSize = 0;

                            Dictionary<string, string> stat = new Dictionary<string, string>();
                            stat["LOG_LAST_FILE"] = currLogFile;
                            stat["LOG_LAST_COUNT"] = lLastLogCount + "";
                            stat["LOG_LAST_ID"] = lLastLogID + "";
                            stat["LOG_LAST_TUID"] = lLastTUID + "";
                            stat["LOG_ROWS"] = dictCsvRows[keyDate].rows + "";
                            stat["LOG_CSV_SIZE"] = dictCsvRows[keyDate].csvSize + "";

                            log_status[keyDate] = stat;

                            // The saved file holds every day from earlier runs plus the days
                            // booked in this run.
                            Common.SaveTreeConfig(rootMigrate + "log_status.xml", log_status, "LogStatus");

                            if (!availableDate.Contains(lastDateTime.ToString("yyyy-MM-dd")))
                            {
                                availableDate.Add(lastDateTime.ToString("yyyy-MM-dd"));

                                if (ctx._worker != null)
                                {
                                    ctx._worker.SendKey("WorkingLogDate", lastDateTime.ToString("yyyy-MM-dd"));
                                }
                            }
                        }

                        // Only days booked in this run are reported, one row each.
                        foreach (string name in dictCsvRows.Keys)
                        {
                            DataRow row = dtExported.NewRow();

                            row["TableName"] = "LOGRECORDS" + name;
                            row["Rows"] = dictCsvRows[name].rows;
                            row["CsvSize"] = dictCsvRows[name].csvSize;
                            row["Columns"] = 4;
                            // FailedRows is the failure total over the whole run, repeated on
                            // every per-day row. It is not a per-day count.
                            row["FailedRows"] = cntFails;
                            row["Date"] = ctx._DATA_DATE;

                            dtExported.Rows.Add(row);
                        }
                    }
                }

                // Sums Rows over the reported days for the stage log line.
                Int64 exported = 0;
                for (int i = 0; i < dtExported.Rows.Count; i++)
                {
                    exported += Convert.ToInt64(dtExported.Rows[i]["Rows"]);
                }

                if (countOnly)
                {
                    MessageCenter.WriteLog(LOG_LEVEL_STAGE, "    Logdb counted, " + exported);
                }
                else
                {
                    MessageCenter.WriteLog(LOG_LEVEL_STAGE, "    Logdb exported successfully, " + exported);
                }

                return dtExported;

            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog("      ExportLogDb #### " + ex.Message);
                }
                MessageCenter.WriteLog("      ExportLogDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);

                return null;
            }
            finally
            {
                try
                {
                    if (drLogdb != null)
                    {
                        drLogdb.Close();
                        drLogdb.Dispose();
                    }

                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }

                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog("      ExportLogDb #### " + ex.Message);
                    }
                    MessageCenter.WriteLog("      ExportLogDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                }
            }
        }
        #endregion
        #endregion
        #region Export / Convert SYSDB
        /// <summary>
        /// Sysdb tables are exported in a fixed order. Parameters come first, because RESOLUTION
        /// sets the room size used by the DC tree. Devices come before the user and group maps,
        /// because ExportSysdbDataGroup fills _validGroups, which the user-group map reads. A null
        /// from one step only leaves its rows out.
        /// </summary>
        public static DataTable ExportSysDb(bool countOnly, string relativePath, MigrateContext ctx)
        {
            // The summary rows of every step are merged here. Merge matches the shared column
            // names.
            DataTable dtTotal = new DataTable();

            OleDbConnection sysCon = null;

            // Every step writes its files directly into this one folder.
            string folder = ctx._EXPORT_ROOT + relativePath;

            if (countOnly)
            {
                MessageCenter.WriteLog(LOG_LEVEL_STAGE, "Counting sysdb ...");
            }
            else
            {
                MessageCenter.WriteLog(LOG_LEVEL_STAGE, "Exporting sysdb ...");
            }

            try
            {
                DataTable dtNumber = null;

                sysCon = new OleDbConnection(ctx._SYSDB);
                sysCon.Open();

                // Table.Name, Table.Rows
                dtTotal.Columns.Add("TableName", typeof(string));
                dtTotal.Columns.Add("Rows", typeof(int));
                dtTotal.Columns.Add("CsvSize", typeof(int));
                dtTotal.Columns.Add("Columns", typeof(int));
                dtTotal.Columns.Add("FailedRows", typeof(int));
                dtTotal.Columns.Add("Date", typeof(string));

                #region {Scheme 1} parameter, pwdhistory
                // A step that returns null adds no rows. The sysdb export as a whole still
                // succeeds.
                dtNumber = ExportSysdbParameters(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                // Reads ctx._SYSDB through AccessAPI rather than the open connection.
                dtNumber = ExportSysdbPwdHistory(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                // Uses the room size from the parameters step and the device and rack maps held by
                // DbAPI.
                dtNumber = ExportSysdbDCTree(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbDevice(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }
                dtNumber = ExportSysdbIdMAC(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbBank(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbLine(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbPort(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbSensor(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbDSensor(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbSmtp(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbDeviceDefine(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                // Rebuilds DbAPI._validGroups, which the users step reads next.
                dtNumber = ExportSysdbDataGroup(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbUsers(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }

                dtNumber = ExportSysdbRackInfo(sysCon, countOnly, folder, ref ctx);
                if (dtNumber != null)
                {
                    dtTotal.Merge(dtNumber);
                }
                #endregion

                if (countOnly)
                {
                    MessageCenter.WriteLog(LOG_LEVEL_STAGE, "    Sysdb counted");
                }
                else
                {
                    MessageCenter.WriteLog(LOG_LEVEL_STAGE, "    Sysdb exported successfully");
                }

                return dtTotal;
            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog("      ExportSysDb #### " + ex.Message);
                }
                MessageCenter.WriteLog("      ExportSysDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);

                // Null here only when the connection or the summary table fails. A failing step
                // alone does not reach this catch.
                return null;
            }
            finally
            {
                try
                {
                    if (sysCon != null)
                    {
                        sysCon.Close();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog("      ExportSysDb #### " + ex.Message);
                    }
                    MessageCenter.WriteLog("      ExportSysDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                }
            }
        }

        #region SYSDB.USERS

        /// <summary>
        /// This writes three files. SYSUSER.csv holds users, capped at 1024. USERDEVICEMAP.csv
        /// holds users linked to devices that were converted. USERGROUPMAP.csv holds users linked
        /// to groups in _validGroups. Each file is written only if it has rows.
        /// </summary>
        public static DataTable ExportSysdbUsers(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            OleDbCommand cmd = null;
            DbDataReader dr = null;

            StreamWriter writer = null;

            try
            {
                DataTable dtNumber = new DataTable();

                dtNumber = new DataTable();
                dtNumber.Columns.Add("TableName", typeof(string));
                dtNumber.Columns.Add("Rows", typeof(int));
                dtNumber.Columns.Add("CsvSize", typeof(int));
                dtNumber.Columns.Add("Columns", typeof(int));
                dtNumber.Columns.Add("FailedRows", typeof(int));
                dtNumber.Columns.Add("Date", typeof(string));

                // The three counters match the three files: users, user-device links and
                // user-group links.
                int cntSysUser_0 = 0;
                int cntSysUser_1 = 0;
                int cntSysUser_2 = 0;

                StringBuilder sbUser_0 = new StringBuilder();
                StringBuilder sbUser_1 = new StringBuilder();
                StringBuilder sbUser_2 = new StringBuilder();

                int cntFails = 0;

                // Columns are read by position. The first eight columns of sys_users must be id,
                // name, password, privilege, user type, level, remark and description.
                cmd = new OleDbCommand("SELECT * FROM sys_users ORDER BY id", con);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        // Rows without id, name or password are skipped without being counted as
                        // failed.
                        if (dr.IsDBNull(0) || dr.IsDBNull(1) || dr.IsDBNull(2))
                        {
                            continue;
                        }

                        Int64 valID = Convert.ToInt64(dr[0]);
                        string valUsername = dr[1].ToString().Trim();
                        string valPassword = dr[2].ToString().Trim();

                        // A null privilege, type or level throws, and the row is counted as
                        // failed.
                        Int64 valPrivilege = Convert.ToInt64(dr[3]);
                        Int64 valUsertype = Convert.ToInt64(dr[4]);
                        Int64 valUserLevel = Convert.ToInt64(dr[5]);

                        string valRemark = dr[6].ToString();
                        string valDesc = dr[7].ToString();

                        //#Funcation
                        //#    #SubUser
                        //#        @TUID
                        //#        @Username
                        //#        @Password
                        //#        @PasswordInDB
                        //#        %Privilege
                        //#        %Expired
                        //#        $IPRange
                        //#        $Remark
                        //#        $Description
                        //#        $MenuList

                        // User name
                        if (valUsername.Length > 64)
                        {
                            // The name is capped before enclosing, so the closing encloser is
                            // always kept.
                            valUsername = valUsername.Substring(0, 64);
                        }

                        // The password is encoded from its ASCII bytes. Characters outside ASCII
                        // become '?' before encoding.
                        byte[] bytesPwd = System.Text.Encoding.ASCII.GetBytes(valPassword);
                        valPassword = EncryptUtil.EncryptAPI.encodePassword(bytesPwd);

                        // The level changes: user type 1 gets level 0, and other types get level +
                        // 16. Types shift by one. For example, type 1 with level 2 becomes type 2
                        // with level 0, and type 2 with level 3 becomes type 3 with level 19.
                        if (valUsertype == 1)
                        {
                            valUserLevel = 0;
                        }
                        else
                        {
                            valUserLevel = valUserLevel + 16;
                        }
                        valUsertype = valUsertype + 1;

                        if (!countOnly)
                        {
                            // The format gives 29 fields: id, enclosed name, type, level, 0,
                            // NULL_FIELD, the privilege token, three false tokens, -1, a fixed
                            // enclosed date, ten NULL_FIELD values, 0, the same date, the current
                            // time, enclosed "0", the enclosed encoded password, 3 and 100. They
                            // are joined by COL_DELIMITER and end with LINE_FEED.
                            sbUser_0.Append(
                                string.Format(@"{4}{0}{5}{0}{6}{0}{7}{0}{8}{0}{9}{0}{10}{0}{11}{0}{12}{0}{13}{0}{14}{0}{15}{0}{16}{0}{17}{0}{18}{0}{19}{0}{20}{0}{21}{0}{22}{0}{23}{0}{24}{0}{25}{0}{26}{0}{27}{0}{28}{0}{29}{0}{30}{0}{31}{0}{32}{3}",
                                    ctx._COL_DELIMITER,
                                    ctx._TEXT_ENCLOSER,
                                    ctx._NULL_FIELD,
                                    ctx._LINE_FEED,

                                    valID,
                                    EncloseString(ctx, valUsername),
                                    valUsertype,

                                    valUserLevel,
                                    0,
                                    ctx._NULL_FIELD,
                                    valPrivilege > 0 ? ctx._BOOL_TRUE_AS : ctx._BOOL_FALSE_AS,
                                    ctx._BOOL_FALSE_AS,
                                    ctx._BOOL_FALSE_AS,
                                    ctx._BOOL_FALSE_AS,

                                    -1,
                                    EncloseString(ctx, "1969-12-31 00:00:00"),
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,
                                    ctx._NULL_FIELD,

                                    0,
                                    EncloseString(ctx, "1969-12-31 00:00:00"),
                                    EncloseString(ctx, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                                    EncloseString(ctx, "0"),

                                    EncloseString(ctx, valPassword),
                                    3,
                                    100
                                )
                            );

                            // Progress rises only in export mode. Count mode leaves the shared
                            // counter alone.
                            Interlocked.Increment(ref ctx._rowsCounter);
                        }

                        // Counted in both modes, so count mode reports the same row total as an
                        // export.
                        cntSysUser_0++;

                        // Only the first 1024 valid users, in id order, are exported.
                        if (cntSysUser_0 >= 1024)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed row does not use up one of the 1024 places, because the counter
                        // rises only after a row is built.
                        cntFails++;

                        if (ctx._worker != null)
                        {
                            ctx._worker.SendLog(string.Format("      ExportSysdbUsers #### {0}", ex.Message));
                        }

                        MessageCenter.WriteLog(string.Format("      ExportSysdbUsers #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                    }
                }

                int cntFail1 = 0;

                // The same command variable is reused for three queries. Each reader is closed
                // before the next query runs.
                dr.Close();
                cmd.Dispose();
                cmd = new OleDbCommand("SELECT uid, did FROM udp", con);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        if (dr.IsDBNull(0) || dr.IsDBNull(1))
                        {
                            continue;
                        }

                        Int64 valUserID = Convert.ToInt64(dr[0]);
                        Int64 valDeviceID = Convert.ToInt64(dr[1]);

                        // Links are kept only for devices found in the converted-ID map. The new
                        // device ID is written.
                        if (DbAPI._cvtDevID.Contains(valDeviceID))
                        {
                            cntSysUser_1++;

                            if (!countOnly)
                            {
                                //#Funcation
                                //#    #UserDeviceMapSetting
                                //#        @TUID
                                sbUser_1.Append(
                                    string.Format(@"{4}{0}{5}{3}",
                                        ctx._COL_DELIMITER,
                                        ctx._TEXT_ENCLOSER,
                                        ctx._NULL_FIELD,
                                        ctx._LINE_FEED,

                                        valUserID,
                                        (Int64)DbAPI._cvtDevID[valDeviceID]
                                    )
                                );

                                Interlocked.Increment(ref ctx._rowsCounter);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        cntFail1++;

                        if (ctx._worker != null)
                        {
                            ctx._worker.SendLog(string.Format("      ExportUserDeviceMap #### {0}", ex.Message));
                        }

                        MessageCenter.WriteLog(string.Format("      ExportUserDeviceMap #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                    }
                }

                int cntFail2 = 0;

                dr.Close();
                cmd.Dispose();
                cmd = new OleDbCommand("SELECT uid, gid FROM ugp", con);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        if (dr.IsDBNull(0) || dr.IsDBNull(1))
                        {
                            continue;
                        }

                        Int64 valUserID = Convert.ToInt64(dr[0]);
                        Int64 valGroupID = Convert.ToInt64(dr[1]);

                        // Group links depend on _validGroups. ExportSysdbDataGroup rebuilds that
                        // map, so this method must run after it.
                        if (DbAPI._validGroups.Contains(valGroupID))
                        {
                            // The group ID is written unchanged, unlike the device ID above.
                            cntSysUser_2++;

                            if (!countOnly)
                            {
                                //#Funcation
                                //#    #UserGroupMapSetting
                                //#        $TUID
                                sbUser_2.Append(
                                    string.Format(@"{4}{0}{5}{3}",
                                        ctx._COL_DELIMITER,
                                        ctx._TEXT_ENCLOSER,
                                        ctx._NULL_FIELD,
                                        ctx._LINE_FEED,

                                        valUserID,
                                        valGroupID
                                    )
                                );

                                Interlocked.Increment(ref ctx._rowsCounter);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        cntFail2++;

                        if (ctx._worker != null)
                        {
                            ctx._worker.SendLog(string.Format("      ExportUserGroupMap #### {0}", ex.Message));
                        }

                        MessageCenter.WriteLog(string.Format("      ExportUserGroupMap #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                    }
                }

                // Files are written only after all three queries. A query that fails as a whole
                // reaches the outer catch, so none of the three files is written.
                if (!countOnly)
                {
                    if (!Directory.Exists(csvFileFolder))
                    {
                        Directory.CreateDirectory(csvFileFolder);
                    }

                    if (sbUser_0.Length > 0)
                    {
                        // Opening with false overwrites any earlier file, in UTF-16.
                        writer = new StreamWriter(csvFileFolder + "SYSUSER.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(sbUser_0.ToString());
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }
                    }

                    if (sbUser_1.Length > 0)
                    {
                        writer = new StreamWriter(csvFileFolder + "USERDEVICEMAP.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(sbUser_1.ToString());
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }
                    }

                    if (sbUser_2.Length > 0)
                    {
                        writer = new StreamWriter(csvFileFolder + "USERGROUPMAP.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(sbUser_2.ToString());
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }
                    }
                }

                DataRow row = dtNumber.NewRow();

                row = dtNumber.NewRow();
                row["TableName"] = "SYSUSER";
                row["Rows"] = cntSysUser_0;
                // CsvSize is the character count of the text, not the file size. UTF-16 on disk
                // takes about twice this, plus the byte-order mark.
                row["CsvSize"] = sbUser_0.Length;
                row["Columns"] = 8;
                row["FailedRows"] = cntFails;
                row["Date"] = ctx._DATA_DATE;

                dtNumber.Rows.Add(row);

                row = dtNumber.NewRow();
                row = dtNumber.NewRow();
                row["TableName"] = "USERDEVICEMAP";
                row["Rows"] = cntSysUser_1;
                row["CsvSize"] = sbUser_1.Length;
                row["Columns"] = 2;
                row["FailedRows"] = cntFail1;
                row["Date"] = ctx._DATA_DATE;

                dtNumber.Rows.Add(row);

                row = dtNumber.NewRow();
                row = dtNumber.NewRow();
                row["TableName"] = "USERGROUPMAP";
                row["Rows"] = cntSysUser_2;
                row["CsvSize"] = sbUser_2.Length;
                row["Columns"] = 2;
                row["FailedRows"] = cntFail2;
                row["Date"] = ctx._DATA_DATE;

                dtNumber.Rows.Add(row);

                return dtNumber;
            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog(string.Format("      ExportSysdbUsers #### {0}", ex.Message));
                }

                MessageCenter.WriteLog(string.Format("      ExportSysdbUsers #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
            }
            finally
            {
                try
                {
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog(string.Format("      ExportSysdbUsers #### {0}", ex.Message));
                    }

                    MessageCenter.WriteLog(string.Format("      ExportSysdbUsers #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                }
            }

            // Reached only after the catch above, so null means the users step failed as a whole.
            return null;
        }

        /// <summary>
        /// This exports data groups. Groups with id below 4 are skipped, and so are zone and all*
        /// types. The rest become types 4 (outlet), 5 (dev) and 6 (rack). Their members are written
        /// with new IDs.
        /// </summary>
        public static DataTable ExportSysdbDataGroup(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            OleDbCommand cmd = null;
            DbDataReader dr = null;

            StreamWriter writer = null;

            try
            {
                if (!Directory.Exists(csvFileFolder))
                {
                    Directory.CreateDirectory(csvFileFolder);
                }

                DataTable dtNumber = new DataTable();

                dtNumber.Columns.Add("TableName", typeof(string));
                dtNumber.Columns.Add("Rows", typeof(int));
                dtNumber.Columns.Add("CsvSize", typeof(int));
                dtNumber.Columns.Add("Columns", typeof(int));
                dtNumber.Columns.Add("FailedRows", typeof(int));
                dtNumber.Columns.Add("Date", typeof(string));

                // cntDataGroup counts groups written. cntDataGroup2 counts group members written.
                int cntDataGroup = 0;

                int cntDataGroup2 = 0;

                StringBuilder sb_SYSDATAGROUP = new StringBuilder();
                StringBuilder sb_DATAGROUP = new StringBuilder();

                // Group ID to member IDs, one map per kept type. A group's presence in a map is
                // what admits its members below.
                Dictionary<Int64, List<Int64>> map_RackID = new Dictionary<Int64, List<Int64>>();
                Dictionary<Int64, List<Int64>> map_DevID = new Dictionary<Int64, List<Int64>>();
                Dictionary<Int64, List<Int64>> map_PortID = new Dictionary<Int64, List<Int64>>();

                // Cleared before reading, so only groups accepted in this run are valid for the
                // users step.
                DbAPI._validGroups.Clear();

                int errorCount = 0;

                cmd = new OleDbCommand("SELECT id,groupname,grouptype,isselect,thermalflag,billflag FROM data_group", con);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        if (dr.IsDBNull(0) || dr.IsDBNull(1) || dr.IsDBNull(2))
                        {
                            continue;
                        }

                        Int64 valID = Convert.ToInt64(dr[0]);
                        // IDs below 4 are skipped here and again in the member query below.
                        if (valID < 4)
                        {
                            continue;
                        }

                        string valGroupName = dr[1].ToString().Trim();
                        string valGroupType = dr[2].ToString().Trim();

                        // The all* names are checked before the "outlet", "dev" and "rack"
                        // substrings, which they contain. For example, "alldev" is dropped instead
                        // of becoming type 5.
                        if (valGroupType.IndexOf("zone", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            valGroupType.IndexOf("allrack", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            valGroupType.IndexOf("alldev", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            valGroupType.IndexOf("alloutlet", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            continue;
                        }
                        else if (valGroupType.IndexOf("outlet", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            map_PortID[valID] = new List<Int64>();

                            valGroupType = "4";
                        }
                        else if (valGroupType.IndexOf("dev", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            map_DevID[valID] = new List<Int64>();

                            valGroupType = "5";
                        }
                        else if (valGroupType.IndexOf("rack", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            map_RackID[valID] = new List<Int64>();

                            valGroupType = "6";
                        }
                        else
                        {
                            continue;
                        }

                        // A null flag throws and counts the group as failed. The group is then not
                        // added to _validGroups.
                        Int64 valGroupSelect = Convert.ToInt64(dr[3]);
                        Int64 valThermalFlag = Convert.ToInt64(dr[4]);
                        Int64 valBillingFlag = Convert.ToInt64(dr[5]);

                        // The name is enclosed first and then cut to 64 characters. A long name
                        // can lose its closing encloser.
                        valGroupName = EncloseString(ctx, valGroupName);

                        if (valGroupName.Length > 64)
                        {
                            valGroupName = valGroupName.Substring(0, 64);
                        }

                        // This map is cleared above and refilled here. It is the set of groups the
                        // user-group map will accept.
                        DbAPI._validGroups[valID] = 1;

                        cntDataGroup++;

                        if (!countOnly)
                        {
                            // A row is id, the already enclosed name, the type code, 0, the select
                            // token, and the thermal and billing flags as raw numbers.
                            sb_SYSDATAGROUP.Append(
                                string.Format(@"{4}{0}{5}{0}{6}{0}{7}{0}{8}{0}{9}{0}{10}{3}",
                                    ctx._COL_DELIMITER,
                                    ctx._TEXT_ENCLOSER,
                                    ctx._NULL_FIELD,
                                    ctx._LINE_FEED,

                                    valID,
                                    valGroupName,
                                    valGroupType,

                                    0,
                                    valGroupSelect > 0 ? ctx._BOOL_TRUE_AS : ctx._BOOL_FALSE_AS,
                                    valThermalFlag,
                                    valBillingFlag
                                )
                            );

                            Interlocked.Increment(ref ctx._rowsCounter);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCount++;

                        if (ctx._worker != null)
                        {
                            ctx._worker.SendLog(string.Format("      ExportSysdbDataGroup #### {0}", ex.Message));
                        }

                        MessageCenter.WriteLog(string.Format("      ExportSysdbDataGroup #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                    }
                }

                int errorCount2 = 0;

                dr.Close();
                cmd.Dispose();
                // Members are read from group_detail. Their own grouptype text is classified the
                // same way as the groups.
                cmd = new OleDbCommand("SELECT group_id,grouptype,dest_id FROM group_detail", con);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        if (dr.IsDBNull(0) || dr.IsDBNull(1) || dr.IsDBNull(2))
                        {
                            continue;
                        }

                        Int64 valGroupID = Convert.ToInt64(dr[0]);
                        if (valGroupID < 4L)
                        {
                            continue;
                        }

                        // dest_id is the member's old ID. It is rewritten through the map for its
                        // type below.
                        Int64 valID = Convert.ToInt64(dr[2]);

                        string valGroupType = dr[1].ToString().Trim();

                        if (valGroupType.IndexOf("zone", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            valGroupType.IndexOf("allrack", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            valGroupType.IndexOf("alldev", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                            valGroupType.IndexOf("alloutlet", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            continue;
                        }
                        else if (valGroupType.IndexOf("outlet", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            // A member is kept only when its group was accepted above with the
                            // same type.
                            if (!map_PortID.ContainsKey(valGroupID))
                            {
                                continue;
                            }

                            map_PortID[valGroupID].Add(valID);
                        }
                        else if (valGroupType.IndexOf("dev", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            if (!map_DevID.ContainsKey(valGroupID))
                            {
                                continue;
                            }

                            map_DevID[valGroupID].Add(valID);
                        }
                        else if (valGroupType.IndexOf("rack", 0, valGroupType.Length, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            if (!map_RackID.ContainsKey(valGroupID))
                            {
                                continue;
                            }

                            map_RackID[valGroupID].Add(valID);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCount2++;

                        if (ctx._worker != null)
                        {
                            ctx._worker.SendLog(string.Format("      ExportSysdbGroupDetail #### {0}", ex.Message));
                        }

                        MessageCenter.WriteLog(string.Format("      ExportSysdbGroupDetail #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                    }
                }

                // Members are written grouped by type: outlets, then devices, then racks.
                sb_DATAGROUP.Clear();

                foreach (Int64 valGroupID in map_PortID.Keys)
                {
                    foreach (Int64 valID in map_PortID[valGroupID])
                    {
                        // Members whose old ID has no new ID are left out and not counted.
                        if (DbAPI._cvtPortID.Contains(valID))
                        {
                            cntDataGroup2++;

                            if (!countOnly)
                            {
                                // A row is the group ID, the delimiter, the new member ID and the
                                // line feed. Neither value is enclosed.
                                sb_DATAGROUP.Append(
                                    string.Format(@"{2}{0}{3}{1}",
                                        ctx._COL_DELIMITER,

                                        ctx._LINE_FEED,

                                        valGroupID,
                                        DbAPI._cvtPortID[valID]
                                    )
                                );

                                Interlocked.Increment(ref ctx._rowsCounter);
                            }
                        }
                    }
                }

                foreach (Int64 valGroupID in map_DevID.Keys)
                {
                    foreach (Int64 valID in map_DevID[valGroupID])
                    {
                        if (DbAPI._cvtDevID.Contains(valID))
                        {
                            cntDataGroup2++;

                            if (!countOnly)
                            {
                                sb_DATAGROUP.Append(
                                    string.Format(@"{2}{0}{3}{1}",
                                        ctx._COL_DELIMITER,

                                        ctx._LINE_FEED,

                                        valGroupID,
                                        DbAPI._cvtDevID[valID]
                                    )
                                );

                                Interlocked.Increment(ref ctx._rowsCounter);
                            }
                        }
                    }
                }

                foreach (Int64 valGroupID in map_RackID.Keys)
                {
                    foreach (Int64 valID in map_RackID[valGroupID])
                    {
                        // Rack members use the rack ID map.
                        if (DbAPI._cvtRackID.Contains(valID))
                        {
                            cntDataGroup2++;

                            if (!countOnly)
                            {
                                sb_DATAGROUP.Append(
                                    string.Format(@"{2}{0}{3}{1}",
                                        ctx._COL_DELIMITER,

                                        ctx._LINE_FEED,

                                        valGroupID,
                                        DbAPI._cvtRackID[valID]
                                    )
                                );

                                Interlocked.Increment(ref ctx._rowsCounter);
                            }
                        }
                    }
                }

                if (!countOnly)
                {
                    if (!Directory.Exists(csvFileFolder))
                    {
                        Directory.CreateDirectory(csvFileFolder);
                    }

                    if (sb_SYSDATAGROUP.Length > 0)
                    {
                        writer = new StreamWriter(csvFileFolder + "DATAGROUP.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(sb_SYSDATAGROUP.ToString());
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }
                    }

                    if (sb_DATAGROUP.Length > 0)
                    {
                        writer = new StreamWriter(csvFileFolder + "GROUPDETAIL.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(sb_DATAGROUP.ToString());
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }
                    }
                }

                DataRow row = dtNumber.NewRow();

                row = dtNumber.NewRow();
                row["TableName"] = "DATAGROUP";
                row["Rows"] = cntDataGroup;
                row["CsvSize"] = sb_SYSDATAGROUP.Length;
                row["Columns"] = 2;
                row["FailedRows"] = errorCount;
                row["Date"] = ctx._DATA_DATE;

                dtNumber.Rows.Add(row);

                row = dtNumber.NewRow();
                row = dtNumber.NewRow();
                row["TableName"] = "GROUPDETAIL";
                row["Rows"] = cntDataGroup2;
                row["CsvSize"] = sb_DATAGROUP.Length;
                row["Columns"] = 2;
                row["FailedRows"] = errorCount2;
                row["Date"] = ctx._DATA_DATE;

                dtNumber.Rows.Add(row);

                return dtNumber;

            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog(string.Format("      ExportSysdbDataGroup #### {0}", ex.Message));
                }

                MessageCenter.WriteLog(string.Format("      ExportSysdbDataGroup #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
            }
            finally
            {
                try
                {
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog(string.Format("      ExportSysdbDataGroup #### {0}", ex.Message));
                    }

                    MessageCenter.WriteLog(string.Format("      ExportSysdbDataGroup #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                }
            }

            // Reached only after the catch, so null means the group step failed as a whole.
            return null;
        }
        #endregion
        #region SYSDB.HISTORYPWD
        /// <summary>
        /// Writes HISTORYPWD.csv with one row per sys_users entry: a generated TUID, the user ID
        /// and the encoded password. Count mode only reports the number of users.
        /// </summary>
        public static DataTable ExportSysdbPwdHistory(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            try
            {
                if (!Directory.Exists(csvFileFolder))
                {
                    Directory.CreateDirectory(csvFileFolder);
                }

                StreamWriter writer = null;

                StringBuilder sb_HISTORYPWD = new StringBuilder();

                DataTable dtNumber = new DataTable();

                dtNumber = new DataTable();
                dtNumber.Columns.Add("TableName", typeof(string));
                dtNumber.Columns.Add("Rows", typeof(int));
                dtNumber.Columns.Add("CsvSize", typeof(int));
                dtNumber.Columns.Add("Columns", typeof(int));
                dtNumber.Columns.Add("FailedRows", typeof(int));
                dtNumber.Columns.Add("Date", typeof(string));

                // Every user's current password becomes one history row. The TUIDs start at the
                // current clock ticks and go up by 1 per user, so they stay unique within the
                // file.
                OrderedDictionary uidToPwd = DbUtil.AccessAPI.GetIDMap(@"SELECT id, userpwd FROM sys_users ORDER BY id ASC", ctx._SYSDB);

                // In count mode nothing is built, but Rows still reports the number of users read.
                if (!countOnly)
                {
                    if (!Directory.Exists(csvFileFolder))
                    {
                        Directory.CreateDirectory(csvFileFolder);
                    }

                    // Ticks are 100-nanosecond units, so adding 1 per user keeps every TUID in
                    // this file distinct.
                    long lastTicks = DateTime.Now.Ticks;

                    foreach (DictionaryEntry en in uidToPwd)
                    {
                        //#Funcation
                        //#    #UserPasswoard
                        //#        @TUID  
                        //#        @UserID
                        //#        @Password

                        byte[] bytesPwd = System.Text.Encoding.ASCII.GetBytes(uidToPwd[en.Key].ToString());

                        // A row is the TUID, the user ID and the enclosed encoded password. The
                        // user ID is not enclosed.
                        sb_HISTORYPWD.Append(
                            string.Format(@"{4}{0}{5}{0}{1}{6}{1}{3}",
                                ctx._COL_DELIMITER,
                                ctx._TEXT_ENCLOSER,
                                ctx._NULL_FIELD,
                                ctx._LINE_FEED,

                                lastTicks,      //TUID
                                en.Key.ToString(),      //uid
                                EncryptUtil.EncryptAPI.encodePassword(bytesPwd)
                            )
                        );

                        lastTicks++;

                        Interlocked.Increment(ref ctx._rowsCounter);
                    }

                    if (sb_HISTORYPWD.Length > 0)
                    {
                        writer = new StreamWriter(csvFileFolder + "HISTORYPWD.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(sb_HISTORYPWD.ToString());
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }
                    }
                }

                DataRow row = dtNumber.NewRow();

                row = dtNumber.NewRow();
                row["TableName"] = "HISTORYPWD";
                // Rows is the number of users, in both modes.
                row["Rows"] = uidToPwd.Count;
                row["CsvSize"] = sb_HISTORYPWD.Length;
                row["Columns"] = 3;
                row["FailedRows"] = 0;
                row["Date"] = ctx._DATA_DATE;

                dtNumber.Rows.Add(row);

                return dtNumber;

            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog(string.Format("      ExportSysdbPwdHistory #### {0}", ex.Message));
                }

                MessageCenter.WriteLog(string.Format("      ExportSysdbPwdHistory #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
            }

            // Null after the catch. ExportSysDb then adds no HISTORYPWD row.
            return null;
        }
        #endregion
        #region SYSDB.PARA.PARAMETERS
        /// <summary>
        /// This reads sys_para. A few values are kept aside for derived settings, and the rest are
        /// translated through _paramMapping. The result is written as key,value rows to
        /// SYSTEMPARAMETER.csv.
        /// </summary>
        public static DataTable ExportSysdbParameters(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            OleDbCommand cmd = null;
            DbDataReader dr = null;

            StreamWriter writer = null;

            try
            {
                if (!Directory.Exists(csvFileFolder))
                {
                    Directory.CreateDirectory(csvFileFolder);
                }

                writer = null;

                StringBuilder sb_SYSTEMPARAMETER = new StringBuilder();

                DataTable dtTable = new DataTable();

                // Target key to value for the output file. A null value is written as NULL_FIELD
                // by EncloseString.
                Dictionary<string, string> mapKeyValues = new Dictionary<string, string>();
                // Holds the seven parameters set aside for derived settings. They are not
                // translated directly through _paramMapping.
                Dictionary<string, string> mapValues = new Dictionary<string, string>();

                mapValues["SNMP_VER"] = "";
                mapValues["ENERGYVALUE"] = "";
                mapValues["ENERGYTYPE"] = "";
                mapValues["ENERGYDEVICE"] = "";

                mapValues["RESOLUTION"] = "";

                mapValues["TSNMP_VER"] = "";
                mapValues["TUSERNAME"] = "";

                // A copy of the keys, so mapValues can be changed while the list is walked.
                List<string> listValues = mapValues.Keys.ToList<string>();

                dtTable = new DataTable();
                dtTable.Columns.Add("TableName", typeof(string));
                dtTable.Columns.Add("Rows", typeof(int));
                dtTable.Columns.Add("CsvSize", typeof(int));
                dtTable.Columns.Add("Columns", typeof(int));
                dtTable.Columns.Add("FailedRows", typeof(int));
                dtTable.Columns.Add("Date", typeof(string));

                cmd = new OleDbCommand("SELECT para_name, para_value FROM sys_para", con);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        if (dr.IsDBNull(0))
                        {
                            continue;
                        }

                        string paraName = dr[0].ToString().Trim();
                        // A null value leaves paraValue empty, which is copied as empty text or
                        // matches no value map.
                        string paraValue = "";

                        if (!dr.IsDBNull(1))
                        {
                            paraValue = dr[1].ToString().Trim();

                            // BILL_2FROM1 keeps only the text before the first ":". One leading
                            // zero is then removed: 01200 becomes 1200.
                            if (paraName.Equals("BILL_2FROM1", StringComparison.InvariantCultureIgnoreCase))
                            {
                                //20130201:1400 -> remove ":" 
                                //20140120:2:2400:1:4 -> 20140120
                                int subOffset = paraValue.IndexOf(":");
                                if (subOffset >= 0)
                                {
                                    paraValue = paraValue.Substring(0, subOffset);
                                }

                                // "01200" -> "1200"
                                if (paraValue.Length > 1 && paraValue.StartsWith("0"))
                                {
                                    paraValue = paraValue.Substring(1);
                                }
                            }
                        }

                        // TSNMP_VER, TUSERNAME, RESOLUTION, ENERGYVALUE, ...
                        bool isDisposed = false;
                        // Names are matched without regard to case. A parameter set aside here
                        // never reaches _paramMapping.
                        foreach (string valuename in listValues)
                        {
                            if (valuename.Equals(paraName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                mapValues[valuename] = paraValue;

                                isDisposed = true;
                                break;
                            }
                        }

                        if (isDisposed)
                        {
                            continue;
                        }

                        // A parameter name maps to one target key. The target value is taken as-is
                        // when there is no value map. Otherwise it is the mapped value for a
                        // case-insensitive match, such as "MD5" to "1", and null when nothing
                        // matches.
                        foreach (string sourceName in _paramMapping.Keys)
                        {
                            if (!sourceName.Equals(paraName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                continue;
                            }

                            Dictionary<string, Dictionary<string, string>> targetMapping = _paramMapping[sourceName];

                            // No convert
                            if (targetMapping == null)
                            {
                                // A mapping of null marks a parameter that is knowingly dropped.
                                break;
                            }

                            // Only entries with exactly one target key are applied. Each non-null
                            // entry in the table has one.
                            if (targetMapping.Count == 1)
                            {
                                // Name, Value
                                foreach (string targetName in targetMapping.Keys)
                                {
                                    // Starts as null, so a value map with no match leaves the key
                                    // at null, later written as NULL_FIELD.
                                    mapKeyValues[targetName] = null;

                                    if (paraValue != null)
                                    {
                                        if (targetMapping[targetName] == null)
                                        {
                                            mapKeyValues[targetName] = paraValue;
                                        }
                                        else
                                        {
                                            foreach (string targetRegex in targetMapping[targetName].Keys)
                                            {
                                                // Value maps compare the whole value without regard
                                                // to case. For example, "aes" gives "2" for
                                                // snmpagtprivprot.
                                                if (targetRegex.Equals(paraValue, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    mapKeyValues[targetName] = targetMapping[targetName][targetRegex];
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad row is logged and skipped. It is not counted in the summary.
                        if (ctx._worker != null)
                        {
                            ctx._worker.SendLog(string.Format("      ExportSysdbParameters #### {0}", ex.Message));
                        }

                        MessageCenter.WriteLog(string.Format("      ExportSysdbParameters #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                    }
                }

                // Global Variables rearragement after sys_para
                {
                    // Snmp
                    if (!string.IsNullOrEmpty(mapValues["SNMP_VER"]))
                    {
                        mapKeyValues["snmpagtversion"] = mapValues["SNMP_VER"];

                        // SNMP version 3 also sets snmpagtsecurity to 2.
                        if (Convert.ToInt32(mapValues["SNMP_VER"]) == 3)
                        {
                            mapKeyValues["snmpagtsecurity"] = "2";
                        }
                    }

                    // ECVol
                    if (!string.IsNullOrEmpty(mapValues["ENERGYTYPE"]))
                    {
                        // Parsed and written back, so "02" becomes "2". Non-integer text throws
                        // and ends the step with null.
                        int tmp = Convert.ToInt32(mapValues["ENERGYTYPE"]);

                        mapKeyValues["ECVolType"] = tmp + "";
                    }

                    if (!string.IsNullOrEmpty(mapValues["ENERGYVALUE"]))  //0; 0.0; 220; -220
                    {
                        // A double round trip, so "220.0" becomes "220". The text uses the current
                        // culture's decimal separator.
                        double tmp = Convert.ToDouble(mapValues["ENERGYVALUE"]);

                        mapKeyValues["ECVolValue"] = tmp + "";
                    }

                    // DeviceID -> DevCODE
                    if (!string.IsNullOrEmpty(mapValues["ENERGYDEVICE"]))
                    {
                        // The device ID is replaced by its new ID. A device missing from the map
                        // sets nothing.
                        Int64 intValue = Convert.ToInt64(mapValues["ENERGYDEVICE"]);
                        if (DbAPI._cvtDevID.Contains(intValue))
                        {
                            mapKeyValues["ECRefDev"] = DbAPI._cvtDevID[intValue] + "";
                        }
                    }

                    // Trap
                    if (!string.IsNullOrEmpty(mapValues["TSNMP_VER"]))
                    {
                        int tmp = Convert.ToInt32(mapValues["TSNMP_VER"]);
                        // Trap version 1 enables only v1/v2 and drops the user name. Any other
                        // version enables v3 as well and uses TUSERNAME as the user.
                        if (tmp == 1)
                        {
                            // Null is written as NULL_FIELD in the file.
                            mapKeyValues["SP_EventSNMPUsername"] = null;
                            mapKeyValues["EventSNMPV12"] = "true";
                            mapKeyValues["EventSNMPV3"] = "false";
                        }
                        else
                        {
                            mapKeyValues["SP_EventSNMPUsername"] = mapValues["TUSERNAME"];
                            mapKeyValues["EventSNMPV12"] = "true";
                            mapKeyValues["EventSNMPV3"] = "true";
                        }

                        // The community is TUSERNAME for every trap version.
                        mapKeyValues["EventSNMPCommunity"] = mapValues["TUSERNAME"];
                    }

                    // Room
                    if (!string.IsNullOrEmpty(mapValues["RESOLUTION"]))
                    {
                        // The room-size code is stored for ExportSysdbDCTree: 0 is small, 1 is
                        // big, 2 is medium.
                        Int64 tmp = Convert.ToInt64(mapValues["RESOLUTION"]);
                        // A non-numeric RESOLUTION throws, ends the parameters step with null and
                        // leaves _roomSize unchanged.
                        DbAPI._roomSize = tmp;
                    }

                    // The reader is closed before the file is written. Setting it to null keeps
                    // the finally block from closing it again.
                    dr.Close();
                    dr.Dispose();
                    dr = null;

                    if (!countOnly)
                    {
                        if (!Directory.Exists(csvFileFolder))
                        {
                            Directory.CreateDirectory(csvFileFolder);
                        }

                        // Dictionary order decides the row order. It is not sorted.
                        foreach (string skey in mapKeyValues.Keys)
                        {
                            string sval = mapKeyValues[skey];
                            
                            // A row is the enclosed key, the delimiter, the enclosed value and the
                            // line feed. A null value becomes NULL_FIELD without an encloser.
                            sb_SYSTEMPARAMETER.Append(
                                string.Format(@"{4}{0}{5}{3}",
                                    ctx._COL_DELIMITER,
                                    ctx._TEXT_ENCLOSER,
                                    ctx._NULL_FIELD,
                                    ctx._LINE_FEED,

                                    EncloseString(ctx, skey),
                                    EncloseString(ctx, sval)
                                )
                            );
                        }

                        if (sb_SYSTEMPARAMETER.Length > 0)
                        {
                            writer = new StreamWriter(csvFileFolder + "SYSTEMPARAMETER.csv", false, Encoding.Unicode);
                            if (writer != null)
                            {
                                writer.Write(sb_SYSTEMPARAMETER.ToString());
                                writer.Close();
                                writer.Dispose();
                                writer = null;
                            }
                        }
                    }
                }


                {
                    DataRow row = dtTable.NewRow();

                    row = dtTable.NewRow();
                    row["TableName"] = "SYSTEMPARAMETER";
                    // The row count is the number of distinct target keys.
                    row["Rows"] = mapKeyValues.Count;
                    row["CsvSize"] = sb_SYSTEMPARAMETER.Length;
                    row["Columns"] = 2;
                    row["FailedRows"] = 0;
                    row["Date"] = ctx._DATA_DATE;

                    dtTable.Rows.Add(row);
                }

                return dtTable;

            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog(string.Format("      ExportSysdbParameters #### {0}", ex.Message));
                }

                MessageCenter.WriteLog(string.Format("      ExportSysdbParameters #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
            }
            finally
            {
                try
                {
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog(string.Format("      ExportSysdbParameters #### {0}", ex.Message));
                    }

                    MessageCenter.WriteLog(string.Format("      ExportSysdbParameters #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
                }
            }

            // Null after the catch. ExportSysDb then adds no SYSTEMPARAMETER row.
            return null;
        }
        #endregion
        #region SYSDB.DCTREE: DATACENTER/BUILDING/FLOOR/ROOM
        /// <summary>
        /// This writes one synthetic datacenter, building, floor and room, using the fixed negative
        /// IDs. INSTALL_TOPO.csv links child to parent: datacenter to 0, building to datacenter,
        /// floor to building, room to floor. Every new device is linked to its new rack, and every
        /// new rack to the single room.
        /// </summary>
        public static DataTable ExportSysdbDCTree(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            try
            {
                if (!Directory.Exists(csvFileFolder))
                {
                    Directory.CreateDirectory(csvFileFolder);
                }

                StreamWriter writer = null;

                DataRow row = null;

                DataTable dtNumber = new DataTable();

                {
                    dtNumber.Columns.Add("TableName", typeof(string));
                    dtNumber.Columns.Add("Rows", typeof(int));
                    dtNumber.Columns.Add("CsvSize", typeof(int));
                    dtNumber.Columns.Add("Columns", typeof(int));
                    dtNumber.Columns.Add("FailedRows", typeof(int));
                    dtNumber.Columns.Add("Date", typeof(string));

                    // In count mode no file is written, and each CsvSize below is 0.
                    if (!countOnly)
                    {
                        if (!Directory.Exists(csvFileFolder))
                        {
                            Directory.CreateDirectory(csvFileFolder);
                        }

                        //#Funcation
                        //#    #Datacente
                        //#        %ID
                        //#        $Label
                        writer = new StreamWriter(csvFileFolder + "DATACENTER.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            // A row is the ID, the enclosed label, then five NULL_FIELD values.
                            // The building and floor rows below use the same layout.
                            writer.Write(
                                string.Format(@"{4}{0}{1}{5}{1}{0}{2}{0}{2}{0}{2}{0}{2}{0}{2}{3}",
                                    ctx._COL_DELIMITER,
                                    ctx._TEXT_ENCLOSER,
                                    ctx._NULL_FIELD,
                                    ctx._LINE_FEED,

                                    DATACENTER_MIN,
                                    "gardeRo_DC"
                                )
                            );
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }

                        //#Funcation
                        //#    #Building
                        //#        %ID
                        //#        $Label
                        //#        #FacilityData
                        //#            $Label
                        //#            $Note
                        writer = new StreamWriter(csvFileFolder + "BUILDING.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(
                                string.Format(@"{4}{0}{1}{5}{1}{0}{2}{0}{2}{0}{2}{0}{2}{0}{2}{3}",
                                    ctx._COL_DELIMITER,
                                    ctx._TEXT_ENCLOSER,
                                    ctx._NULL_FIELD,
                                    ctx._LINE_FEED,

                                    BUILDING_MIN,
                                    "gardeRo_Building"
                                )
                            );
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }

                        //#Funcation
                        //#    #Floor
                        //#        %ID
                        //#        $Label
                        //#        #FacilityData
                        //#            $Label
                        //#            $Note
                        writer = new StreamWriter(csvFileFolder + "FLOOR.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            writer.Write(
                                string.Format(@"{4}{0}{1}{5}{1}{0}{2}{0}{2}{0}{2}{0}{2}{0}{2}{3}",
                                    ctx._COL_DELIMITER,
                                    ctx._TEXT_ENCLOSER,
                                    ctx._NULL_FIELD,
                                    ctx._LINE_FEED,

                                    FLOOR_MIN,
                                    "gardeRo_Floor"
                                )
                            );
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }

                        //#Funcation
                        //#    #Room
                        //#        %ID
                        //#        $Label
                        //#        #FacilityData
                        //#            $Label
                        //#            $Note
                        //#            %areaCols
                        //#            %areaRows

                        //# DW = 45, DH = 30;    small
                        //# DW = 75, DH = 50;    big
                        //# DW = 90, DH = 60;    medium
                        int x = 90;
                        // Starts at the medium size, which also covers any room size other than 0,
                        // 1 or 2.
                        int y = 60;

                        if (DbAPI._roomSize == 0)
                        {
                            x = 45;
                            y = 30;
                        }
                        else if (DbAPI._roomSize == 1)
                        {
                            x = 75;
                            y = 50;
                        }
                        else if (DbAPI._roomSize == 2)
                        {
                            x = 90;
                            y = 60;
                        }

                        writer = new StreamWriter(csvFileFolder + "ROOM.csv", false, Encoding.Unicode);
                        if (writer != null)
                        {
                            // A row is the ID, the enclosed label, three NULL_FIELD values, then
                            // the width and height. For example, room size 1 ends the row with
                            // 75,50.
                            writer.Write(
                                string.Format(@"{4}{0}{1}{5}{1}{0}{2}{0}{2}{0}{2}{0}{6}{0}{7}{3}",
                                    ctx._COL_DELIMITER,
                                    ctx._TEXT_ENCLOSER,
                                    ctx._NULL_FIELD,
                                    ctx._LINE_FEED,

                                    ROOM_MIN,
                                    "gardeRo_Room",

                                    x,
                                    y
                                )
                            );
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }

                        // Topology rows are "child,parent" pairs joined by COL_DELIMITER.
                        StringBuilder sbContent = new StringBuilder();

                        {
                            // DATACENTER
                            sbContent.Append(
                                string.Format(@"{0}{1}{2}{3}",
                                    DATACENTER_MIN,
                                    ctx._COL_DELIMITER,
                                    0,
                                    ctx._LINE_FEED
                                )
                            );

                            // BUILDING
                            sbContent.Append(
                                string.Format(@"{0}{1}{2}{3}",
                                    BUILDING_MIN,
                                    ctx._COL_DELIMITER,
                                    DATACENTER_MIN,
                                    ctx._LINE_FEED
                                )
                            );

                            // FLOOR
                            sbContent.Append(
                                string.Format(@"{0}{1}{2}{3}",
                                    FLOOR_MIN,
                                    ctx._COL_DELIMITER,
                                    BUILDING_MIN,
                                    ctx._LINE_FEED
                                )
                            );

                            // ROOM
                            sbContent.Append(
                                string.Format(@"{0}{1}{2}{3}",
                                    ROOM_MIN,
                                    ctx._COL_DELIMITER,
                                    FLOOR_MIN,
                                    ctx._LINE_FEED
                                )
                            );

                            // Device LinkID Rack
                            foreach (Int64 key in DbAPI._newDev2NewRack.Keys)
                            {
                                object value = DbAPI._newDev2NewRack[key];

                                sbContent.Append(
                                    string.Format(@"{0}{1}{2}{3}",
                                        key,
                                        ctx._COL_DELIMITER,
                                        value,
                                        ctx._LINE_FEED
                                    )
                                );
                            }

                            // Rack LinkID Room
                            foreach (Int64 key in DbAPI._cvtRackID.Keys)
                            {
                                Int64 value = ROOM_MIN;

                                sbContent.Append(
                                    string.Format(@"{0}{1}{2}{3}",
                                        DbAPI._cvtRackID[key],
                                        ctx._COL_DELIMITER,
                                        value,
                                        ctx._LINE_FEED
                                    )
                                );
                            }

                            writer = new StreamWriter(csvFileFolder + "INSTALL_TOPO.csv", false, Encoding.Unicode);
                            if (writer != null)
                            {
                                writer.Write(sbContent.ToString());
                                writer.Close();
                                writer.Dispose();
                                writer = null;
                            }
                        }
                    }

                    row = dtNumber.NewRow();
                    row["TableName"] = "DATACENTER";
                    // Each fixed level has exactly one row.
                    row["Rows"] = 1;
                    // In export mode CsvSize is the file size in bytes on disk.
                    row["CsvSize"] = countOnly ? 0 : new FileInfo(csvFileFolder + "DATACENTER.csv").Length;
                    row["Columns"] = 2;
                    row["FailedRows"] = 0;
                    row["Date"] = ctx._DATA_DATE;

                    dtNumber.Rows.Add(row);

                    row = dtNumber.NewRow();
                    row["TableName"] = "BUILDING";
                    row["Rows"] = 1;
                    row["CsvSize"] = countOnly ? 0 : new FileInfo(csvFileFolder + "BUILDING.csv").Length;
                    row["Columns"] = 2;
                    row["FailedRows"] = 0;
                    row["Date"] = ctx._DATA_DATE;

                    dtNumber.Rows.Add(row);

                    row = dtNumber.NewRow();
                    row["TableName"] = "FLOOR";
                    row["Rows"] = 1;
                    row["CsvSize"] = countOnly ? 0 : new FileInfo(csvFileFolder + "FLOOR.csv").Length;
                    row["Columns"] = 2;
                    row["FailedRows"] = 0;
                    row["Date"] = ctx._DATA_DATE;

                    dtNumber.Rows.Add(row);

                    row = dtNumber.NewRow();
                    row["TableName"] = "ROOM";
                    row["Rows"] = 1;
                    row["CsvSize"] = countOnly ? 0 : new FileInfo(csvFileFolder + "ROOM.csv").Length;
                    row["Columns"] = 4;
                    row["FailedRows"] = 0;
                    row["Date"] = ctx._DATA_DATE;

                    dtNumber.Rows.Add(row);

                    row = dtNumber.NewRow();
                    row["TableName"] = "INSTALL_TOPO";
                    // Topology rows are the 4 fixed levels plus one per device link and one per
                    // rack.
                    row["Rows"] = 4 + DbAPI._newDev2NewRack.Count + DbAPI._cvtRackID.Count;
                    row["CsvSize"] = countOnly ? 0 : new FileInfo(csvFileFolder + "INSTALL_TOPO.csv").Length;
                    row["Columns"] = 2;
                    row["FailedRows"] = 0;
                    row["Date"] = ctx._DATA_DATE;

                    dtNumber.Rows.Add(row);
                }

                return dtNumber;
            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog(string.Format("      ExportSysdbDCTree #### {0}", ex.Message));
                }

                MessageCenter.WriteLog(string.Format("      ExportSysdbDCTree #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
            }

            // Null after the catch. ExportSysDb then adds no topology rows.
            return null;
        }
        #endregion
        #region SYSDB.IdMAC
        /// <summary>
        /// Writes IDMAC.csv from DbAPI._newDev2MAC: the device key, then the MAC text inside
        /// enclosers. Count mode only reports the map's size.
        /// </summary>
        public static DataTable ExportSysdbIdMAC(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            try
            {
                if (!Directory.Exists(csvFileFolder))
                {
                    Directory.CreateDirectory(csvFileFolder);
                }

                DataTable dtTable = null;
                {
                    dtTable = new DataTable();
                    dtTable.Columns.Add("TableName", typeof(string));
                    dtTable.Columns.Add("Rows", typeof(int));
                    dtTable.Columns.Add("CsvSize", typeof(int));
                    dtTable.Columns.Add("Columns", typeof(int));
                    dtTable.Columns.Add("FailedRows", typeof(int));
                    dtTable.Columns.Add("Date", typeof(string));

                    // CsvSize here is the character count. It stays 0 in count mode or for an
                    // empty map.
                    int fileSize = 0;

                    if (!countOnly)
                    {
                        if (!Directory.Exists(csvFileFolder))
                        {
                            Directory.CreateDirectory(csvFileFolder);
                        }

                        StringBuilder sbCsvTable = new StringBuilder();

                        // This holds one row per new device and its MAC. The map is filled outside
                        // this class.
                        foreach (Object key in DbAPI._newDev2MAC.Keys)
                        {
                            sbCsvTable.Append(key.ToString() + ctx._COL_DELIMITER + ctx._TEXT_ENCLOSER + DbAPI._newDev2MAC[key].ToString() + ctx._TEXT_ENCLOSER + ctx._LINE_FEED);

                            Interlocked.Increment(ref ctx._rowsCounter);
                        }

                        if (sbCsvTable.Length > 0)
                        {
                            fileSize = sbCsvTable.Length;

                            StreamWriter writer = new StreamWriter(csvFileFolder + "IDMAC.csv", false, Encoding.Unicode);
                            if (writer != null)
                            {
                                writer.Write(sbCsvTable.ToString());
                                writer.Close();
                                writer.Dispose();
                            }
                        }
                    }

                    DataRow row = dtTable.NewRow();
                    row["TableName"] = "IDMAC";
                    row["Rows"] = DbAPI._newDev2MAC.Count;
                    row["CsvSize"] = fileSize;
                    row["Columns"] = 2;
                    row["FailedRows"] = 0;
                    row["Date"] = ctx._DATA_DATE;

                    dtTable.Rows.Add(row);
                }

                return dtTable;
            }
            catch (Exception ex)
            {
                // Unlike the other steps, failures here are logged only and not sent to the
                // parent.
                MessageCenter.WriteLog(string.Format("      ExportSysdbIdMAC #### {0}", ex.Message), MessageCenter.LOGLEVEL_ERROR);
            }

            return null;
        }

        #endregion
        #region SYSDB.DEVICE
        /// <summary>
        /// Exports device_base_info to DEVICE.csv through ExportTableByDefine, or counts its rows
        /// in count mode.
        /// </summary>
        public static DataTable ExportSysdbDevice(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "DEVICE";

            // The CInt(0) column adds a fixed value the source lacks, so the column order matches
            // the target.
            string sql = "SELECT id,device_nm,mac,device_ip,fw_version,model_nm,snmpVersion,timeout,retry,privacy,authen,privacypw,authenpw,user_name,portid,pop_flag,pop_threshold,door,restoreflag,outlet_pop,pop_lifo,pop_priority,b_priority,reference_voltage,CInt(0) as outletsequential,max_voltage,min_voltage,max_power_diss,min_power_diss,max_power,min_power,max_current,min_current,device_capacity FROM device_base_info ORDER BY id";

            // Count mode does not apply the ID map, so its total includes devices that an export
            // would drop.
            if (countOnly)
            {
                return GetRowCount(false, con, "device_base_info", sql, "", tblToName, ref ctx);
            }

            // Names and model names are cut to 64 characters.
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();

            colMapping.Add("device_nm", new FieldReplace(64, null));
            colMapping.Add("model_nm", new FieldReplace(64, null));

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            // The map is copied into a Dictionary<object, object>. Its boxed long keys are the
            // form the -2 lookup tries first.
            foreach (Int64 newKey in DbAPI._cvtDevID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtDevID[newKey];
            }
            
            // Device IDs become new IDs. Devices with no new ID are dropped. SNMP protocol names
            // become numeric codes.
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            // -1 is neither a length cap nor a special code, so the plain text map applies.
            // "AES256" gives "4", and text that matches no key stays as read.
            colMapping.Add("privacy", new FieldReplace(-1, new Dictionary<object, object>() { { "NONE", "0" }, { "DES", "1" }, { "AES", "2" }, { "AES192", "3" }, { "AES256", "4" } }));
            colMapping.Add("authen", new FieldReplace(-1, new Dictionary<object, object>() { { "NONE", "0" }, { "MD5", "1" }, { "SHA", "2" }, { "SHA1", "3" } }));

            // System tables go out as UTF-16.
            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #region SYSDB.BANK
        /// <summary>
        /// Same pattern as ExportSysdbDevice for bank_info: names capped at 64 characters and IDs
        /// rewritten through DbAPI._cvtBankID, with unknown IDs dropped.
        /// </summary>
        public static DataTable ExportSysdbBank(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "BANK";

            string sql = "SELECT id,bank_nm,voltage,max_voltage,min_voltage,max_power_diss,min_power_diss,max_power,min_power,max_current,min_current FROM bank_info ORDER BY id";

            if (countOnly)
            {
                return GetRowCount(false, con, "bank_info", sql, "", tblToName, ref ctx);
            }

            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("bank_nm", new FieldReplace(64, null));

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtBankID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtBankID[newKey];
            }
            
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #region SYSDB.LINE
        /// <summary>
        /// Same pattern for line_info, using the line ID map and a 64-character name cap.
        /// </summary>
        public static DataTable ExportSysdbLine(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "LINE";

            string sql = "SELECT id,line_name,max_voltage,min_voltage,max_power,min_power,max_current,min_current FROM line_info ORDER BY id";

            if (countOnly)
            {
                return GetRowCount(false, con, "line_info", sql, "", tblToName, ref ctx);
            }

            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("line_name", new FieldReplace(64, null));

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtLineID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtLineID[newKey];
            }
            
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #region SYSDB.PORT
        /// <summary>
        /// Same pattern for port_info. The CInt(0) outletlock column adds a fixed 0 in the target
        /// position.
        /// </summary>
        public static DataTable ExportSysdbPort(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "PORT";
            string sql = "SELECT id,port_nm,mac,port_confirmation,port_ondelay_time,port_offdelay_time,shutdown_method,CInt(0) as outletlock,max_voltage,min_voltage,max_power_diss,min_power_diss,max_power,min_power,max_current,min_current FROM port_info ORDER BY id";

            if (countOnly)
            {
                return GetRowCount(false, con, "port_info", sql, "", tblToName, ref ctx);
            }

            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("port_nm", new FieldReplace(64, null));

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtPortID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtPortID[newKey];
            }
            
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #region SYSDB.SENSOR
        /// <summary>
        /// Same pattern for device_sensor_info, using the sensor ID map and a 64-character name
        /// cap.
        /// </summary>
        public static DataTable ExportSysdbSensor(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "SENSOR";

            string sql = "SELECT id,sensor_nm,location_type,max_humidity,min_humidity,max_temperature,min_temperature,max_press,min_press FROM device_sensor_info ORDER BY id";

            if (countOnly)
            {
                return GetRowCount(false, con, "device_sensor_info", sql, "", tblToName, ref ctx);
            }

            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("sensor_nm", new FieldReplace(64, null));

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtSensorID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtSensorID[newKey];
            }
            
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #region SYSDB.DSENOSR
        /// <summary>
        /// Exports door_sensor_info. With no name column, only the ID map applies.
        /// </summary>
        public static DataTable ExportSysdbDSensor(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "DOORSENSOR";
            string sql = "SELECT id, dstype FROM door_sensor_info ORDER BY id";

            if (countOnly)
            {
                return GetRowCount(false, con, "door_sensor_info", sql, "", tblToName, ref ctx);
            }

            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtDSensorID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtDSensorID[newKey];
            }
            
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #region SYSDB.SMTP
        /// <summary>
        /// Exports the SMTP settings to SMTP.csv. The flag columns become boolean tokens instead of
        /// numbers.
        /// </summary>
        public static DataTable ExportSysdbSmtp(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "SMTP";
            // Only settings with a server address are exported. The SMTP flags are output as
            // boolean tokens. sslflag is always false, and _Language is always 1.
            string sql = "SELECT CInt(EnableSMTP) as EnableSMTP,ServerAddress,PortId,EmailFrom,EmailTo,CBool(false) as sslflag,CInt(EnableAuth) as EnableAuth,Account,UserPwd,CInt(1) as _Language FROM smtpsetting WHERE Len(ServerAddress)>0";

            if (countOnly)
            {
                // The count reads the whole smtpsetting table, since no filter is passed. The
                // export keeps only rows with a server address.
                return GetRowCount(false, con, "smtpsetting", sql, "", tblToName, ref ctx);
            }

            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            // -3 turns the false value into BOOL_FALSE_AS.
            colMapping.Add("sslflag", new FieldReplace(-3, null));
            // EnableSMTP and EnableAuth become the true token when above 0 and are written without
            // an encloser. For example, 1 gives the true token.
            colMapping.Add("EnableSMTP", new FieldReplace(-4, new Dictionary<object, object>() { { ">", "0"} }));
            colMapping.Add("EnableAuth", new FieldReplace(-4, new Dictionary<object, object>() { { ">", "0"} }));

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #region SYSDB.DEVICEDEFINE
        /// <summary>
        /// Copies devicedefine with no ID map and no column rules. Only the general null, date and
        /// encloser handling applies.
        /// </summary>
        public static DataTable ExportSysdbDeviceDefine(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "DEVICEDEFINE";
            string sql = "SELECT model_nm,dev_ver,first_data,second_data FROM devicedefine";

            if (countOnly)
            {
                return GetRowCount(false, con, "devicedefine", sql, "", tblToName, ref ctx);
            }

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, null, ref ctx);
        }
        #endregion
        #region SYSDB.RACK
        /// <summary>
        /// Exports device_addr_info to RACK.csv, with rack IDs rewritten and the direction set from
        /// the coordinates.
        /// </summary>
        public static DataTable ExportSysdbRackInfo(OleDbConnection con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblToName = "RACK";
            // The RACK output is read by position in ExportTableByDefine. Column 2 becomes N or W
            // from sy/ey, so the select order must not change.
            string sql = "SELECT id,rack_nm,'E' as direction,sy,sx,ey,ex,'' as label FROM device_addr_info";

            if (countOnly)
            {
                return GetRowCount(false, con, "device_addr_info", sql, "", tblToName, ref ctx);
            }

            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtRackID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtRackID[newKey];
            }
            
            // Racks without a new ID are dropped.
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));

            return ExportTableByDefine(false, con, sql, csvFileFolder, tblToName, Encoding.Unicode, colMapping, ref ctx);
        }
        #endregion
        #endregion

        #region Export / Convert DATADB
        /// <summary>
        /// Exports one day of the data database into &lt;root&gt;&lt;relative&gt;&lt;date&gt;\. It
        /// opens MySQL or an OLE DB database according to DATADB_TYPE, exports each history table
        /// family present, then the RCI tables, then optionally the system database. A null from a
        /// history step returns null at once. An exception during the history tables, and any RCI
        /// failure, only leave rows out.
        /// </summary>
        public static DataTable ExportDataDb(bool countOnly, MigrateContext ctx)
        {
            bool isMySQL = false;

            if (ctx._DATADB_TYPE.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
            {
                isMySQL = true;
            }

            // The day folder holds every file of this export.
            string folder = ctx._EXPORT_ROOT + ctx._EXPORT_RELATIVE + ctx._DATA_DATE + "\\";

            if (countOnly)
            {
                MessageCenter.WriteLog(LOG_LEVEL_STAGE, "Counting datadb ..., " + ctx._DATA_DATE);
            }
            else
            {
                MessageCenter.WriteLog(LOG_LEVEL_STAGE, "Exporting datadb ..., " + ctx._DATA_DATE);
            }

            // The connection passed to every step. For OLE DB it is switched to the thermal
            // database for RCI.
            object oConn = null;

            MySqlConnection conMySQL = null;
            OleDbConnection conMsAccess = null;

            DataTable dtTotal = new DataTable();

            dtTotal.Columns.Add("TableName", typeof(string));
            dtTotal.Columns.Add("Rows", typeof(int));
            dtTotal.Columns.Add("CsvSize", typeof(int));
            dtTotal.Columns.Add("Columns", typeof(int));
            dtTotal.Columns.Add("FailedRows", typeof(int));
            dtTotal.Columns.Add("Date", typeof(string));

            try
            {
                #region Prepare Folder

                if (!countOnly)
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    else
                    {
                        // The existing files are listed but not removed. Writers below replace
                        // files of the same name.
                        string[] arrExportedFilePath = Directory.GetFiles(folder);
                    }

                    #region Date list (yyyyMMdd)
                    // With INCLUDE_SYSDB, the numeric keys of data_status.xml are written as a
                    // comma list to DATELIST in the day folder. For example, "20151001,20151002".
                    if (!string.IsNullOrEmpty(ctx._INCLUDE_SYSDB) && Convert.ToInt64(ctx._INCLUDE_SYSDB) > 0)
                    {
                        try
                        {
                            // Only keys that parse as integers are listed. Other keys in the
                            // status file are ignored.
                            Dictionary<string, string> dictStatus = Common.LoadConfig(ctx._EXPORT_ROOT + ".migrate\\data_status.xml");

                            if (dictStatus != null)
                            {
                                StringBuilder sbDates = new StringBuilder();

                                foreach (string date in dictStatus.Keys)
                                {
                                    if(!Common.IsInteger(date))
                                    {
                                        continue;
                                    }

                                    if (sbDates.Length > 0)
                                    {
                                        sbDates.Append(",");
                                    }

                                    sbDates.Append(date);
                                }

                                // DATELIST has no extension and is ASCII. It is written even when
                                // no date qualifies, and is then empty.
                                StreamWriter writer = new StreamWriter(folder + "DATELIST", false, Encoding.ASCII);
                                if (writer != null)
                                {
                                    writer.Write(sbDates.ToString());
                                    writer.Close();
                                    writer.Dispose();
                                    writer = null;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing date list is logged, and the export goes on.
                            if (ctx._worker != null)
                            {
                                ctx._worker.SendLog("      ExportDateList #### " + ex.Message);
                            }

                            MessageCenter.WriteLog("      ExportDateList #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                        }
                    }
                    #endregion
                }
                #endregion
                #region Table name list
                List<string> availTables = new List<string>();

                DataTable dtNumber = null;
                try
                {
                    if (isMySQL)
                    {
                        conMySQL = new MySqlConnection(ctx._DATA_CONNECT);
                        conMySQL.Open();

                        oConn = conMySQL;

                        // For MySQL the date is passed to the table list, and for OLE DB an empty
                        // string.
                        availTables = DbAPI.GetTableNameList(isMySQL, conMySQL, ctx._DATA_DATE);
                    }
                    else
                    {
                        conMsAccess = new OleDbConnection(ctx._DATA_CONNECT);
                        conMsAccess.Open();

                        oConn = conMsAccess;

                        availTables = DbAPI.GetTableNameList(isMySQL, conMsAccess, "");
                    }

                    // A connection that did not open stops the whole DATADB export with null
                    // before any table is read.
                    if (((DbConnection)oConn).State == System.Data.ConnectionState.Closed || ((DbConnection)oConn).State >= System.Data.ConnectionState.Broken)
                    {
                        return null;
                    }

                    // A set of table names, used only to decide which families to export.
                    Dictionary<string, bool> distinctTables = new Dictionary<string, bool>();
                    foreach (string name in availTables)
                    {
                        // MySQL holds one table per day, with an 8-digit date suffix. Cutting the
                        // last 8 characters and lowercasing gives the prefix checked below. For
                        // example, DEV_MIN_PW_PD_20151001 becomes dev_min_pw_pd_.
                        if (isMySQL && name.Length > 8)
                        {
                            string lowerName = name.ToLower().Substring(0, name.Length - 8);

                            distinctTables[lowerName] = true;
                        }
                        else
                        {
                            // On MySQL, names of 8 characters or fewer are kept as read.
                            distinctTables[name] = true;
                        }
                    }
                    #endregion

                    #region Start From table
                    // - dev_min_pw_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("dev_min_pw_pd_"))
                    {
                        // Each family runs only if its table exists. A null from the step ends the
                        // whole export with null.
                        dtNumber = ExportDataDevMin(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - bank_min_pw_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("bank_min_pw_pd_"))
                    {
                        dtNumber = ExportDataBankMin(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - port_min_pw_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("port_min_pw_pd_"))
                    {
                        dtNumber = ExportDataPortMin(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - line_min_pw_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("line_min_pw_pd_"))
                    {
                        dtNumber = ExportDataLineMin(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - dev_hour_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("dev_hour_pd_"))
                    {
                        dtNumber = ExportDataDevHour(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - bank_hour_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("bank_hour_pd_"))
                    {
                        dtNumber = ExportDataBankHour(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - port_hour_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("port_hour_pd_"))
                    {
                        dtNumber = ExportDataPortHour(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - line_hour_pd_yyyyMMdd
                    if (distinctTables.ContainsKey("line_hour_pd_"))
                    {
                        dtNumber = ExportDataLineHour(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - dev_day_pd_pm_yyyyMMdd
                    if (distinctTables.ContainsKey("dev_day_pd_pm_"))
                    {
                        dtNumber = ExportDataDevDay(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - bank_day_pd_pm_yyyyMMdd
                    if (distinctTables.ContainsKey("bank_day_pd_pm_"))
                    {
                        dtNumber = ExportDataBankDay(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - port_day_pd_pm_yyyyMMdd
                    if (distinctTables.ContainsKey("port_day_pd_pm_"))
                    {
                        dtNumber = ExportDataPortDay(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - line_day_pd_pm_yyyyMMdd
                    if (distinctTables.ContainsKey("line_day_pd_pm_"))
                    {
                        dtNumber = ExportDataLineDay(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - rack_hour_thermal_yyyyMMdd
                    if (distinctTables.ContainsKey("rack_hour_thermal_"))
                    {
                        // Thermal tables are scaled in SQL and then cut to whole numbers again by
                        // ExportTableByDefine.
                        dtNumber = ExportDataThermalHour(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - rack_day_thermal_yyyyMMdd
                    if (distinctTables.ContainsKey("rack_day_thermal_"))
                    {
                        dtNumber = ExportDataThermalDay(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // - data_stamps_yyyyMMdd
                    if (distinctTables.ContainsKey("data_stamps_"))
                    {
                        // data_stamps_ runs last among the history tables. It reads INCLUDE_SYSDB
                        // as a number.
                        dtNumber = ExportDataTimestamp(isMySQL, oConn, countOnly, folder, ref ctx);
                        if (dtNumber == null)
                        {
                            return null;
                        }

                        dtTotal.Merge(dtNumber);
                    }

                    // Release MSAccess connection
                    if (conMsAccess != null)
                    {
                        // The OLE DB data connection is closed here so the thermal database can be
                        // opened into the same variable. The MySQL connection stays open for RCI.
                        conMsAccess.Close();
                        conMsAccess.Dispose();
                        conMsAccess = null;
                    }
                    #endregion

                }
                catch (Exception ex)
                {
                    // An exception in any history step is logged, and the export goes on with RCI,
                    // so the result can still be a table.
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog("      ExportDataDb #### " + ex.Message);
                    }

                    MessageCenter.WriteLog("      ExportDataDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                }

                #region Rci from ThermalDB
                try
                {
                    // On Access, RCI data comes from datadb\thermaldb.mdb next to the system
                    // database. On MySQL the data connection is reused.
                    if (!isMySQL)
                    {
                        string tmpConnect = ctx._SYSDB;

                        tmpConnect = tmpConnect.Replace("sysdb.mdb", "datadb\\thermaldb.mdb");
                        tmpConnect = tmpConnect.Replace("<SYSDB_PASSWORD>", "<THERMALDB_PASSWORD>");

                        conMsAccess = new OleDbConnection(tmpConnect);
                        conMsAccess.Open();

                        oConn = conMsAccess;
                    }

                    // - rci_hour_yyyyMMdd
                    dtNumber = ExportDataRciHour(isMySQL, oConn, countOnly, folder, ref ctx);
                    // RCI failures only leave rows out. They do not stop the export.
                    if (dtNumber != null)
                    {
                        dtTotal.Merge(dtNumber);
                    }

                    // - rci_day_yyyyMMdd
                    dtNumber = ExportDataRciDay(isMySQL, oConn, countOnly, folder, ref ctx);
                    if (dtNumber != null)
                    {
                        dtTotal.Merge(dtNumber);
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog("      ExportThermalDb #### " + ex.Message);
                    }

                    MessageCenter.WriteLog("      ExportThermalDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                }
                #endregion

                #region Sysdb in /datadb/yyyyMMdd/sysdb/
                // When INCLUDE_SYSDB is above 0, the system database is also exported into
                // <relative><date>\ for this day.
                if (!string.IsNullOrEmpty(ctx._INCLUDE_SYSDB) && Convert.ToInt64(ctx._INCLUDE_SYSDB) > 0)
                {
                    // The sysdb files land beside the data files in the day folder, not in a
                    // subfolder.
                    dtNumber = ExportSysDb(countOnly, ctx._EXPORT_RELATIVE + ctx._DATA_DATE + "\\", ctx);
                    if (dtNumber != null)
                    {
                        dtTotal.Merge(dtNumber);
                    }
                }
                #endregion
                if (countOnly)
                {
                    MessageCenter.WriteLog(LOG_LEVEL_STAGE, "    Datadb counted");
                }
                else
                {
                    MessageCenter.WriteLog(LOG_LEVEL_STAGE, "    Datadb exported successfully, " + ctx._DATA_DATE);
                }

                return dtTotal;
            }
            catch (Exception ex)
            {
                if (ctx._worker != null)
                {
                    ctx._worker.SendLog("      ExportDataDb #### " + ex.Message);
                }

                MessageCenter.WriteLog("      ExportDataDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);

                return null;
            }
            finally
            {
                try
                {
                    // Closes whichever connections are still open: the thermal or data OLE DB
                    // connection, or the MySQL one.
                    if (conMsAccess != null)
                    {
                        conMsAccess.Close();
                        conMsAccess.Dispose();
                    }

                    if (conMySQL != null)
                    {
                        conMySQL.Close();
                        conMySQL.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (ctx._worker != null)
                    {
                        ctx._worker.SendLog("      ExportDataDb #### " + ex.Message);
                    }

                    MessageCenter.WriteLog("      ExportDataDb #### " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
                }
            }
        }

        #region {MSAccess, MySQ} HISTORY_MIN_<Type>
        /// <summary>
        /// Exports one day of per-device minute data. MySQL reads the dated table and OLE DB the
        /// undated one. The output is always named with the date, written as ASCII, with device IDs
        /// rewritten.
        /// </summary>
        public static DataTable ExportDataDevMin(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "DEV_MIN_PW_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            // On Access the table has no date suffix. The output is always named with the date,
            // such as DEV_MIN_PW_PD_20151001.
            string sql = "SELECT ID,POWER,POWER_CONSUMPTION,INSERT_TIME,NULL as VOLTAGE,NULL as ECURRENT FROM " + tblFromNameFull;

            // The count uses the source table and reports the dated output name.
            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtDevID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtDevID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            // The query column is ID. Matching is without regard to case, so the "id" rule
            // applies.
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            // History CSV files are written as ASCII, while system tables use UTF-16.
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevMin for bank minute data, using the bank ID map.
        /// </summary>
        public static DataTable ExportDataBankMin(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "BANK_MIN_PW_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER,POWER_CONSUMPTION,INSERT_TIME,NULL as VOLTAGE,NULL as ECURRENT FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtBankID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtBankID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevMin for port minute data, using the port ID map.
        /// </summary>
        public static DataTable ExportDataPortMin(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "PORT_MIN_PW_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER,POWER_CONSUMPTION,INSERT_TIME,NULL as VOLTAGE,NULL as ECURRENT FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtPortID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtPortID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevMin for line minute data, using the line ID map.
        /// </summary>
        public static DataTable ExportDataLineMin(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "LINE_MIN_PW_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER,POWER_CONSUMPTION,INSERT_TIME,NULL as VOLTAGE,NULL as ECURRENT FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtLineID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtLineID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }
        #endregion
        #region {MSAccess, MySQL} HISTORY_HOUR_<Type>
        /// <summary>
        /// Hour rows carry consumption, maximum power and time, plus four NULL placeholder columns.
        /// IDs are rewritten through the device map.
        /// </summary>
        public static DataTable ExportDataDevHour(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "DEV_HOUR_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,INSERT_TIME,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtDevID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtDevID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevHour for bank hour data, using the bank ID map.
        /// </summary>
        public static DataTable ExportDataBankHour(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "BANK_HOUR_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,INSERT_TIME,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtBankID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtBankID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevHour for port hour data, using the port ID map.
        /// </summary>
        public static DataTable ExportDataPortHour(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "PORT_HOUR_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,INSERT_TIME,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtPortID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtPortID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevHour for line hour data, using the line ID map.
        /// </summary>
        public static DataTable ExportDataLineHour(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "LINE_HOUR_PD_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,INSERT_TIME,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtLineID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtLineID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }
        #endregion
        #region {MSAccess, MySQL} HISTORY_DAY_<Type>
        /// <summary>
        /// Day rows have no time column: consumption and maximum power, plus four NULL
        /// placeholders. IDs are rewritten through the device map.
        /// </summary>
        public static DataTable ExportDataDevDay(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "DEV_DAY_PD_PM_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtDevID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtDevID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevDay for bank day data, using the bank ID map.
        /// </summary>
        public static DataTable ExportDataBankDay(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "BANK_DAY_PD_PM_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtBankID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtBankID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevDay for port day data, using the port ID map.
        /// </summary>
        public static DataTable ExportDataPortDay(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "PORT_DAY_PD_PM_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtPortID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtPortID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataDevDay for line day data, using the line ID map.
        /// </summary>
        public static DataTable ExportDataLineDay(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "LINE_DAY_PD_PM_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "SELECT ID,POWER_CONSUMPTION,POWER_MAX,NULL as VOLTAGE_MIN,NULL as VOLTAGE_MAX,NULL as CURRENT_MIN,NULL as CURRENT_MAX FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtLineID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtLineID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("id", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }
        #endregion
        #region {MSAccess, MySQL} HISTORY_RACK_*_<Date>
        /// <summary>
        /// Exports rack hour thermal peaks scaled by 10000, with RACK_ID rewritten through the rack
        /// map.
        /// </summary>
        public static DataTable ExportDataThermalHour(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "RACK_HOUR_THERMAL_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }


            string sql = "";
            if (isMySQL)
            {
                // The thermal peaks are scaled by 10000 and floored. For example, 21.5 becomes
                // 215000. The unused minimum and maximum columns are selected as NULL so the
                // column count fixed by the output is kept.
                sql = "SELECT RACK_ID,FLOOR((10000)*INTAKEPEAK),FLOOR((10000)*EXHAUSTPEAK),FLOOR((10000)*DIFFERENCEPEAK),INSERT_TIME,NULL as INTAKE_T_MIN,NULL as EXHAUST_T_MIN,NULL as FLOOR_T_MIN,NULL as FLOOR_T_MAX,NULL as INTAKE_H_MIN,NULL as INTAKE_H_MAX,NULL as FLOOR_P_MIN,NULL as FLOOR_P_MAX FROM " + tblFromNameFull;
            }
            else
            {
                // Here the value is multiplied by CLng(10000) without flooring. The fraction is
                // cut later in ExportTableByDefine.
                sql = "SELECT RACK_ID,CLng(10000)*INTAKEPEAK,CLng(10000)*EXHAUSTPEAK,CLng(10000)*DIFFERENCEPEAK,INSERT_TIME,NULL as INTAKE_T_MIN,NULL as EXHAUST_T_MIN,NULL as FLOOR_T_MIN,NULL as FLOOR_T_MAX,NULL as INTAKE_H_MIN,NULL as INTAKE_H_MAX,NULL as FLOOR_P_MIN,NULL as FLOOR_P_MAX FROM " + tblFromNameFull;
            }

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtRackID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtRackID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            // Thermal rows are keyed by RACK_ID, not id. A rack missing from the rack map drops
            // the row.
            colMapping.Add("RACK_ID", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }

        /// <summary>
        /// Same as ExportDataThermalHour for the day table, which has no INSERT_TIME column.
        /// </summary>
        public static DataTable ExportDataThermalDay(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "RACK_DAY_THERMAL_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string sql = "";
            if (isMySQL)
            {
                sql = "SELECT RACK_ID,FLOOR((10000)*INTAKEPEAK),FLOOR((10000)*EXHAUSTPEAK),FLOOR((10000)*DIFFERENCEPEAK),NULL as INTAKE_T_MIN,NULL as EXHAUST_T_MIN,NULL as FLOOR_T_MIN,NULL as FLOOR_T_MAX,NULL as INTAKE_H_MIN,NULL as INTAKE_H_MAX,NULL as FLOOR_P_MIN,NULL as FLOOR_P_MAX FROM " + tblFromNameFull;
            }
            else
            {
                sql = "SELECT RACK_ID,CLng(10000)*INTAKEPEAK,CLng(10000)*EXHAUSTPEAK,CLng(10000)*DIFFERENCEPEAK,NULL as INTAKE_T_MIN,NULL as EXHAUST_T_MIN,NULL as FLOOR_T_MIN,NULL as FLOOR_T_MAX,NULL as INTAKE_H_MIN,NULL as INTAKE_H_MAX,NULL as FLOOR_P_MIN,NULL as FLOOR_P_MAX FROM " + tblFromNameFull;
            }

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            Dictionary<object, object> dictIDMap = new Dictionary<object, object>();
            foreach (Int64 newKey in DbAPI._cvtRackID.Keys)
            {
                dictIDMap[newKey] = DbAPI._cvtRackID[newKey];
            }
            
            Dictionary<string, FieldReplace> colMapping = new Dictionary<string, FieldReplace>();
            colMapping.Add("RACK_ID", new FieldReplace(-2, dictIDMap));
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, colMapping, ref ctx);
        }
        #endregion
        #region {MSAccess, MySQL} DATA_STAMPS
        /// <summary>
        /// Exports the polling time stamps for the day, adding a DAILYBAK column built from
        /// DATA_DATE.
        /// </summary>
        public static DataTable ExportDataTimestamp(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            string tblFromName = "DATA_STAMPS_";

            string tblFromNameFull = "";
            if (!isMySQL)
            {
                tblFromNameFull = tblFromName;
            }
            else
            {
                tblFromNameFull = tblFromName + ctx._DATA_DATE;
            }

            string strDailyBack = ctx._DATA_DATE;

            if (strDailyBack.IndexOf("-") < 0)
            {
                strDailyBack = strDailyBack.Insert(6, "-");
                strDailyBack = strDailyBack.Insert(4, "-");
                strDailyBack = strDailyBack + " 00:00:00";
            }

            // With INCLUDE_SYSDB the DAILYBAK column is NULL. Otherwise it is the working day as a
            // quoted literal. For example, 20151001 becomes '2015-10-01 00:00:00'.
            if (Convert.ToInt64(ctx._INCLUDE_SYSDB) > 0)
            {
                strDailyBack = "NULL";
            }
            else
            {
                strDailyBack = "'" + strDailyBack + "'";
            }


            string sql = "";
            // The constant is selected as a column, so every output row carries the same DAILYBAK
            // value.
            sql = "SELECT LASTPOLLING,LASTHOUR,LASTDAY," + strDailyBack + " as DAILYBAK FROM " + tblFromNameFull;

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, tblFromNameFull, sql, "", tblFromName + ctx._DATA_DATE, ref ctx);
            }

            // No column rules apply. The stamps are written as read, and an empty result still
            // leaves an empty file.
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblFromName + ctx._DATA_DATE, Encoding.ASCII, null, ref ctx);
        }
        #endregion
        #region {MSAccess, MySQL} RCI_HOURLY("ThermalDB.RCI_HOUR_YYYYMMDD", "MigrateDB.RciHour")
        /// <summary>
        /// Exports the hourly RCI rows of the working day from RCI_HOURLY to RCI_HOUR_&lt;date&gt;.
        /// </summary>
        public static DataTable ExportDataRciHour(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            // The working day becomes a half-open range, [day 00:00, next day 00:00). For example,
            // 20151001 gives 2015-10-01 00:00:00 to 2015-10-02 00:00:00. Access needs #…# literals
            // and MySQL needs quotes.
            string tblFromName = ctx._DATA_DATE;
            tblFromName = tblFromName.Insert(6, "-");
            tblFromName = tblFromName.Insert(4, "-");
            tblFromName = tblFromName + " 00:00:00";

            DateTime dateTo = Common.String2DateTime(tblFromName);
            dateTo = dateTo.AddDays(1);

            // tblToName holds the end of the range, not a table name.
            string tblToName = dateTo.ToString("yyyy-MM-dd HH:mm:ss");
            // The output name. For example, RCI_HOUR_20151001.
            string tblToNameFull = "RCI_HOUR_" + ctx._DATA_DATE;

            string filter = "INSERT_TIME >= #" + tblFromName + "# AND INSERT_TIME < #" + tblToName + "#";
            if (isMySQL)
            {
                filter = "INSERT_TIME >= '" + tblFromName + "' AND INSERT_TIME < '" + tblToName + "'";
            }

            string sql = "";
            if (isMySQL)
            {
                // All RCI rows are tied to the room ID -2546, which is ROOM_MIN. RCI values are
                // scaled by 10000 and made whole numbers.
                sql = "SELECT (-2546) as ID,FLOOR((10000)*(RCI_HIGH)) as RCI_HIGH,FLOOR((10000)*(RCI_LO)) as RCI_LO,date_format(INSERT_TIME, '%Y-%m-%d %H:%i:%s') as INSERT_TIME FROM RCI_HOURLY WHERE " + filter;
            }
            else
            {
                // As in MySQL, the value is scaled first and then floored (Int).
                sql = "SELECT CInt(-2546) as ID,Int(10000*RCI_HIGH) as RCI_HIGH,Int(10000*RCI_LO) as RCI_LO,FORMAT(INSERT_TIME, 'yyyy-mm-dd hh:nn:ss') as INSERT_TIME FROM RCI_HOURLY WHERE " + filter;
            }

            if (countOnly)
            {
                // The count passes the source table and the filter to GetRowCount.
                return GetRowCount(isMySQL, con, "RCI_HOURLY", sql, filter, tblToNameFull, ref ctx);
            }

            // Column 3, INSERT_TIME, is reduced to its hour inside ExportTableByDefine because the
            // name starts with RCI_HOUR_.
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblToNameFull, Encoding.ASCII, null, ref ctx);
        }
        #endregion
        #region {MSAccess, MySQL} RCI_DAILY("ThermalDB.RCI_DAY_YYYYMMDD", "MigrateDB.RciDay")
        /// <summary>
        /// Exports the daily RCI rows of the working day from RCI_DAILY to RCI_DAY_&lt;date&gt;.
        /// </summary>
        public static DataTable ExportDataRciDay(bool isMySQL, object con, bool countOnly, string csvFileFolder, ref MigrateContext ctx)
        {
            // DATA_DATE must be yyyyMMdd without dashes here; the inserts at indexes 6 and 4
            // assume that form.
            string tblFromName = ctx._DATA_DATE;
            tblFromName = tblFromName.Insert(6, "-");
            tblFromName = tblFromName.Insert(4, "-");
            tblFromName = tblFromName + " 00:00:00";

            DateTime dateTo = Common.String2DateTime(tblFromName);
            dateTo = dateTo.AddDays(1);

            string tblToName = dateTo.ToString("yyyy-MM-dd HH:mm:ss");
            // The output name. For example, RCI_DAY_20151001. This table has no time column.
            string tblToNameFull = "RCI_DAY_" + ctx._DATA_DATE;

            string filter = "INSERT_TIME >= #" + tblFromName + "# AND INSERT_TIME < #" + tblToName + "#";
            if (isMySQL)
            {
                filter = "INSERT_TIME >= '" + tblFromName + "' AND INSERT_TIME < '" + tblToName + "'";
            }

            string sql = "";
            if (isMySQL)
            {
                sql = "SELECT (-2546) as ID,FLOOR((10000)*(RCI_HIGH)) as RCI_HIGH,FLOOR((10000)*(RCI_LO)) as RCI_LO FROM RCI_DAILY WHERE " + filter;
            }
            else
            {
                sql = "SELECT CInt(-2546) as ID,Int(10000*RCI_HIGH) as RCI_HIGH,Int(10000*RCI_LO) as RCI_LO FROM RCI_DAILY WHERE " + filter;
            }

            if (countOnly)
            {
                return GetRowCount(isMySQL, con, "RCI_DAILY", sql, filter, tblToNameFull, ref ctx);
            }

            // No column rules apply. The values are written as the query returns them.
            return ExportTableByDefine(isMySQL, con, sql, csvFileFolder, tblToNameFull, Encoding.ASCII, null, ref ctx);
        }
        #endregion

        #endregion
    }
}
