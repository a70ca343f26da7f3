using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using DbUtil;
using PublicUtil;

// DbAPI keeps the code book in static fields: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A sample installation built by stubs/sample/make-install.sh, and folders to export to.</summary>
    public static class Sample
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "backend-tests");
        public static readonly DateTime Day1 = DateTime.Today.AddDays(-2);
        public static readonly DateTime Day2 = DateTime.Today.AddDays(-1);
        public static readonly string Ymd1 = Day1.ToString("yyyyMMdd"), Ymd2 = Day2.ToString("yyyyMMdd");

        public static string Connect(string mdb)
        {
            return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdb + ";Jet OLEDB:Database Password=<SYSDB_PASSWORD>";
        }

        /// <summary>Builds a fresh installation (kind "access" or "mysql") and returns its folder.</summary>
        public static string Build(string kind = "access", string dbVersion = "1.4.1.6")
        {
            string dir = NewFolder();
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "sample", "make-install.sh"));
            ProcessStartInfo psi = new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\" {2} {3:yyyy-MM-dd} {4:yyyy-MM-dd}", script, dir, kind, Day1, Day2));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["DB_VERSION"] = dbVersion;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new InvalidOperationException("make-install.sh failed");
                }
            }
            return dir;
        }

        /// <summary>Changes a sample database with the sqlite3 tool.</summary>
        public static void Sql(string mdb, string sql)
        {
            ProcessStartInfo psi = new ProcessStartInfo("sqlite3", "\"" + mdb + "\" \"" + sql.Replace("\"", "\\\"") + "\"");
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
            }
        }

        /// <summary>Leaves a day's data file with a table that cannot be read (its columns are gone).</summary>
        public static void BreakDay(string source, string ymd)
        {
            Sql(source + "/datadb/ndatadb_" + ymd + ".mdb", "DROP TABLE dev_min_pw_pd_; CREATE TABLE dev_min_pw_pd_ (ID INTEGER);");
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The ID code book of an installation, in a block made as DbMigrate makes it.</summary>
        public static IDisposable CodeBook(string source, out string name)
        {
            DbAPI.ConvertAllID(Connect(source + "/sysdb.mdb"));
            Dictionary<string, object> codebooks = new Dictionary<string, object>();
            Dictionary<string, OrderedDictionary> dirs = DbAPI.GetAllIDDirectory();
            foreach (string tbl in dirs.Keys)
            {
                codebooks[tbl] = dirs[tbl];
            }
            name = "";
            return Common.CreateMMF(ref name, codebooks);
        }

        /// <summary>The MigrateTask.exe processes this process started that still run.</summary>
        public static List<int> Workers()
        {
            List<int> found = new List<int>();
            string me = Process.GetCurrentProcess().Id.ToString();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string[] stat = File.ReadAllText(dir + "/stat").Split(')')[1].Trim().Split(' ');
                    if (stat[1] == me && File.ReadAllText(dir + "/cmdline").Contains("MigrateTask.exe"))
                    {
                        found.Add(Convert.ToInt32(Path.GetFileName(dir)));
                    }
                }
                catch (Exception)
                {
                }
            }
            return found;
        }
    }
}
