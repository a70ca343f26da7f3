// Stand-in for the Access (Jet) engine behind System.Data.OleDb, compiled only where the OS is not
// Windows: Mono does not implement OleDb. Each "Data Source=...mdb" is a SQLite file at that path,
// read through Mono.Data.Sqlite; the password part of the string is not used. The Jet SQL the code
// sends is answered as Jet would: #date# literals, FORMAT(x, 'yyyymmdd' / 'yyyy-mm-dd' /
// 'yyyy-mm-dd hh:nn:ss'), CInt, CLng, CBool, Len and Int. Only the members the code calls.
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        SmallInt = 2, Integer = 3, Single = 4, Double = 5, Currency = 6, Date = 7, BSTR = 8,
        Boolean = 11, Decimal = 14, TinyInt = 16, UnsignedTinyInt = 17, UnsignedSmallInt = 18,
        UnsignedInt = 19, BigInt = 20, UnsignedBigInt = 21, Filetime = 64, Binary = 128, Char = 129,
        WChar = 130, Numeric = 131, DBDate = 133, DBTime = 134, DBTimeStamp = 135, VarNumeric = 139,
        VarChar = 200, LongVarChar = 201, VarWChar = 202, LongVarWChar = 203, VarBinary = 204,
        LongVarBinary = 205,
    }

    public sealed class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbConnection : DbConnection
    {
        private SqliteConnection _db = new SqliteConnection();

        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(JetFormat));
            SqliteFunction.RegisterFunction(typeof(JetCInt));
            SqliteFunction.RegisterFunction(typeof(JetCLng));
            SqliteFunction.RegisterFunction(typeof(JetCBool));
            SqliteFunction.RegisterFunction(typeof(JetLen));
            SqliteFunction.RegisterFunction(typeof(JetInt));
        }

        public OleDbConnection()
        {
        }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database { get { return ""; } }
        public override string DataSource { get { return FilePath(); } }
        public override string ServerVersion { get { return "04.00.0000"; } }
        public override ConnectionState State { get { return _db.State; } }
        internal SqliteConnection Sqlite { get { return _db; } }

        /// <summary>The Data Source file with '/' separators; SQLite itself does not map '\'.</summary>
        private string FilePath()
        {
            Match m = Regex.Match(ConnectionString ?? "", @"Data Source\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim().Trim('"', '\'').Replace('\\', '/') : "";
        }

        public override void Open()
        {
            // Jet refuses a file that does not exist; SQLite would create an empty one.
            string path = FilePath();
            // A missing file throws FileNotFoundException here, whereas OleDb reports provider
            // errors as OleDbException.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Could not find file '" + path + "'.", path);
            }
            _db.ConnectionString = "Data Source=" + path + ";Version=3;";
            _db.Open();
        }

        public override void Close()
        {
            _db.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _db.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand("", this);
        }

        public new OleDbCommand CreateCommand()
        {
            return new OleDbCommand("", this);
        }

        /// <summary>Tables: TABLE_NAME and TABLE_TYPE ("TABLE") of each user table.</summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            // The schema and restrictions arguments are ignored. Every call lists user tables with
            // only these two columns, while OleDb honours the schema Guid and returns more
            // columns.
            DataTable dt = new DataTable("Tables");
            dt.Columns.Add("TABLE_NAME", typeof(string));
            dt.Columns.Add("TABLE_TYPE", typeof(string));
            using (SqliteCommand cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name", _db))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    dt.Rows.Add(r.GetString(0), "TABLE");
                }
            }
            return dt;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _db.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class OleDbCommand : DbCommand
    {
        private readonly SqliteCommand _cmd = new SqliteCommand();
        private OleDbConnection _connection;

        public OleDbCommand()
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            _connection = connection;
        }

        public override string CommandText { get; set; }
        /// <summary>
        /// CommandTimeout starts at 0, not 30 as in OleDb, and CommandType starts at 0, not Text.
        /// Neither value reaches the SQLite command.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new OleDbConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (OleDbConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return _cmd.Parameters; } }
        /// <summary>
        /// The transaction set here is never handed to the SQLite command, unlike in OleDb.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>Jet's #yyyy-MM-dd HH:mm:ss# literals become SQLite text dates.</summary>
        private SqliteCommand Prepared()
        {
            _cmd.Connection = _connection.Sqlite;
            _cmd.CommandText = Regex.Replace(CommandText, @"#(\d{4}-\d{1,2}-\d{1,2}[^#]*)#", "'$1'");
            return _cmd;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Prepared().ExecuteReader(behavior);
        }

        public override object ExecuteScalar()
        {
            return Prepared().ExecuteScalar();
        }

        public override int ExecuteNonQuery()
        {
            return Prepared().ExecuteNonQuery();
        }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return _cmd.CreateParameter();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cmd.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class OleDbDataAdapter : DbDataAdapter
    {
        public new OleDbCommand SelectCommand
        {
            get { return (OleDbCommand)base.SelectCommand; }
            set { base.SelectCommand = value; }
        }
    }

    /// <summary>Jet's FORMAT for dates: mm is the month, nn the minutes, hh the 24-hour hour.</summary>
    [SqliteFunction(Name = "FORMAT", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class JetFormat : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull)
            {
                return DBNull.Value;
            }
            DateTime value = Convert.ToDateTime(args[0], CultureInfo.InvariantCulture);
            string format = Convert.ToString(args[1]).ToLowerInvariant().Replace("mm", "MM").Replace("nn", "mm").Replace("hh", "HH");
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>CInt and CLng round halves to even, as Jet does.</summary>
    [SqliteFunction(Name = "CINT", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class JetCInt : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] == null || args[0] is DBNull ? (object)DBNull.Value : (long)Math.Round(Convert.ToDouble(args[0], CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Int takes the floor: Int(-0.5) is -1.</summary>
    [SqliteFunction(Name = "INT", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class JetInt : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] == null || args[0] is DBNull ? (object)DBNull.Value : (long)Math.Floor(Convert.ToDouble(args[0], CultureInfo.InvariantCulture));
        }
    }

    [SqliteFunction(Name = "CLNG", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class JetCLng : JetCInt
    {
    }

    /// <summary>CBool: false for 0 or "false", true otherwise; written as 1 or 0.</summary>
    [SqliteFunction(Name = "CBOOL", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class JetCBool : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            string text = Convert.ToString(args[0], CultureInfo.InvariantCulture).Trim();
            double number;
            bool isTrue = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number != 0 : !text.Equals("false", StringComparison.OrdinalIgnoreCase);
            return isTrue ? 1L : 0L;
        }
    }

    [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class JetLen : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] == null || args[0] is DBNull ? (object)DBNull.Value : (long)Convert.ToString(args[0]).Length;
        }
    }
}
