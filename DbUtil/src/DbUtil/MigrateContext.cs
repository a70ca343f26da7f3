using ProcessUtil;

namespace DbUtil
{
    /// <summary>
    /// The settings of one export run, as DbWorker.ToDo reads them from the worker's parameters
    /// (or DbMigrate sets them for an estimate), and the run's shared row counter.
    /// </summary>
    public class MigrateContext
    {
        public string _SYSDB;
        public string _DATADB_TYPE;
        public string _DATADB_NAME;
        public string _EXPORT_ROOT;
        public string _EXPORT_RELATIVE;
        public string _COL_DELIMITER;
        public string _TEXT_ENCLOSER;
        public string _NULL_FIELD;
        public string _LINE_FEED;
        public string _DATA_CONNECT;
        public string _DATA_DATE;
        public string _LOG_LAST_FILE;
        public string _INCLUDE_SYSDB;
        // BOOLTRUEAS is optional (DbMigrate never sends it): booleans are written as true/false then.
        public string _BOOL_TRUE_AS = "true";
        public string _BOOL_FALSE_AS = "false";

        public long _LOG_LAST_COUNT;
        public long _LOG_LAST_ID;
        public long _LOG_LAST_TUID;
        /// <summary>Rows handled so far; a field, so that it can be passed to Interlocked.</summary>
        public long _rowsCounter;

        public ProcessWorker _worker;
    }
}
