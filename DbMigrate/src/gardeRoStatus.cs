/*
 * Keeps, per install folder, a binding to an export folder plus per-table row statistics,
 * persisted in gardero_info.xml beside the executable. Every method that reads or changes bindings
 * first reloads the whole dictionary from that file under _synBinding, and the changing ones save
 * it back, so the file holds the real state and _pathBinding is only the latest loaded copy. Paths
 * are normalized to backslashes with a trailing separator before use as keys. UpdateCalculated
 * stores the statistics, GetCalculatedByDate groups them by day, and the two row-total methods sum
 * those groups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PublicUtil;

namespace DbMigrate
{
    public class gardeRoStatus
    {
        /// <summary>
        /// Single lock for both the in-memory dictionary and the file; Clear replaces it with a new
        /// object.
        /// </summary>
        Object _synBinding;
        private string _bindFile;
        /// <summary>
        /// Keyed by install path in the form reFormatPath returns.
        /// </summary>
        private Dictionary<string, gardeRoInfo> _pathBinding;

        public gardeRoStatus()
        {
            Clear();
        }

        public void Clear()
        {
            _bindFile = AppDomain.CurrentDomain.BaseDirectory + "gardero_info.xml";
            _synBinding = new object();
            _pathBinding = new Dictionary<string, gardeRoInfo>();
        }

        /// <summary>
        /// Converts forward slashes and appends one trailing backslash, e.g. "C:/eco" becomes
        /// "C:\eco\"; an already normalized path is returned unchanged.
        /// </summary>
        public string reFormatPath(string rawPath)
        {
            string toPath = rawPath.Replace("/", "\\");
            if (!toPath.EndsWith("\\")) toPath += "\\";
            return toPath;
        }

        /// <summary>
        /// Sums _tblRows over every stored day for the install folder; an unbound folder gives 0.
        /// </summary>
        public long GetTotalRows(string ecoPath)
        {
            lock (_synBinding)
            {
                long totalRows = 0;
                string destPath = reFormatPath(ecoPath);

                // Its own lock on the same object does not deadlock, because a thread may re-enter
                // a lock it holds.
                // It reloads the file, so _pathBinding below is the saved state.
                Dictionary<string, List<CsvInfo>> allTables = GetCalculatedByDate(ecoPath);

                if (!_pathBinding.ContainsKey(destPath)) return 0;
                foreach (string finDate in allTables.Keys)
                {
                    if (!allTables.ContainsKey(finDate)) continue;
                    foreach (CsvInfo info in allTables[finDate])
                    {
                        totalRows += info._tblRows;
                    }
                }
                return totalRows;
            }
        }

        /// <summary>
        /// Sums only the days named in finDates, each in the same form as the stored _tblDay; days
        /// with no statistics add nothing, and a day listed twice is counted twice.
        /// </summary>
        public long GetLastFinished(string ecoPath, List<string> finDates)
        {
            lock (_synBinding)
            {
                long totalRows = 0;
                string destPath = reFormatPath(ecoPath);

                // It reloads the file, so _pathBinding below is the saved state.
                Dictionary<string, List<CsvInfo>> allTables = GetCalculatedByDate(ecoPath);

                if (!_pathBinding.ContainsKey(destPath)) return 0;
                foreach (string finDate in finDates)
                {
                    if (!allTables.ContainsKey(finDate)) continue;
                    foreach (CsvInfo info in allTables[finDate])
                    {
                        totalRows += info._tblRows;
                    }
                }
                return totalRows;
            }
        }

        /// <summary>
        /// Creates the binding if absent, otherwise overwrites both stored paths while keeping any
        /// statistics already saved for the folder.
        /// </summary>
        public void UpdateEcoPathBinding(string ecoPath, string bakPath)
        {
            string reEcoPath = reFormatPath(ecoPath);
            string reBakPath = reFormatPath(bakPath);

            lock (_synBinding)
            {
                // Reloading before the change keeps entries saved to the file through any other
                // instance since the last load; a missing or unreadable file starts an empty
                // dictionary.
                _pathBinding = (Dictionary<string, gardeRoInfo>)Common.LoadConfigObject(_bindFile);
                if (_pathBinding == null) _pathBinding = new Dictionary<string, gardeRoInfo>();

                if (!_pathBinding.ContainsKey(reEcoPath))
                {
                    _pathBinding[reEcoPath] = new gardeRoInfo();
                }

                _pathBinding[reEcoPath].installPath = reEcoPath;
                _pathBinding[reEcoPath].exportPath = reBakPath;

                Common.SaveConfigObject(_bindFile, _pathBinding, "PathBinder");
            }
        }

        /// <summary>
        /// Precedence: a dcPath subfolder when the folder matches an installed service, else the
        /// stored binding, else "migrate\" under the install folder. dcPath is appended to
        /// directly, so it needs a trailing separator, e.g. "D:\bak\" gives
        /// "D:\bak\migGardeRo\".
        /// </summary>
        public string GetEcoBakPath(string ecoPath, string dcPath)
        {
            string reEcoPath = reFormatPath(ecoPath);
            lock (_synBinding)
            {
                _pathBinding = (Dictionary<string, gardeRoInfo>)Common.LoadConfigObject(_bindFile);
                if (_pathBinding == null) _pathBinding = new Dictionary<string, gardeRoInfo>();

                // The entry must exist before the export path is assigned at the end of the
                // method.
                if (!_pathBinding.ContainsKey(reEcoPath))
                {
                    _pathBinding[reEcoPath] = new gardeRoInfo();
                }

                string bakPath = "";
                // Matching uses IsSameDirectory instead of a key lookup, so a binding stored under
                // a differently written path still supplies its export path.
                foreach (string existEcoPath in _pathBinding.Keys)
                {
                    if (!Common.IsSameDirectory(existEcoPath, reEcoPath)) continue;
                    bakPath = _pathBinding[existEcoPath].exportPath;
                    break;
                }
                // A dcPath only takes effect for the two known service folders; for other folders
                // the stored binding or the default is kept.
                if (!string.IsNullOrEmpty(dcPath))
                {
                    string strSensorsPath = ServiceUtil.ServiceAPI.GetServiceInstallFolder("eco Sensors Monitor");
                    if (!string.IsNullOrEmpty(strSensorsPath)
                        && Common.IsSameDirectory(reEcoPath, reFormatPath(strSensorsPath)))
                    {
                        bakPath = dcPath + "migGardeRo\\";
                    }
                    else
                    {
                        string strMasterPath = ServiceUtil.ServiceAPI.GetServiceInstallFolder("eco Sensors Master");
                        if (!string.IsNullOrEmpty(strMasterPath)
                            && Common.IsSameDirectory(reEcoPath, reFormatPath(strMasterPath)))
                        {
                            bakPath = dcPath + "migEcoMaster\\";
                        }
                    }
                }
                if (string.IsNullOrEmpty(bakPath))
                {
                    // Fallback under the install folder, e.g. "C:\eco\" gives "C:\eco\migrate\".
                    bakPath = reEcoPath + "migrate\\";
                }

                // Saving the chosen path lets a later call with an empty dcPath return it through
                // the loop above.
                _pathBinding[reEcoPath].exportPath = bakPath;
                Common.SaveConfigObject(_bindFile, _pathBinding, "PathBinder");

                return bakPath;
            }
        }

        /// <summary>
        /// Reverse lookup from an export folder to its install folder; the first matching key in
        /// dictionary order wins, and an empty string is returned when none matches.
        /// </summary>
        public string GetEcoPathByExport(string expPath)
        {
            reFormatPath(expPath);
            lock (_synBinding)
            {
                _pathBinding = (Dictionary<string, gardeRoInfo>)Common.LoadConfigObject(_bindFile);
                if (_pathBinding == null) _pathBinding = new Dictionary<string, gardeRoInfo>();

                string ecoPath = string.Empty;
                foreach (string eachEcoPath in _pathBinding.Keys)
                {
                    // expPath is compared exactly as passed against each stored export path.
                    if (!Common.IsSameDirectory(expPath, _pathBinding[eachEcoPath].exportPath)) continue;
                    ecoPath = eachEcoPath;
                    break;
                }
                return ecoPath;
            }
        }

        /// <summary>
        /// 依据生成的rowCounter或checkSum文件计算统计值
        /// </summary>
        /// <param name="ecoPath"></param>
        /// <param name="dtRows"></param>
        public void UpdateCalculated(string ecoPath, DataTable dtRows)
        {
            string reEcoPath = reFormatPath(ecoPath);

            lock (_synBinding)
            {
                _pathBinding = (Dictionary<string, gardeRoInfo>)Common.LoadConfigObject(_bindFile);
                if (_pathBinding == null) _pathBinding = new Dictionary<string, gardeRoInfo>();

                if (!_pathBinding.ContainsKey(reEcoPath))
                {
                    _pathBinding[reEcoPath] = new gardeRoInfo();
                }

                // Each row must carry the columns TableName, Rows, Columns, FailedRows and Date; a
                // missing column or a value that cannot be converted throws and the file is not
                // saved.
                for (int i = 0; i < dtRows.Rows.Count; i++)
                {
                    // Trimming and upper-casing make differently written names of one table share
                    // one summary entry.
                    string tblName = Convert.ToString(dtRows.Rows[i]["TableName"]).Trim().ToUpper();
                    long tblRows = Convert.ToInt64(dtRows.Rows[i]["Rows"]);
                    var tblCols = Convert.ToInt64(dtRows.Rows[i]["Columns"]);
                    var failRows = Convert.ToInt64(dtRows.Rows[i]["FailedRows"]);
                    string tblDay = Convert.ToString(dtRows.Rows[i]["Date"]);

                    // Rows dated today in yyyyMMdd form are not recorded, so only earlier days
                    // reach the summary.
                    if (tblDay.Equals(DateTime.Now.ToString("yyyyMMdd"))) continue;
                    new CsvInfo(tblName);

                    if (_pathBinding.ContainsKey(reEcoPath))
                    {
                        // There is one entry per table, not per day, so a later row for the same
                        // table replaces the values and day stored by an earlier row.
                        if (!_pathBinding[reEcoPath].sysSummaryInfo.ContainsKey(tblName))
                        {
                            _pathBinding[reEcoPath].sysSummaryInfo[tblName] = new CsvInfo(tblName);
                        }
                        _pathBinding[reEcoPath].sysSummaryInfo[tblName].Set(tblRows,
                            DbUtil.DbAPI.Estimate(tblName, tblRows), tblCols, failRows, tblDay);
                    }
                }

                Common.SaveConfigObject(_bindFile, _pathBinding, "PathBinder");
            }
        }

        /// <summary>
        /// Builds a day-to-tables map from the stored summary; each table appears once, under its
        /// stored _tblDay. An unbound folder or absent summary gives an empty map, and the call
        /// also refreshes _pathBinding from the file, which GetTotalRows and GetLastFinished rely
        /// on.
        /// </summary>
        public Dictionary<string, List<CsvInfo>> GetCalculatedByDate(string ecoPath)
        {
            string reEcoPath = reFormatPath(ecoPath);
            lock (_synBinding)
            {
                Dictionary<string, List<CsvInfo>> allTables = new Dictionary<string, List<CsvInfo>>();
                _pathBinding = (Dictionary<string, gardeRoInfo>)Common.LoadConfigObject(_bindFile);
                if (_pathBinding == null) _pathBinding = new Dictionary<string, gardeRoInfo>();

                if (_pathBinding.ContainsKey(reEcoPath) && _pathBinding[reEcoPath].sysSummaryInfo != null)
                {
                    foreach (string tblName in _pathBinding[reEcoPath].sysSummaryInfo.Keys)
                    {
                        string tblDay = _pathBinding[reEcoPath].sysSummaryInfo[tblName]._tblDay;
                        if (!allTables.ContainsKey(tblDay))
                        {
                            allTables[tblDay] = new List<CsvInfo>();
                        }
                        allTables[tblDay].Add(_pathBinding[reEcoPath].sysSummaryInfo[tblName]);
                    }
                }
                return allTables;
            }
        }
    }
}
