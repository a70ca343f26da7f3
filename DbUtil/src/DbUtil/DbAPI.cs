/*
 * Provides the shared helpers for migrating a monitoring database into dated, encrypted backup
 * files. It covers row-count based size estimates and discovery of which days have data, either in
 * MySQL tables or in per-day Access files. It also remaps old device, rack, bank, port, line,
 * sensor and door-sensor IDs into a new ID space. ConvertAllID fills the static maps below and
 * writes each one as a text code book; GetAllIDDirectory hands out those same maps and
 * SetAllIDDirectory swaps them in, so every caller shares one process-wide state. A backup is
 * built by BuildDailyBackup, which assembles header fields and calls PackFolderWithHeader; that
 * method encodes the fields with EncryptHeader, zips the folder, and writes the header, the
 * RC4-encrypted zip and an MD5 digest, and DecryptHeader reads such a header back.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using EncryptUtil;
using ICSharpCode.SharpZipLib.Zip;
using MySql.Data.MySqlClient;
using PublicUtil;

namespace DbUtil
{
	public class DbAPI
	{
		/// <summary>
		/// When true, PackFolderWithHeader deletes its intermediate zip and, if asked, the source
		/// folder after writing the backup; set it false to keep them for inspection.
		/// </summary>
		public static bool _deleteTempFiles = true;
		public static string minSrcDbVersion = "1.4.1.6";
		/// <summary>
		/// Written into every backup header built by BuildDailyBackup under the SYSVERSION key.
		/// </summary>
		public static string minDestDcSysVersion = "1.0.095";
		public static long _roomSize = 2L;

		/// <summary>
		/// Old-to-new ID maps shared by the whole process. ConvertAllID clears and refills them,
		/// SetAllIDDirectory replaces them wholesale, and GetAllIDDirectory returns these very
		/// objects rather than copies. Keys are IDs read from the source database, and each map
		/// keeps insertion order, which follows the ORDER BY id of its query.
		/// </summary>
		public static OrderedDictionary _cvtRackID = new OrderedDictionary();
		public static OrderedDictionary _cvtDevID = new OrderedDictionary();
		public static OrderedDictionary _cvtBankID = new OrderedDictionary();
		public static OrderedDictionary _cvtPortID = new OrderedDictionary();
		public static OrderedDictionary _cvtSensorID = new OrderedDictionary();
		public static OrderedDictionary _cvtLineID = new OrderedDictionary();
		public static OrderedDictionary _cvtDSensorID = new OrderedDictionary();
		/// <summary>
		/// New device ID to MAC value, and new device ID to new rack ID; both are keyed by the
		/// converted IDs, not the originals.
		/// </summary>
		public static OrderedDictionary _newDev2MAC = new OrderedDictionary();
		public static OrderedDictionary _newDev2NewRack = new OrderedDictionary();
		public static OrderedDictionary _validGroups = new OrderedDictionary();

		/// <summary>
		/// Name prefixes of the per-day data tables. GetDataDates queries each one and reads the
		/// last eight characters of every matching table name as the day.
		/// </summary>
		public static readonly string[] _tblPrefix = {"dev_min_pw_pd_",
													  "dev_hour_pd_",
													  "dev_day_pd_pm_",
													  "bank_min_pw_pd_",
													  "bank_hour_pd_",
													  "bank_day_pd_pm_",
													  "port_min_pw_pd_",
													  "port_hour_pd_",
													  "port_day_pd_pm_",
													  "line_min_pw_pd_",
													  "line_hour_pd_",
													  "line_day_pd_pm_",
													  "sensor_min_thp_",
													  "rack_hour_thermal_",
													  "rack_day_thermal_",
													  "rci_hour_",
													  "rci_hourly",
													  "rci_day_",
													  "rci_daily",
													  "rackeffect",
													  "data_stamps_",
													  "lastconsumption",
													  "sys_info"};

		/// <summary>
		/// Per-row size weights that Estimate multiplies by row counts to approximate output size.
		/// Keys are uppercase, and families split by number keep their trailing underscore
		/// (DEV_HOUR_PD_), because Estimate cuts the numeric suffix but leaves the underscore.
		/// Tables without an entry add nothing.
		/// </summary>
		public static readonly Dictionary<string, double> _avgStorage = new Dictionary<string, double>()
		{
				{"DEV_MIN_PW_PD_",30},
				{"BANK_MIN_PW_PD_", 30 },
				{"PORT_MIN_PW_PD_", 30 },
				{"DEV_HOUR_PD_", 34},
				{"BANK_HOUR_PD_", 34},
				{"PORT_HOUR_PD_", 34},
				{"DEV_DAY_PD_PM_", 32},
				{"BANK_DAY_PD_PM_", 32},
				{"PORT_DAY_PD_PM_", 32},
				{"RACK_HOUR_THERMAL_", 49},
				{"RACK_DAY_THERMAL_", 47},
				{"DATA_STAMPS_", 91},
				{"RCI_HOUR_", 42},
				{"RCI_DAY_", 23},
				{"SYSTEMPARAMETER", 24},
				{"HISTORYPWD", 71},
				{"DATACENTER", 46},
				{"BUILDING", 45},
				{"FLOOR", 42},
				{"ROOM", 42},
				{"INSTALL_TOPO", 11},
				{"DEVICE", 203},
				{"IDMAC", 25},
				{"BANK",60},
				{"LINE",42},
				{"PORT",83},
				{"SENSOR",56},
				{"DOORSENSOR",11},
				{"SMTP",42},
				{"DEVICEDEFINE",412},
				{"DATAGROUP",24},
				{"GROUPDETAIL",10},
				{"SYSUSER",204},
				{"USERDEVICEMAP",6},
				{"USERGROUPMAP",6},
				{"LOGRECORDS",127},
		};

#region Constants

		//Database Type:
		public static readonly int DATADBTYPE_DERBY = 100;
		/// <summary>
		/// Type code for MySQL; the Derby code above is the one BuildDailyBackup writes into the
		/// DBTYPE header field.
		/// </summary>
		public static readonly int DATADBTYPE_MYSQL = 200;

		//Transportation Algorithm
		public static readonly string ALG_VER = "2";

		//delimit character
		public static readonly char PARA_DELIMIT = (char)0x1E;

		//backup header:
		public static readonly string HEADINFO_DBVERSION = "DBVERSION";
		/// <summary>
		/// Header key names. EncryptHeader writes each pair as delimiter, key, '=', value and
		/// DecryptHeader splits at the first '=', so keys must not contain '=' and neither keys nor
		/// values may contain the 0x1E delimiter.
		/// </summary>
		public static readonly string HEADINFO_SYSVERSION = "SYSVERSION";
		public static readonly string HEADINFO_CREATEDBY = "CREATEDBY";
		public static readonly string HEADINFO_ALG = "ALG";

		public static readonly string HEADINFO_DBTYPE = "DBTYPE";
		public static readonly string HEADINFO_DBHOST = "DBHOST";
		public static readonly string HEADINFO_SERVERID = "SERVERID";
		public static readonly string HEADINFO_DBPORT = "DBPORT";
		public static readonly string HEADINFO_DBUSER = "DBUSER";
		public static readonly string HEADINFO_DBPWD = "DBPWD";
		public static readonly string HEADINFO_DBSIZE = "DBSIZE";
		public static readonly string HEADINFO_DBDATETIME = "DBDATETIME";

		public static readonly string HEADINFO_BAKTYPE = "BAKTYPE";
		public static readonly string HEADINFO_OSNAME = "OSNAME";
		public static readonly string HEADINFO_BAKLOCATION = "BAKLOCATION";
		public static readonly string HEADINFO_BAKDEFAULT = "BAKDEFAULT";
		public static readonly string HEADINFO_BAKPATH = "BAKPATH";

		public static readonly string HEADINFO_REMOTEHOST = "REMOTEHOST";
		public static readonly string HEADINFO_REMOTEUSR = "REMOTEUSR";
		public static readonly string HEADINFO_REMOTEPWD = "REMOTEPWD";
		public static readonly string HEADINFO_REMOTEFOLDER = "REMOTEFOLDER";

		// 1024-byte header mask key (placeholder, supply the real key bytes)
		public static readonly byte[] b_mark_newversion = new byte[1024];

#endregion Constants

#region Estimate or IdType

		/// <summary>
		/// Adds an estimate for every row of result to csvSize; result needs TableName and Rows
		/// columns. Each name is trimmed and uppercased, and a purely numeric part after the last
		/// underscore is cut off while the underscore stays: DEV_HOUR_PD_123 becomes DEV_HOUR_PD_,
		/// so 1000 rows add 34 * 1000 = 34000. Any name starting with LOGRECORDS uses the
		/// LOGRECORDS weight, and names with no entry add nothing. The total accumulates onto the
		/// caller's value rather than starting from zero.
		/// </summary>
		public static void Estimate(DataTable result, ref double csvSize)
		{
			for (int Index = 0; Index < result.Rows.Count; Index++)
			{
				string tblName = Convert.ToString(result.Rows[Index]["TableName"]).Trim().ToUpper();
				long rows = Convert.ToInt64(result.Rows[Index]["Rows"]);

				int tblSeparator = tblName.LastIndexOf("_");
				// The range check skips names that end in an underscore, where there is no suffix
				// to test.
				if (tblSeparator >= 0 && tblSeparator < tblName.Length - 1)
				{
					string tblSuffix = tblName.Substring(tblSeparator + 1);
					if (Common.IsInteger(tblSuffix))
					{
						tblName = tblName.Substring(0, tblSeparator + 1);
					}
				}
				if(tblName.StartsWith("LOGRECORDS")){
					
					csvSize += _avgStorage["LOGRECORDS"] * rows;
				}else 
				if (_avgStorage.ContainsKey(tblName))
				{
					csvSize += _avgStorage[tblName] * rows;
				}
			}
		}

		/// <summary>
		/// Same estimate for a single table, returned truncated to a whole number. Unlike the
		/// DataTable overload, the name is neither trimmed nor uppercased, so only uppercase names
		/// find a weight. For example, ROOM with 10 rows returns 42 * 10 = 420.
		/// </summary>
		public static long Estimate(string tblName, long rows)
		{
			double csvSize = 0;

			string tblPureName = tblName;
			int tblSeparator = tblPureName.LastIndexOf("_");
			if (tblSeparator >= 0 && tblSeparator < tblPureName.Length - 1)
			{
				string tblSuffix = tblPureName.Substring(tblSeparator + 1);
				if (Common.IsInteger(tblSuffix))
				{
					tblPureName = tblPureName.Substring(0, tblSeparator + 1);
				}
			}
			
			
			if(tblName.StartsWith("LOGRECORDS")){

				csvSize += _avgStorage["LOGRECORDS"] * rows;
			}else if (_avgStorage.ContainsKey(tblPureName))
			{
				csvSize += _avgStorage[tblPureName] * rows;
			}
			return (long)csvSize;
		}

		/// <summary>
		/// Get Current Mdb Path based on DateTime
		/// </summary>
		/// <param name="dataTime"></param>
		/// <returns></returns>
		public static string GetMdbPath(DateTime dataTime)
		{
			//get current DateTime as ndatadb_yyyyMMdd.mdb
			//get access database file name
			string mdb_path = AppDomain.CurrentDomain.BaseDirectory + "datadb";
			// BaseDirectory plus the folder name never ends in a separator, so one is appended
			// here. The folder is created on demand, so calling this has a side effect even if the
			// file is never opened.
			if (mdb_path[mdb_path.Length - 1] != Path.DirectorySeparatorChar)
			{
				mdb_path += Path.DirectorySeparatorChar;
			}
			if (!Directory.Exists(mdb_path))
			{
				Directory.CreateDirectory(mdb_path);
			}
			// The name carries only the day of dataTime, so all times on one day share one file:
			// ndatadb_ followed by yyyyMMdd and .mdb.
			string mdb_name = mdb_path + "ndatadb_" + dataTime.ToString("yyyyMMdd") + ".mdb";
			return mdb_name;
		}

		/// <summary>
		/// Get All Dates With Data (order by ASC)
		///return yyyy-MM-dd
		/// </summary>
		/// <param name="dbType"></param>
		/// <param name="dbName"></param>
		/// <param name="dbConnecting"></param>
		/// <param name="strExpectedTablePrefix"></param>
		/// <param name="strBeginDayHour"></param>
		/// <param name="strEndDayHour"></param>
		/// <param name="bWithYMDSeparator">默认插入-，传入false则返回yyyyMMdd</param>
		/// <returns></returns>
		public static List<string> GetTableListByPrefix(string installFolder, string dbType, string dbName, string dbConnecting, string strExpectedTablePrefix, string strBeginDayHour, string strEndDayHour, bool bWithYMDSeparator = true)
		{
			List<string> tblList = new List<string>();
			string strTablePrefix = strExpectedTablePrefix;
			// For Access the caller's prefix is replaced with the per-day file prefix, so every
			// table prefix yields the same set of days.
			if (dbType.Equals("Access", StringComparison.InvariantCultureIgnoreCase))
			{
				strTablePrefix = "ndatadb_";
			}

			string strBeginDay = "";
			// Only the first eight characters (yyyyMMdd) of each bound are used, so any hour part
			// is ignored; if either bound is shorter than eight characters, an empty list is
			// returned.
			if (strBeginDayHour.Length >= 8)
			{
				strBeginDay = strBeginDayHour.Substring(0, 8);
			}
			string strEndDay = "";
			if (strEndDayHour.Length >= 8)
			{
				strEndDay = strEndDayHour.Substring(0, 8);
			}

			if (strBeginDay == "" || strEndDay == "")
			{
				return tblList;
			}

			MySqlConnection conn = null;
			DbCommand dbcmd = null;
			try
			{
				// MySQL path: reads the table names in the given schema that start with the prefix
				// from INFORMATION_SCHEMA and takes the last eight characters of each as a day.
				if (dbType.Equals("MySQL", StringComparison.InvariantCultureIgnoreCase))
				{
					//mysql
					try
					{
						conn = new MySqlConnection(dbConnecting);
						conn.Open();
						if (conn == null)
						{
							return tblList;
						}

						dbcmd = conn.CreateCommand();
						dbcmd.CommandText = "SELECT table_name FROM INFORMATION_SCHEMA.TABLES where table_name like @tablePrefix and table_schema=@schemaName";
						((MySqlCommand)dbcmd).Parameters.AddWithValue("@tablePrefix", strTablePrefix + "%");
						((MySqlCommand)dbcmd).Parameters.AddWithValue("@schemaName", dbName);
						var dataReader = dbcmd.ExecuteReader();

						while (dataReader.Read())
						{
							string strName = Convert.ToString(dataReader.GetValue(0));
							strName = strName.Trim();
							// Names of eight characters or fewer cannot hold a prefix plus a day,
							// so they are skipped before Substring could throw on a shorter one.
							if(strName.Length <= 8){
								continue;
							}
							string strDay = strName.Substring(strName.Length - 8, 8);
							// A day is listed once even when several tables share it, and tails
							// that are not numeric are skipped.
							if (!tblList.Contains(strDay))
							{
								if (!Common.IsInteger(strDay))
								{
									continue;
								}
								try
								{
									// Days compare as numbers, inclusive at both ends; for
									// example, 12345678 lies within 12345600 to 12345699.
									if (long.Parse(strDay) >= long.Parse(strBeginDay) && long.Parse(strDay) <= long.Parse(strEndDay))
									{
										if (bWithYMDSeparator)
										{
											// Inserting at 6 before 4 keeps the second index
											// valid: 12345678 becomes 123456-78 and then
											// 1234-56-78.
											strDay = strDay.Insert(6, "-");
											strDay = strDay.Insert(4, "-");
										}
										tblList.Add(strDay);
									}
								}
								catch (Exception ex)
								{
									MessageCenter.WriteLog("GetTableListByPrefix: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
								}
							}
						}
						dataReader.Close();
					}
					catch (Exception ex)
					{
						// Any failure is logged and the days gathered so far are returned. The
						// list is not sorted here, so callers that need order sort it themselves.
						MessageCenter.WriteLog("GetTableListByPrefix: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
					}

					return tblList;
				}
				//access
				string dbFolder;
				try
				{
					// File path: scans installFolder\datadb\ for .mdb files and strips the folder
					// and extension. It keeps files whose name before the last eight characters
					// equals the prefix, ignoring case, or every file when the prefix is empty.
					dbFolder = installFolder;
					if (!dbFolder.EndsWith("/") && !dbFolder.EndsWith("\\"))
					{
						dbFolder += "\\";
					}

					DirectoryInfo folder = new DirectoryInfo(dbFolder + "datadb\\");
					FileInfo[] mdbList = folder.GetFiles("*.mdb");
					foreach (var mdbName in mdbList)
					{
						string name = mdbName.FullName;
						int start = name.LastIndexOf(".");
						if (start >= 0)
						{
							name = name.Substring(0, start);
						}
						start = name.LastIndexOf(Path.DirectorySeparatorChar);
						if (start >= 0)
						{
							name = name.Substring(start + 1);
						}

						if (name.Length >= 8)
						{
							// For ndatadb_ plus a day, tblPrefix is ndatadb_ and the remaining
							// eight characters are the day tested below.
							string tblPrefix = name.Substring(0, name.Length - 8);

							if (strTablePrefix == "" || tblPrefix.Equals(strTablePrefix, StringComparison.InvariantCultureIgnoreCase))
							{
								name = name.Substring(name.Length - 8, 8);
								if (!tblList.Contains(name))
								{
									//??yyyymmdd---DayHour
									if (!Common.IsInteger(name))
									{
										continue;
									}
									try
									{
										if (long.Parse(name) >= long.Parse(strBeginDay) && long.Parse(name) <= long.Parse(strEndDay))
										{
											if (bWithYMDSeparator)
											{
												name = name.Insert(6, "-");
												name = name.Insert(4, "-");
											}
											tblList.Add(name);
										}
									}
									catch (Exception ex)
									{
										MessageCenter.WriteLog("GetTableListByPrefix: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					MessageCenter.WriteLog("GetTableListByPrefix: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
				}

				return tblList;
			}
			finally
			{
				// Runs after either return above; conn stays null on the file path, so only the
				// MySQL resources are released here.
				if (dbcmd != null)
				{
					dbcmd.Dispose();
				}
				if (conn != null)
				{
					conn.Close();
					conn.Dispose();
				}
			}


		}

		/// <summary>
		/// Get All Dates With Data (order by ASC)
		/// </summary>
		/// <param name="installFolder">for get logdb.mdb</param>
		/// <param name="withDash"></param>
		/// <returns>yyyy-MM-dd</returns>
		public static List<string> GetLogAllDates(string installFolder, bool withDash)
		{
			List<string> dates = new List<string>();

			string dbFolder = installFolder;
			if (!dbFolder.EndsWith("/") && !dbFolder.EndsWith("\\"))
			{
				dbFolder += "\\";
			}
			// Log records live in logdb.mdb directly in installFolder, opened through the Jet OLE
			// DB provider.
			string dbPath = dbFolder + "logdb.mdb";

			string strConn = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbPath + ";Jet OLEDB:Database Password=LOG_DB_PASSWORD";

			OleDbConnection conn = new OleDbConnection();
			OleDbCommand cmd = new OleDbCommand();
			OleDbDataAdapter dap = new OleDbDataAdapter();

			try
			{

				DataTable dt = new DataTable();

				conn.ConnectionString = strConn;
				conn.Open();

				cmd.Connection = conn;
				cmd.CommandType = CommandType.Text;
				// Groups log rows by the day part of ticks so that each day appears once,
				// formatted by Access's FORMAT as yyyy-mm-dd.
				cmd.CommandText = "select FORMAT(ticks, 'yyyy-mm-dd') as ticks from logrecords " +
								  "group by FORMAT(ticks, 'yyyy-mm-dd')";

				dap.SelectCommand = cmd;
				dap.Fill(dt);

				for (int i = 0; i < dt.Rows.Count; i++)
				{
					// Null days are skipped; with withDash false the dashes are removed, giving
					// yyyyMMdd.
					if (dt.Rows[i].ItemArray[0] != DBNull.Value)
					{
						string dtp = dt.Rows[i].ItemArray[0].ToString().Trim();
						if (withDash)
						{
							dates.Add(dtp);
						}
						else
						{
							dates.Add(dtp.Replace("-", ""));
						}
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the error is logged, and whatever was read is still sorted and
				// returned, often an empty list.
				MessageCenter.WriteLog("GetLogAllDates: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
			}
			finally
			{
				if (cmd != null)
				{
					cmd.Dispose();
				}
				if (dap != null)
				{
					dap.Dispose();
				}
				if (conn != null)
				{
					conn.Close();
					conn.Dispose();
				}
			}
			// Fixed-width yyyy-MM-dd or yyyyMMdd strings sort in date order when sorted as plain
			// strings.
			dates.Sort();
			return dates;
		}

		/// <summary>
		/// Get All Dates With Data (order by ASC)
		/// </summary>
		/// <param name="dbType"></param>
		/// <param name="dbName"></param>
		/// <param name="dbConnecting"></param>
		/// <returns>yyyyMMdd</returns>
		public static List<string> GetDataDates(string installFolder, string dbType, string dbName, string dbConnecting, bool includeToday)
		{
			List<string> dates = new List<string>();

			List<string> prefix = new List<string>();
			int index;
			for (index = 0; index < _tblPrefix.Length; index++)
			{
				prefix.Add(_tblPrefix[index]);
			}

			// The bounds span year 2000 to 2200 so every day-suffixed table qualifies;
			// GetTableListByPrefix uses only their first eight characters.
			string strBegin = new DateTime(2000, 1, 1, 0, 0, 0).ToString("yyyyMMddhh");
			string strEnd = new DateTime(2200, 1, 1, 0, 0, 0).ToString("yyyyMMddhh");
			string today = DateTime.Now.ToString("yyyyMMdd");

			int tablecount = 0;
			// Days from all prefixes are merged without duplicates; with includeToday false, the
			// current local day is left out.
			foreach (var tablePrefix in prefix)
			{
				List<string> tbls = GetTableListByPrefix(installFolder, dbType, dbName, dbConnecting, tablePrefix, strBegin, strEnd, false);
				if (tbls.Count > 0)
				{
					tablecount += tbls.Count;
					tbls.Sort();

					for (index = 0; index < tbls.Count; index++)
					{
						if (includeToday || !tbls[index].StartsWith(today))
						{
							if (!dates.Contains(tbls[index]))
							{
								dates.Add(tbls[index]);
							}
						}
					}
				}
				// Access ignores the prefix, so one pass already returns every day and further
				// passes would only repeat it.
				if (dbType.Equals("Access", StringComparison.InvariantCultureIgnoreCase))
				{
					break;
				}
			}
			dates.Sort();
			return dates;
		}

		/// <summary>
		/// Lists table names on an already open connection. For MySQL it returns the base tables of
		/// the connection's current schema whose names end with suffix, ignoring case, or all of
		/// them when suffix is null or empty. Otherwise it returns the user tables from the OLE DB
		/// schema, and suffix is not applied. connection must be a MySqlConnection when isMySql is
		/// true and an OleDbConnection otherwise; a wrong type or any query error is logged and
		/// yields the names gathered so far.
		/// </summary>
		public static List<string> GetTableNameList(bool isMySql, object connection, string suffix)
		{
			List<string> tableList = new List<string>();

			try
			{
				if (isMySql)
				{
					//for mysql
					MySqlDataReader dataReader = null;
					MySqlCommand dbcmd = null;

					string cmdText = string.Format("select table_name from information_schema.tables where table_type = 'BASE TABLE' and table_schema = DATABASE()");

					dbcmd = ((MySqlConnection)connection).CreateCommand();
					dbcmd.CommandText = cmdText;

					dataReader = dbcmd.ExecuteReader();

					while (dataReader.Read())
					{
						var name = Convert.ToString(dataReader.GetValue(0)).Trim();
						if (!string.IsNullOrEmpty(name))
						{
							if (string.IsNullOrEmpty(suffix) || name.EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase))
							{
								tableList.Add(name);
							}
						}
					}

					dataReader.Close();
					dataReader.Dispose();
					dbcmd.Dispose();
				}
				else
				{
					DataTable dt = ((OleDbConnection)connection).GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new Object[] { null, null, null, "TABLE" });
					if (dt.Rows.Count > 0)
					{
						for (var index = 0; index < dt.Rows.Count; index++)
						{
							DataRow row = dt.Rows[index];
							var name = Convert.ToString(row["TABLE_NAME"]);
							var tbltype = Convert.ToString(row["TABLE_TYPE"]);
							if (!string.IsNullOrEmpty(name))
							{
								tableList.Add(name);
							}
						}
					}
				}

				return tableList;
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog("GetTableNameList: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
				return tableList;
			}
		}

		/// <summary>
		/// Builds a new sub-ID by putting (type offset + serial) in the bits from 16 up and ORing
		/// the device ID into the low 16 bits. The offsets are 0 for banks, 8 for lines, 40 for
		/// sensors, 48 for door sensors and 56 for outlets. Addition binds tighter than the shift,
		/// so an outlet with serial 3 on device 5 gives (56 + 3) &lt;&lt; 16 | 5 = 3866629.
		/// deviceid must stay below 65536 so it does not overlap the shifted part, and any other
		/// type returns -1.
		/// </summary>
		public static long GetNewID(IdType i_type, long deviceid, long i_serial)
		{
			try
			{
				long i_retID = 0;
				switch (i_type)
				{
					case IdType.OUTLET:
						i_retID = 56 + i_serial << 16;
						return (i_retID | deviceid);
					case IdType.BANK:
						i_retID = i_serial << 16;
						return (i_retID | deviceid);
					case IdType.LINE:
						i_retID = 8 + i_serial << 16;
						return (i_retID | deviceid);
					case IdType.SENSOR:
						i_retID = 40 + i_serial << 16;
						return (i_retID | deviceid);
					case IdType.DOOR_SENSOR:
						i_retID = 48 + i_serial << 16;
						return (i_retID | deviceid);
					default:
						break;
				}
				return -1;
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog("GetNewID: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
				return -1;
			}
		}

#endregion Estimate or IdType

#region CodeBook

		/// <summary>
		/// Writes prepared code book text to debuglog\&lt;name&gt;.txt under the application folder
		/// in UTF-16, replacing any previous file. Nothing is written when the buffer is empty or
		/// the debuglog folder does not exist, so these files appear only where that folder was
		/// created beforehand. Write errors are logged, not thrown.
		/// </summary>
		public static void SaveCodeBook(StringBuilder mapBuffer, string codebookName)
		{
			try
			{
				if (mapBuffer.Length > 0 && Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "debuglog\\"))
				{
					string logPath = AppDomain.CurrentDomain.BaseDirectory + "debuglog\\" + codebookName + ".txt";
					FileStream fs = File.Open(logPath, FileMode.Create, FileAccess.Write, FileShare.Read);
					var mapWriter = new StreamWriter(fs, Encoding.Unicode);
					if (mapWriter != null)
					{
						mapWriter.Write(mapBuffer);
						mapWriter.Close();
						mapWriter.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog(String.Format("      SaveCodeBook[{0}] #### {1}", codebookName, ex.Message), MessageCenter.LOGLEVEL_ERROR);
			}
		}
		/// <summary>
		/// Formats each entry as the key in decimal padded to eight characters and in eight-digit
		/// hex, then an arrow and the value; key 10 mapped to 3 gives 10(0000000A) ---&gt;
		/// 3(00000003) with padding spaces. Keys must convert to Int32, and so must values, except
		/// for NewDevice2MAC whose values are written as they are. Otherwise the whole write is
		/// skipped with a logged error.
		/// </summary>
		public static void SaveCodeBook(OrderedDictionary map, string codebookName)
		{
			try
			{
				StringBuilder mapBuffer = new StringBuilder();
				// device level should output
				foreach (DictionaryEntry kv in map)
				{
					Int32 key = Convert.ToInt32(kv.Key);
					if (codebookName.Equals("NewDevice2MAC"))
					{
						mapBuffer.Append(string.Format("{0}({1}) ---> {2}\r\n",
														key.ToString().PadLeft(8, ' '),
														key.ToString("X8"),
														kv.Value));
					}
					else
					{
						Int32 val = Convert.ToInt32(kv.Value);
						mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3})\r\n",
													key.ToString().PadLeft(8, ' '),
													key.ToString("X8"),
													val.ToString().PadLeft(8, ' '),
													val.ToString("X8")));
					}
				}

				if (mapBuffer.Length > 0 && Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "debuglog\\"))
				{
					string logPath = AppDomain.CurrentDomain.BaseDirectory + "debuglog\\" + codebookName + ".txt";
					FileStream fs = File.Open(logPath, FileMode.Create, FileAccess.Write, FileShare.Read);
					var mapWriter = new StreamWriter(fs, Encoding.Unicode);
					if (mapWriter != null)
					{
						mapWriter.Write(mapBuffer);
						mapWriter.Close();
						mapWriter.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog(String.Format("      SaveCodeBook[{0}] #### {1}", codebookName, ex.Message), MessageCenter.LOGLEVEL_ERROR);
			}
		}

#endregion CodeBook

#region Convert Address
		
		/// <summary>
		/// Rebuilds every shared ID map from the system database reached by sysConnecting and
		/// writes one code book per map. Devices come first because every later map looks up its
		/// device in _cvtDevID, and entries whose device was not converted are dropped. Bank, port,
		/// sensor, line and door-sensor IDs are then rebuilt with GetNewID from the converted
		/// device ID and a serial unpacked from the second column of each query.
		/// </summary>
		public static void ConvertAllID(string sysConnecting)
		{
			OrderedDictionary orig_ID2MAC = AccessAPI.GetIDMap("SELECT id, mac FROM idmac ORDER BY id ASC", sysConnecting);
			List<Int64> newOrigID2MAC = new List<long>();

			// Devices present only in device_base_info are added to the idmac set with their MAC
			// from there, so every known device takes part in the conversion.
			OrderedDictionary orig_DevID2MAC = AccessAPI.GetIDMap("SELECT id, mac FROM device_base_info ORDER BY id ASC", sysConnecting);
			foreach (DictionaryEntry dev2mac in orig_DevID2MAC)
			{ //确保idmac包含device_base_info中的所有设备
				if (!orig_ID2MAC.Contains(dev2mac.Key))
				{
					newOrigID2MAC.Add(Convert.ToInt32(dev2mac.Key));
				}
			}
			foreach (var newid in newOrigID2MAC)
			{
				orig_ID2MAC.Add(newid, orig_DevID2MAC[newid]);
			}

			// ID <= 32768 keeps current ID, otherwise takes the next unused ID from 1 to 32768
			List<long> newDevIDList = new List<long>();
			// Collects the IDs 1..32768 not yet taken, in ascending order, as the pool for devices
			// whose ID is too large.
			for (long tmpID = 1; tmpID <= 32768; tmpID++)
			{
				if (!orig_ID2MAC.Contains(tmpID))
				{
					newDevIDList.Add(tmpID);
				}
			}
			StringBuilder mapBuffer = new StringBuilder();
			_cvtDevID.Clear();
			mapBuffer.Clear();
			// IDs up to 32768 map to themselves; larger ones take the smallest free ID from the
			// pool, in the order the merged map holds them. With existing IDs 1, 2 and 40000,
			// device 40000 becomes 3. Once the pool is empty, further large IDs get no mapping and
			// are left out of every later map.
			foreach (DictionaryEntry orig_mac in orig_ID2MAC)
			{
				Int64 orig_id = Convert.ToInt32(orig_mac.Key);
				if (orig_id <= 32768)
				{
					_cvtDevID.Add(orig_mac.Key, orig_mac.Key);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from {4}\r\n",
														Convert.ToInt32(orig_mac.Key).ToString().PadLeft(8, ' '),
														Convert.ToInt32(orig_mac.Key).ToString("X8"),
														Convert.ToInt32(orig_mac.Key).ToString().PadLeft(8, ' '),
														Convert.ToInt32(orig_mac.Key).ToString("X8"),
														orig_id));
				}
				else if (newDevIDList.Count > 0)
				{
					_cvtDevID.Add(orig_mac.Key, newDevIDList[0]);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from {4}\r\n",
														Convert.ToInt32(orig_mac.Key).ToString().PadLeft(8, ' '),
														Convert.ToInt32(orig_mac.Key).ToString("X8"),
														Convert.ToInt32(newDevIDList[0]).ToString().PadLeft(8, ' '),
														Convert.ToInt32(newDevIDList[0]).ToString("X8"),
														orig_id));
					newDevIDList.RemoveAt(0);
				}
			}
			SaveCodeBook(mapBuffer, "DeviceMapping");

			_newDev2MAC.Clear();
			mapBuffer.Clear();
			// Pairs each converted device ID with its MAC from the merged set.
			foreach (DictionaryEntry val in orig_ID2MAC)
			{
				if (_cvtDevID.Contains(val.Key))
				{
					_newDev2MAC.Add(_cvtDevID[val.Key], val.Value);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}, from {3}\r\n",
														Convert.ToInt32(_cvtDevID[val.Key]).ToString().PadLeft(8, ' '),
														Convert.ToInt32(_cvtDevID[val.Key]).ToString("X8"),
														val.Value,
														Convert.ToInt32(val.Key)));
				}
			}
			SaveCodeBook(mapBuffer, "NewDevice2MAC");

			_cvtRackID.Clear();
			mapBuffer.Clear();
			OrderedDictionary origRackIDMap = AccessAPI.GetIDMap("SELECT id, rack_nm FROM device_addr_info ORDER BY id ASC", sysConnecting);
			// Racks are numbered consecutively from this starting value in ascending order of
			// their original ID: the first rack gets this value, the second one more, and so on.
			long newRackID = -7595;
			foreach (DictionaryEntry val in origRackIDMap)
			{
				_cvtRackID.Add(val.Key, newRackID);
				newRackID++;
			}
			SaveCodeBook(_cvtRackID, "RackMapping");
			_newDev2NewRack.Clear();
			mapBuffer.Clear();
			// Links converted devices to converted racks; a device whose rack ID is not listed in
			// device_addr_info is skipped.
			OrderedDictionary devID2RackID = AccessAPI.GetIDMap("SELECT id, rack_id FROM device_base_info ORDER BY id ASC", sysConnecting);
			foreach (DictionaryEntry val in devID2RackID)
			{
				if (_cvtDevID.Contains(val.Key) && _cvtRackID.Contains(val.Value))
				{
					_newDev2NewRack.Add((Int64)_cvtDevID[val.Key], (Int64)_cvtRackID[val.Value]);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from {4}({5}) ---> {6}({7})\r\n",
														Convert.ToInt32(_cvtDevID[val.Key]).ToString().PadLeft(8, ' '),
														Convert.ToInt32(_cvtDevID[val.Key]).ToString("X8"),
														Convert.ToInt32(_cvtRackID[val.Value]).ToString().PadLeft(8, ' '),
														Convert.ToInt32(_cvtRackID[val.Value]).ToString("X8"),

														Convert.ToInt32(val.Key).ToString().PadLeft(8, ' '),
														Convert.ToInt32(val.Key).ToString("X8"),
														Convert.ToInt32(val.Value).ToString().PadLeft(8, ' '),
														Convert.ToInt32(val.Value).ToString("X8")));
				}
			}
			SaveCodeBook(mapBuffer, "NewDev2NewRack");

			//bank id:  
			_cvtBankID.Clear();
			mapBuffer.Clear();
			// The query packs two fields into one number as (port_nums * 65536) + device_id. The
			// low 16 bits give the device and the rest give the serial, so port_nums 2 on device 7
			// reads as 131079 and splits into device 7 and serial 2.
			OrderedDictionary origBankIDMap = AccessAPI.GetIDMap("SELECT id, (port_nums*65536)+device_id FROM bank_info ORDER BY id ASC", sysConnecting);
			foreach (DictionaryEntry val in origBankIDMap)
			{
				//split into device_id and port_nums
				Int64 dev = Convert.ToInt32(val.Value) & 65535;
				Int64 serial = Convert.ToInt32(val.Value) >> 16;
				if (_cvtDevID.Contains(dev))
				{
					Int64 newid = GetNewID(IdType.BANK, (Int64)_cvtDevID[dev], serial);
					_cvtBankID.Add(val.Key, newid);
					// The type number in each log line (1 bank, 0 port, 3 sensor, 2 line, 4 door
					// sensor) is only a label in the code book text.
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from type={4}, dev={5}, port={6}\r\n",
													Convert.ToInt32(val.Key).ToString().PadLeft(8, ' '),
													Convert.ToInt32(val.Key).ToString("X8"),
													Convert.ToInt32(newid).ToString().PadLeft(8, ' '),
													Convert.ToInt32(newid).ToString("X8"),
													1, _cvtDevID[dev], serial));
				}
			}
			SaveCodeBook(mapBuffer, "BankMapping");

			//port id:  
			_cvtPortID.Clear();
			mapBuffer.Clear();
			// Ports use the same unpacking, with port_num as the serial, and take the outlet
			// offset in GetNewID.
			OrderedDictionary origPortIDMap = AccessAPI.GetIDMap("SELECT id, (port_num*65536)+device_id FROM port_info ORDER BY id ASC", sysConnecting);
			foreach (DictionaryEntry val in origPortIDMap)
			{
				Int64 dev = Convert.ToInt32(val.Value) & 65535;
				Int64 serial = Convert.ToInt32(val.Value) >> 16;
				if (_cvtDevID.Contains(dev))
				{
					Int64 newid = GetNewID(IdType.OUTLET, (Int64)_cvtDevID[dev], serial);
					_cvtPortID.Add(val.Key, newid);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from type={4}, dev={5}, port={6}\r\n",
													Convert.ToInt32(val.Key).ToString().PadLeft(8, ' '),
													Convert.ToInt32(val.Key).ToString("X8"),
													Convert.ToInt32(newid).ToString().PadLeft(8, ' '),
													Convert.ToInt32(newid).ToString("X8"),
													0, _cvtDevID[dev], serial));
				}
			}
			SaveCodeBook(mapBuffer, "PortMapping");

			//sensor id:  
			_cvtSensorID.Clear();
			mapBuffer.Clear();
			// Sensors use sensor_type as the serial and take the sensor offset.
			OrderedDictionary origSensorIDMap = AccessAPI.GetIDMap("SELECT id, (sensor_type*65536)+device_id FROM device_sensor_info ORDER BY id ASC", sysConnecting);
			foreach (DictionaryEntry val in origSensorIDMap)
			{
				Int64 dev = Convert.ToInt32(val.Value) & 65535;
				Int64 serial = Convert.ToInt32(val.Value) >> 16;
				if (_cvtDevID.Contains(dev))
				{
					Int64 newid = GetNewID(IdType.SENSOR, (Int64)_cvtDevID[dev], serial);
					_cvtSensorID.Add(val.Key, newid);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from type={4}, dev={5}, port={6}\r\n",
													Convert.ToInt32(val.Key).ToString().PadLeft(8, ' '),
													Convert.ToInt32(val.Key).ToString("X8"),
													Convert.ToInt32(newid).ToString().PadLeft(8, ' '),
													Convert.ToInt32(newid).ToString("X8"),
													3, _cvtDevID[dev], serial));
				}
			}
			SaveCodeBook(mapBuffer, "SensorMapping");

			// BLine_Mapping:  
			_cvtLineID.Clear();
			mapBuffer.Clear();
			// Lines use line_number as the serial and take the line offset.
			OrderedDictionary origLineIDMap = AccessAPI.GetIDMap("SELECT id, (line_number*65536)+device_id FROM line_info ORDER BY id ASC", sysConnecting);
			foreach (DictionaryEntry val in origLineIDMap)
			{
				Int64 dev = Convert.ToInt32(val.Value) & 65535;
				Int64 serial = Convert.ToInt32(val.Value) >> 16;
				if (_cvtDevID.Contains(dev))
				{
					Int64 newid = GetNewID(IdType.LINE, (Int64)_cvtDevID[dev], serial);
					_cvtLineID.Add(val.Key, newid);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from type={4}, dev={5}, port={6}\r\n",
													Convert.ToInt32(val.Key).ToString().PadLeft(8, ' '),
													Convert.ToInt32(val.Key).ToString("X8"),
													Convert.ToInt32(newid).ToString().PadLeft(8, ' '),
													Convert.ToInt32(newid).ToString("X8"),
													2, _cvtDevID[dev], serial));
				}
			}
			SaveCodeBook(mapBuffer, "LineMapping");

			//door sensor id:  
			_cvtDSensorID.Clear();
			mapBuffer.Clear();
			// Door sensors use dsnum as the serial and take the door-sensor offset.
			OrderedDictionary origDSensorIDMap = AccessAPI.GetIDMap("SELECT id, (dsnum*65536)+device_id FROM door_sensor_info ORDER BY id ASC", sysConnecting);
			foreach (DictionaryEntry val in origDSensorIDMap)
			{
				//split into device_id and dsnum
				Int64 dev = Convert.ToInt32(val.Value) & 65535;
				Int64 serial = Convert.ToInt32(val.Value) >> 16;
				if (_cvtDevID.Contains(dev))
				{
					Int64 newid = GetNewID(IdType.DOOR_SENSOR, (Int64)_cvtDevID[dev], serial);
					_cvtDSensorID.Add(val.Key, newid);
					mapBuffer.Append(string.Format("{0}({1}) ---> {2}({3}), from type={4}, dev={5}, port={6}\r\n",
													Convert.ToInt32(val.Key).ToString().PadLeft(8, ' '),
													Convert.ToInt32(val.Key).ToString("X8"),
													Convert.ToInt32(newid).ToString().PadLeft(8, ' '),
													Convert.ToInt32(newid).ToString("X8"),
													4, _cvtDevID[dev], serial));
				}
			}
			SaveCodeBook(mapBuffer, "DSensorMapping");
		}

		/// <summary>
		/// Returns the live static maps under their field names, for example to pass to
		/// SetAllIDDirectory later. Because they are the same objects, changes made by either side
		/// show in both. _validGroups is not included.
		/// </summary>
		public static Dictionary<string, OrderedDictionary> GetAllIDDirectory()
		{
			Dictionary<string, OrderedDictionary> allParams = new Dictionary<string, OrderedDictionary>();

			allParams["_cvtRackID"] = _cvtRackID;
			allParams["_cvtDevID"] = _cvtDevID;
			allParams["_newDev2NewRack"] = _newDev2NewRack;
			allParams["_cvtBankID"] = _cvtBankID;
			allParams["_cvtPortID"] = _cvtPortID;
			allParams["_cvtSensorID"] = _cvtSensorID;
			allParams["_cvtLineID"] = _cvtLineID;
			allParams["_cvtDSensorID"] = _cvtDSensorID;
			allParams["_newDev2MAC"] = _newDev2MAC;

			return allParams;
		}

		/// <summary>
		/// Replaces each shared map with the entry of the same name, or with a new empty map when
		/// the name is absent, and logs the size of each map taken. A value that is not an
		/// OrderedDictionary throws InvalidCastException out of this method, and the maps handled
		/// before it stay replaced.
		/// </summary>
		public static void SetAllIDDirectory(Dictionary<string, object> allParams)
		{
			if (allParams.ContainsKey("_cvtRackID"))
			{
				_cvtRackID = (OrderedDictionary)allParams["_cvtRackID"];
				MessageCenter.WriteLog("      _cvtRackID: " + _cvtRackID.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_cvtRackID = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_cvtDevID"))
			{
				_cvtDevID = (OrderedDictionary)allParams["_cvtDevID"];
				MessageCenter.WriteLog("      _cvtDevID: " + _cvtDevID.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_cvtDevID = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_newDev2NewRack"))
			{
				_newDev2NewRack = (OrderedDictionary)allParams["_newDev2NewRack"];
				MessageCenter.WriteLog("      _newDev2NewRack: " + _newDev2NewRack.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_newDev2NewRack = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_cvtBankID"))
			{
				_cvtBankID = (OrderedDictionary)allParams["_cvtBankID"];
				MessageCenter.WriteLog("      _cvtBankID: " + _cvtBankID.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_cvtBankID = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_cvtPortID"))
			{
				_cvtPortID = (OrderedDictionary)allParams["_cvtPortID"];
				MessageCenter.WriteLog("      _cvtPortID: " + _cvtPortID.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_cvtPortID = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_cvtSensorID"))
			{
				_cvtSensorID = (OrderedDictionary)allParams["_cvtSensorID"];
				MessageCenter.WriteLog("      _cvtSensorID: " + _cvtSensorID.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_cvtSensorID = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_cvtLineID"))
			{
				_cvtLineID = (OrderedDictionary)allParams["_cvtLineID"];
				MessageCenter.WriteLog("      _cvtLineID: " + _cvtLineID.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_cvtLineID = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_cvtDSensorID"))
			{
				_cvtDSensorID = (OrderedDictionary)allParams["_cvtDSensorID"];
				MessageCenter.WriteLog("      _cvtDSensorID: " + _cvtDSensorID.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_cvtDSensorID = new OrderedDictionary();
			}

			if (allParams.ContainsKey("_newDev2MAC"))
			{
				_newDev2MAC = (OrderedDictionary)allParams["_newDev2MAC"];
				MessageCenter.WriteLog("      _newDev2MAC: " + _newDev2MAC.Count, MessageCenter.LOGLEVEL_DEBUG);
			}
			else
			{
				_newDev2MAC = new OrderedDictionary();
			}
		}

#endregion Convert Address

#region Backup Header

		/// <summary>
		/// Reads the header of a backup file written by EncryptHeader and returns its key/value
		/// pairs. It returns null when the file is missing, is shorter than 1024 bytes, or cannot
		/// be read.
		/// </summary>
		public static Hashtable DecryptHeader(string bakPath)
		{
			try
			{
				if (File.Exists(bakPath))
				{
					FileInfo fi = new FileInfo(bakPath);
					if (fi.Length < 1024)
					{
						return null;
					}

					Hashtable file_header_info = new Hashtable();
					using (BinaryReader fileReader = new BinaryReader(File.Open(bakPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
					{
						byte[] versionBuf = new byte[1024];
						int len = 0;
						int idx = 0;
						bool continued = false;
						// Each pass reads one 1024-byte block and XORs it byte by byte with the
						// mask, undoing EncryptHeader. The loop moves on to the next block only
						// when this block held a continue entry.
						do
						{
							continued = false;
							len = fileReader.Read(versionBuf, 0, 1024);
							idx++;
							byte[] mark = new byte[1024];
							for (int i = 0; i < 1024; i++)
							{
								mark[i] = (byte)(versionBuf[i] ^ b_mark_newversion[i]);
							}
							string strAscii = Encoding.ASCII.GetString(mark);

							string valHead = "";
							// Content ends at the last '##' that EncryptHeader appends. The single
							// '#' case covers a block whose terminator was cut to one character by
							// the 1024-byte limit; otherwise the whole block is used, trailing
							// padding included.
							if (strAscii.IndexOf("##") > 0)
							{
								valHead = strAscii;
								int pos = valHead.LastIndexOf("##");
								valHead = valHead.Substring(0, pos);
							}
							else if (strAscii.EndsWith("#"))
							{
								valHead = strAscii;
								int pos = valHead.LastIndexOf("#");
								valHead = valHead.Substring(0, pos);
							}
							else
							{
								valHead = strAscii;
							}
							// Empty pieces are dropped, so the delimiter before the first pair
							// produces nothing. Each pair splits at its first '=', so values may
							// contain '=' but keys may not.
							string[] all_params = valHead.Split(new String[] { PARA_DELIMIT + "" }, StringSplitOptions.RemoveEmptyEntries);
							foreach (var eachParam in all_params)
							{
								int eq_pos = eachParam.IndexOf("=");
								if (eq_pos >= 0)
								{
									string pName = eachParam.Substring(0, eq_pos);
									string pVal = eachParam.Substring(eq_pos + 1);

									// The continue entry is stored like any other key and only
									// flags that another block follows; a key repeated in a later
									// block overwrites the earlier value.
									if (pName.Equals("continue"))
									{
										continued = true;
									}
									if (file_header_info.ContainsKey(pName))
									{
										file_header_info[pName] = pVal;
									}
									else
									{
										file_header_info.Add(pName, pVal);
									}
								}
							}
						}
						while (len != 0 && continued != false);
						fileReader.Close();
						fileReader.Dispose();
					}
					return file_header_info;
				}
				return null;
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog(String.Format("      DecryptHeader[{0}] #### {1}", bakPath, ex.Message), MessageCenter.LOGLEVEL_ERROR);
			}
			return null;
		}

		/// <summary>
		/// Encodes header pairs as one or more 1024-byte blocks, each pair written as delimiter,
		/// key, '=', value. When adding a pair would push a block past 1010 characters, the block
		/// is closed with a continue=1024 entry and a new one begins. Each block gets two '#'
		/// terminators, is padded to 1024, and every byte is XORed with the mask at its position in
		/// the block. Pairs follow the Hashtable's enumeration order, and a value that is not a
		/// string ends in a logged error and null.
		/// </summary>
		public static byte[] EncryptHeader(Hashtable ht_content)
		{
			try
			{
				StringBuilder strBuf = new StringBuilder();
				List<string> strHashList = new List<string>();

				foreach (string key in ht_content.Keys)
				{
					string val = (string)ht_content[key];

					// The 2 accounts for the delimiter and '='; the 1010 limit leaves room inside
					// the 1024-byte block for the 14-character continue entry.
					if (strBuf.Length + key.Length + val.Length + 2 > 1010)
					{
						strBuf.Append(PARA_DELIMIT + "continue=1024");
						strHashList.Add(strBuf.ToString());
						strBuf = new StringBuilder();
					}
					strBuf.Append(PARA_DELIMIT + key + "=" + val);
				}

				if (strBuf.Length > 0)
				{
					strHashList.Add(strBuf.ToString());
				}

				// The output length is a multiple of 1024; for example, two blocks give 2048
				// bytes.
				byte[] byteArray = new byte[strHashList.Count * 1024];
				for (var index = 0; index < strHashList.Count; index++)
				{
					var strAscii = strHashList[index];
					var ascii = Encoding.ASCII.GetBytes(strAscii);
					//mark it:
					for (int i = 0; i < 1024; i++)
					{
						int tIndex = index * 1024 + i;
						if (i < ascii.Length)
						{
							byteArray[tIndex] = (byte)(ascii[i] ^ b_mark_newversion[i]);
						}
						else if (i == ascii.Length || i == (ascii.Length + 1))
						{
							byteArray[tIndex] = (byte)('#' ^ b_mark_newversion[i]);
						}
						else
						{
							// Padding bytes hold the mask byte itself, so they decode to zero
							// bytes.
							byteArray[tIndex] = b_mark_newversion[i];
						}
					}
				}

				if (byteArray != null)
				{
					return byteArray;
				}
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog("      EncryptHeader: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
			}
			return null;
		}

#endregion Backup Header

#region New Backup

		/// <summary>
		/// Writes dstFile as the encoded header, then the zipped srcFolder2Zip encrypted with RC4
		/// keyed by the MD5 of that header, then a 16-byte MD5 of everything written before it. The
		/// zip is first built as cacheFolder + DAY.zip, so cacheFolder must end with a separator.
		/// Returns true once the file is written even if cleanup fails; any error before that is
		/// logged and gives false.
		/// </summary>
		public static bool PackFolderWithHeader(Hashtable headerInfo, string srcFolder2Zip, string cacheFolder, string day, string dstFile, bool deleteSourceAfterDone)
		{
			try
			{
				//prepare header info:
				byte[] bak_headerInfo = EncryptHeader(headerInfo);

				// The RC4 key depends only on the header bytes written at the start of the file.
				// If EncryptHeader returned null, this line throws and the method returns false.
				HashAlgorithm hashAlg = new MD5CryptoServiceProvider();
				hashAlg.ComputeHash(bak_headerInfo);
				RC4 rc4Alg = new RC4(hashAlg.Hash);

				// zip the files in mdbFolder to cacheFolder
				string mdbZipFilePath = cacheFolder + String.Format("{0}.zip", day).ToUpper();

				ZipOutputStream s = new ZipOutputStream(File.Create(mdbZipFilePath));
				if (s != null)
				{
					try
					{
						// Compression level 2 on the 0..9 scale favors speed over size.
						s.SetLevel(2);
						Common.ZipFolder(srcFolder2Zip, s);
						s.Finish();
					}
					finally
					{
						s.Close();
						s.Dispose();
					}

					int len = 0;
					bool orig_version = false;

					byte[] buffer = new byte[Common.WriteBlockSize];
					using (BinaryReader mdbBinReader = new BinaryReader(File.Open(mdbZipFilePath, FileMode.Open)))
					{
						using (BinaryWriter bakBinWriter = new BinaryWriter(File.Open(dstFile, FileMode.Create)))
						{
							// The verification digest covers the header as written and then each
							// chunk after encryption, in file order, so it matches the bytes on
							// disk.
							HashAlgorithm verifyAlg = new MD5CryptoServiceProvider();
							// hash , encrypt
							verifyAlg.Initialize();
							//write hash/encrypted header:
							verifyAlg.TransformBlock(bak_headerInfo, 0, bak_headerInfo.Length, null, 0);

							bakBinWriter.Write(bak_headerInfo);

							while ((len = mdbBinReader.Read(buffer, 0, buffer.Length)) > 0)
							{
								// With ALG_VER above 1 every chunk is encrypted; otherwise only up
								// to the first 1024 bytes of the first chunk are.
								if (Convert.ToInt32(ALG_VER) > 1)
								{
									byte[] encBuffer = rc4Alg.Cipher(buffer, 0, len);
									// The cipher output is copied back over the buffer so that the
									// hash and the write below both see encrypted bytes.
									Array.Copy(encBuffer, buffer, encBuffer.Length);
								}
								else if (!orig_version)
								{
									orig_version = true;
									byte[] encBuffer = rc4Alg.Cipher(buffer, 0, Math.Min(len, 1024));
									Array.Copy(encBuffer, buffer, encBuffer.Length);
								}

								verifyAlg.TransformBlock(buffer, 0, len, null, 0);
								bakBinWriter.Write(buffer, 0, len);
							}

							// bakHash
							verifyAlg.TransformFinalBlock(new byte[0], 0, 0);
							byte[] check_bakHash = verifyAlg.Hash;

							bakBinWriter.Write(check_bakHash, 0, check_bakHash.Length);
							bakBinWriter.Close();
							bakBinWriter.Dispose();
						}

						mdbBinReader.Close();
						mdbBinReader.Dispose();
					}

					// remove temp file
					try
					{
						// Cleanup runs only when _deleteTempFiles is set; with
						// deleteSourceAfterDone the source folder is also removed recursively.
						if (_deleteTempFiles)
						{
							File.Delete(mdbZipFilePath);
							if (deleteSourceAfterDone)
							{
								Directory.Delete(srcFolder2Zip, true);
							}
						}
					}
					catch (Exception ex)
					{
						MessageCenter.WriteLog("      PackFolderWithHeader: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog("      PackFolderWithHeader: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
			}
			return false;
		}

		/// <summary>
		/// Packs the day folder dataRoot\&lt;numDate without dashes&gt; into
		/// outFolder\&lt;numDate&gt;dailybackup.bak, or into outFolder\migration.tbk when bakType
		/// is SYS, and has PackFolderWithHeader delete the day folder afterwards. numDate may be
		/// yyyyMMdd or yyyy-MM-dd. Returns false when the data root or day folder is missing, or
		/// when any step fails.
		/// </summary>
		public static bool BuildDailyBackup(string outFolder, string dataRoot, string numDate, string bakType, Dictionary<string, string> options)
		{
			try
			{

				// Forward slashes become backslashes and a trailing backslash is ensured, because
				// the paths below are joined by plain concatenation.
				string _outFolder = outFolder.Replace("/", "\\");
				if (!_outFolder.EndsWith("\\"))
				{
					_outFolder += "\\";
				}

				string _dataRoot = dataRoot.Replace("/", "\\");
				if (!_dataRoot.EndsWith("\\"))
				{
					_dataRoot += "\\";
				}
				if (!Directory.Exists(_dataRoot))
				{
					return false;
				}

				string mdbFolder = _dataRoot + numDate.Replace("-", "");
				if (!Directory.Exists(mdbFolder))
				{
					return false;
				}

				// The intermediate zip is written under dataRoot\cache\, which is created if
				// absent.
				string cacheFolder = _dataRoot + "cache\\";
				if (!Directory.Exists(cacheFolder))
				{
					Directory.CreateDirectory(cacheFolder);
				}

				string backup_file_path = string.Format("{0}{1}dailybackup.bak", _outFolder, numDate.Replace("-", ""));
				if (bakType.Equals("SYS", StringComparison.InvariantCultureIgnoreCase))
				{
					backup_file_path = string.Format("{0}migration.tbk", _outFolder);
				}

				Hashtable headerInfo = new Hashtable();
				// Fixed header fields: BAKTYPE stays DAILYDB even for a SYS backup, and DBTYPE
				// carries the Derby code.
				headerInfo.Add(HEADINFO_OSNAME, "Windows"); //windows/linux/...
				headerInfo.Add(HEADINFO_BAKTYPE, "DAILYDB");//daily/system/...
				headerInfo.Add(HEADINFO_CREATEDBY, "MIGRATE");
				headerInfo.Add(HEADINFO_ALG, ALG_VER);//1/2/3...

				headerInfo.Add(HEADINFO_DBVERSION, "1.0.092"); //version number: 1.0.025 / 1.0.032
				headerInfo.Add(HEADINFO_SYSVERSION, minDestDcSysVersion);
				headerInfo.Add(HEADINFO_DBTYPE, DATADBTYPE_DERBY + "");
				headerInfo.Add(HEADINFO_DBHOST, "0");
				headerInfo.Add(HEADINFO_DBSIZE, Common.DirSize(mdbFolder) + "");
				// Caller options are added after the fixed fields; a key that repeats one of them
				// makes Hashtable.Add throw, which is logged and returns false.
				if (options != null && options.Count > 0)
				{
					foreach (var item in options.Keys)
					{
						headerInfo.Add(item, options[item]);
					}
				}
				//datetime:
				string tmpDate = numDate;
				// An undashed day gets dashes inserted at 6 and then at 4 (12345678 becomes
				// 1234-56-78) before it is parsed, and the parsed value is stored as yyyy-MM-dd
				// HH:mm:ss.
				if (tmpDate.IndexOf("-") < 0)
				{
					tmpDate = tmpDate.Insert(6, "-");
					tmpDate = tmpDate.Insert(4, "-");
				}
				DateTime dateValue = Common.String2DateTime(tmpDate);
				headerInfo.Add(HEADINFO_DBDATETIME, dateValue.ToString("yyyy-MM-dd HH:mm:ss"));

				// Passing true asks PackFolderWithHeader to delete the day folder once the backup
				// is written, which happens only while _deleteTempFiles is set.
				return PackFolderWithHeader(headerInfo, mdbFolder, cacheFolder, numDate.Replace("-", ""), backup_file_path, true);
			}
			catch (Exception ex)
			{
				MessageCenter.WriteLog("      BuildDailyBackup: " + ex.Message, MessageCenter.LOGLEVEL_ERROR);
			}
			return false;
		}

#endregion New Backup
	}
}
