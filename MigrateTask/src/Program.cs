/*
 * Starts a database conversion worker. When command-line arguments are given, they are passed to
 * the worker unchanged. With no arguments, Main builds a settings map, loads name-ID pairs from
 * the system database into a code-book memory-mapped file, and records that file's name in the
 * settings. It then writes the settings into a second memory-mapped file, whose name becomes the
 * worker's only argument. DateTimeTest separately prints sample times converted to US Eastern
 * time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using PublicUtil;
using Worker;
using DbUtil;
using System.IO.MemoryMappedFiles;

namespace MigrateTask
{
    class Program
    {
        /// <summary>轉檔工作</summary>
        static DbWorker _worker;
        /// <summary>
        /// Both maps are held in static fields so they stay referenced while the worker runs.
        /// </summary>
        static MemoryMappedFile mmf;
        static MemoryMappedFile mmfCodeBook;
        
        static void Main(String[] args)
        {
            MessageCenter.SetLoggerID("WORKER");

            // If the array is sized to zero because no arguments were given, the else branch
            // replaces it.
            String[] workerArgs = new String[args.Length];
            if (workerArgs.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    workerArgs[i] = args[i];
                }
            }
            else
            {
                // With both conversion flags false, the data-database branch runs and isExclusive
                // stays false, so the MySQL connection below is chosen.
                Boolean isConvertSystemDB = false;
                Boolean isConvertLogDB = false;
                Boolean isExclusive = false;
                // The array has exactly one slot so CreateMMF can fill workerArgs[0] with the
                // settings map name through ref.
                workerArgs = new String[1];

                Dictionary<String, Object> dicSetting = new Dictionary<String, Object>();
                String backupDir = @"F:\Program Files (x86)\ATEN\eco Sensors\";
                String exportDir = @"E:\Projects\ECO_DC\Tools\DbMigrate\Debug\backup";
                String sysConnect = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + backupDir + "sysdb.mdb;Jet OLEDB:Database Password=<password>";
                // Each key includes its trailing '=' or ':' character, so any lookup must use the
                // same exact string.
                dicSetting["PARENT_PID="] = "4";
                dicSetting["EXCLUSIVE="] = "1";
                dicSetting["SYSDB:"] = sysConnect ?? "";
                dicSetting["EXPORT_ROOT:"] = exportDir ?? "";
                dicSetting["COL_DELIMITER:"] = ",";
                dicSetting["TEXT_ENCLOSER:"] = "\"";
                dicSetting["NULL_FIELD:"] = @"\N";
                dicSetting["LINE_FEED:"] = @"\r\n";
                dicSetting["BOOLTRUEAS:"] = "\"true\"";
                if (isConvertSystemDB)
                {
                    dicSetting["WORKER_TYPE="] = "CONVERT_SYSDB";
                    dicSetting["WORKER_ID="] = "ConvertSysDB";
                    isExclusive = true;
                }
                else if (isConvertLogDB)
                {
                    dicSetting["WORKER_TYPE="] = "CONVERT_LOGDB";
                    dicSetting["WORKER_ID="] = "ConvertLogDB";
                    dicSetting["DATA_DATE:"] = "20160101";
                    isExclusive = true;
                }
                else
                {
                    dicSetting["WORKER_TYPE="] = "CONVERT_DATADB";
                    dicSetting["DATA_DATE:"] = "20160101";
                    dicSetting["INCLUDE_SYSDB:"] = "0";
                }

                // The sysdb and logdb conversions set isExclusive and read an Access data file.
                // The default data conversion uses MySQL instead.
                if (isExclusive)
                {
                    dicSetting["DATADB_TYPE:"] = "Access";
                    dicSetting["DATADB_NAME:"] = "datadb";
                    // The Access file path is backupDir, then "datadb\ndatadb_", then the
                    // DATA_DATE: value, then ".mdb".
                    dicSetting["DATA_CONNECT:"] = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + backupDir + @"datadb\ndatadb_" + dicSetting["DATA_DATE:"] + ".mdb;Jet OLEDB:Database Password=<password>";
                }
                else
                {
                    dicSetting["DATADB_TYPE:"] = "MySQL";
                    dicSetting["DATADB_NAME:"] = "eco_T7QF3AX0";
                    dicSetting["DATA_CONNECT:"] =
                        "Database=eco_T7QF3AX0;Data Source='127.0.0.1';Port=3306;" +
                        "User Id=root;Pooling=true;Min Pool Size=0;Max Pool Size=150;" +
                        "Default Command Timeout=0;" +
                    "charset=utf8;Password=<password>";
                }

                Dictionary<string, Object> msgDic = new Dictionary<string, Object>();// codebook construct
                                                                                     // get all name-id pair from sysdb,ndatadb, datadb
                DbAPI.ConvertAllID(sysConnect);
                Dictionary<String, OrderedDictionary> pairs = DbAPI.GetAllIDDirectory();// key:name_id, DBTYPE, ID_Name, Value: ID_value
                // Each OrderedDictionary is stored under its name_id key as an Object, giving the
                // code book the same value type as dicSetting.
                foreach (string name_id in pairs.Keys)
                {
                    msgDic[name_id] = pairs[name_id];           
                }
                // The name starts empty and is set by CreateMMF through ref, then stored under
                // CODE_BOOK: for the worker.
                string mmfName = "";
                mmfCodeBook = Common.CreateMMF(ref mmfName, msgDic);// ref set name
                dicSetting["CODE_BOOK:"] = mmfName;

                // The settings map is written last so that it already holds CODE_BOOK:, and its
                // name lands in workerArgs[0], the single argument the worker receives.
                mmf = Common.CreateMMF(ref workerArgs[0], dicSetting);

            
            }
            // Both paths reach this point, so the worker gets either the caller's arguments or the
            // single map name.
            _worker = new DbWorker();
            _worker.Start(workerArgs);   
        }

        /// <summary>
        /// Converts five sample times to US Eastern time and prints each one with its Kind.
        /// Unspecified and Local values are converted from the local zone, and the Utc value is
        /// converted from UTC.
        /// </summary>
        public static void DateTimeTest()
        {
            DateTime[] dates = { new DateTime(2010, 01, 01, 0, 01, 00),
                             new DateTime(2010, 01, 01, 0, 01, 00,
                                          DateTimeKind.Utc),
                             new DateTime(2010, 01, 01, 0, 01, 00,
                                          DateTimeKind.Local),
                             new DateTime(2010, 11, 06, 23, 30, 00),
                             new DateTime(2010, 11, 07, 02, 30, 00) };
            TimeZoneInfo easternZone;

            // Retrieve TimeZoneInfo object for US Eastern Time
            try
            {
                // If the zone cannot be found or is invalid, the method prints a message and
                // returns without converting anything.
                easternZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                Console.WriteLine("Unable to retrieve the Eastern Standard time zone.");
                return;
            }
            catch (InvalidTimeZoneException)
            {
                Console.WriteLine("Unable to retrieve the Eastern Standard time zone.");
                return;
            }

            Console.WriteLine("Local time zone: {0}\n", TimeZoneInfo.Local.DisplayName);
            foreach (DateTime date in dates)
            {
                // The two November samples show how the conversion handles times around a clock
                // change, when the local zone has one.
                DateTime targetTime = TimeZoneInfo.ConvertTime(date, easternZone);
                Console.WriteLine("Converted {0} {1} to {2}.", date, date.Kind, targetTime);
            }
        }
    }
}
