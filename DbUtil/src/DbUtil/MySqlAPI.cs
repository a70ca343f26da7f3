/*
 * Finds a MySQL table's primary-key column through the connector's schema collections. It also
 * sums row counts over the listed tables whose names end with a given suffix. Both of these
 * methods catch their exceptions and return a neutral value (null or 0), so a failure looks the
 * same as an empty result. The key lookup needs a connection the caller has already opened. The
 * row count opens and closes its own connection from a connection string.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using System.Collections.Generic;


namespace DbUtil
{
    public class MySqlAPI
    {
        // enhance or revise this API
        public static void PostLog(string log)
        {

        }

        public static string MySQL_GetPrimaryKey(MySqlConnection con, string strTable)
        {
            try
            {
                bool hasPrimary = false;
                string indexName = null;
                string pkColumn = null;

                DataTable idxTable = null;
                DataTable idxColTable = null;

                // The third slot of the restriction array filters both schema collections by table
                // name; the other slots are left open.
                string[] restrictions = new string[] { null, null, strTable, null };

                // The connection isn't opened here. A closed one returns null at once, the same
                // result as a table with no primary key.
                if (ConnectionState.Open != con.State)
                {
                    return null;
                }
                idxTable = con.GetSchema("Indexes", restrictions);
                idxColTable = con.GetSchema("IndexColumns", restrictions);

                // determin the primary key of that table
                foreach (DataRow row in idxTable.Rows)
                {
                    // indexName keeps the last row read, so after the break it holds the first
                    // index whose PRIMARY flag is true. Example: rows idx_a (false) then PRIMARY
                    // (true) stop on the second row with indexName = PRIMARY.
                    indexName = row["INDEX_NAME"].ToString();
                    hasPrimary = (bool)row["PRIMARY"];
                    if (hasPrimary)
                        break;
                }

                // no primary key? 
                if (!hasPrimary)
                    return null;

                // find a name corresponding to the primary column
                foreach (DataRow row in idxColTable.Rows)
                {
                    // Only the first IndexColumns row of that index is taken, so a composite key
                    // yields one column name. When no row matches, the result is null.
                    if (indexName == (string)row["INDEX_NAME"])
                    {
                        pkColumn = (string)row["COLUMN_NAME"];
                        break;
                    }
                }

                return pkColumn;
            }
            catch (Exception)
            {
            }
            // Any exception from GetSchema or from the casts lands here and also yields null.
            return null;
        }

        public static long GetTotalRowCount(string dataConnecting, string dataDate)
        {
            long totalRowCount = 0;
            MySqlConnection con = null;
            MySqlCommand cmd = null;
            DataTable tbl = new DataTable();
            try
            {
                List<string> tableList = new List<string>();

                // time dependent, we MAY need seperate process to control the table-name-range
                con = new MySqlConnection(dataConnecting);
                con.Open();

                // show list of tables from MySQL
                tableList = DbAPI.GetTableNameList(true, con, dataDate);

                // count
                for (int i = 0; i < tableList.Count; i++)
                {
                    // Tables whose names don't end with dataDate are skipped, and the match is
                    // case-sensitive. Example: with dataDate "_b", table t_b is counted and t_a is
                    // not.
                    string table = tableList[i];

                    //string key with Date
                    if (!table.EndsWith(dataDate) ||
                        false)
                    {
                        continue;
                    }

                    // Each table is counted in its own try, so a failing query drops only that
                    // table from the sum and the loop goes on.
                    try
                    {
                        cmd = con.CreateCommand();
                        if (cmd != null)
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = @"SELECT count(*) FROM `" + table + "`";
                            
                            // count(*) comes back boxed; Convert.ToInt64 widens it before adding,
                            // and a null or DBNull result adds nothing.
                            object ret = cmd.ExecuteScalar();
                            if( ret != null && ret != DBNull.Value)
                            {
                                totalRowCount += Convert.ToInt64(ret);
                            }
                            cmd.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return totalRowCount;
            }
            catch (Exception)
            {
                // An error outside the per-table loop, such as a failed Open, returns 0, the same
                // value as when no table matches.
                return 0;
            }
            finally
            {
                // Disposes a command left over when ExecuteScalar threw before the in-loop
                // Dispose, then closes the connection opened above.
                try
                {
                    if (cmd != null) cmd.Dispose();
                    if (con != null)
                    {
                        con.Close();
                        con.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    } // end class
}
