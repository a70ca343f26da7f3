/*
 * Offers three static helpers over OLE DB connections: reading a two-column query into an ordered
 * key-to-value map, turning an OleDbType number into a .NET type name, and adding up the row
 * counts of every table a database exposes. Each database helper opens its own connection from the
 * given connection string, does its work inside a try block and closes everything in a finally
 * block. Both report failure through their return value rather than by throwing: GetIDMap returns
 * null and GetTotalRowCount returns 0.
 */
namespace DbUtil
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;

    public class AccessAPI
    {
        public static void PostLog(string log)
        {
        }

        /// <summary>
        /// Runs the query and maps column 0 to column 1 for each row, keeping the order in which
        /// the rows arrive. Columns after the second are ignored. With only one column, each key
        /// maps to 0. Returns null if the connection, the query or the conversion of any row fails.
        /// </summary>
        public static System.Collections.Specialized.OrderedDictionary GetIDMap(string sql, string sysConnecting)
        {
            OleDbConnection connection = null;
            OleDbCommand command = null;
            OleDbDataAdapter adapter = null;
            // Rows are gathered in dictionary, and result is set to it only after the loop ends,
            // so a failure halfway through never returns a partly filled map.
            System.Collections.Specialized.OrderedDictionary dictionary = new System.Collections.Specialized.OrderedDictionary();
            System.Collections.Specialized.OrderedDictionary result = null;
            try
            {
                List<string> list = new List<string>();
                connection = new OleDbConnection(sysConnecting);
                connection.Open();
                command = connection.CreateCommand();
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                adapter = new OleDbDataAdapter();
                adapter.SelectCommand = command;
                DataTable dt = new DataTable();
                adapter.Fill(dt);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow row = dt.Rows[i];
                    // Rows whose key cell is DBNull are skipped entirely, so they add no entry.
                    if (!row.IsNull(0))
                    {
                        object oSrcID = null;
                        // A column whose .NET type name contains "String" gives a trimmed string
                        // key, and any other column type is converted to Int64. A key "5" from a
                        // text column and 5L from a numeric column are therefore different keys.
                        if (dt.Columns[0].DataType.ToString().IndexOf("String") >= 0)
                        {
                            oSrcID = Convert.ToString(row[0]).Trim();
                        }
                        else
                        {
                            oSrcID = Convert.ToInt64(row[0]);
                        }
                        // The first row for a key wins and later duplicates are dropped. For
                        // example, the rows (" A ", 3) and ("A", 7) give the single entry "A" →
                        // 3L.
                        if (!dictionary.Contains(oSrcID))
                        {
                            if (dt.Columns.Count >= 2)
                            {
                                // A DBNull value in a text column becomes an empty string through
                                // Convert.ToString. In a numeric column, Convert.ToInt64 throws on
                                // DBNull, and the catch then makes the whole call return null.
                                if (dt.Columns[1].DataType.ToString().IndexOf("String") >= 0)
                                {
                                    dictionary.Add(oSrcID, Convert.ToString(row[1]).Trim());
                                }
                                else
                                {
                                    dictionary.Add(oSrcID, Convert.ToInt64(row[1]));
                                }
                            }
                            else
                            {
                                // Here the value is a boxed Int32 0, not an Int64 like the values
                                // from a numeric second column, so callers that unbox must allow
                                // for both types.
                                dictionary.Add(oSrcID, 0);
                            }
                        }
                    }
                }
                result = dictionary;
            }
            catch (Exception)
            {
                // Any exception from opening, filling or converting discards everything read so
                // far.
                result = null;
            }
            finally
            {
                // Cleanup runs adapter, then command, then connection. Errors during cleanup are
                // swallowed, so they never replace the result already chosen.
                try
                {
                    if (adapter != null)
                    {
                        adapter.Dispose();
                    }
                    if (command != null)
                    {
                        command.Dispose();
                    }
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Casts the raw integer to OleDbType and returns the short name of the matching .NET type.
        /// For example, 3 (OleDbType.Integer) gives "Int32" and 20 (OleDbType.BigInt) gives
        /// "Int64".
        /// </summary>
        public static string ConvertToJetDataType(int oleDbDataType)
        {
            switch (((OleDbType)oleDbDataType))
            {
                case OleDbType.BigInt:
                    return "Int64";

                case OleDbType.UnsignedBigInt:
                    return "UInt64";

                case OleDbType.Integer:
                    return "Int32";

                case OleDbType.UnsignedInt:
                    return "UInt32";

                case OleDbType.SmallInt:
                    return "Int16";

                case OleDbType.UnsignedSmallInt:
                    return "UInt16";

                case OleDbType.TinyInt:
                    return "SByte";

                case OleDbType.UnsignedTinyInt:
                    return "Byte";

                case OleDbType.Boolean:
                    return "Boolean";

                case OleDbType.BSTR:
                    return "String";

                case OleDbType.Currency:
                    return "Decimal";

                case OleDbType.Decimal:
                    return "Decimal";

                case OleDbType.Single:
                    return "Single";

                case OleDbType.Double:
                    return "Double";

                case OleDbType.Date:
                    return "DateTime";

                case OleDbType.Filetime:
                    return "DateTime";

                // The binary kinds (LongVarBinary, Binary, VarBinary) all return the element name
                // "Byte", not an array type name.
                case OleDbType.LongVarBinary:
                    return "Byte";

                case OleDbType.Binary:
                    return "Byte";

                case OleDbType.VarBinary:
                    return "Byte";

                case OleDbType.Char:
                    return "String";

                case OleDbType.LongVarChar:
                    return "String";

                case OleDbType.LongVarWChar:
                    return "String";

                case OleDbType.VarWChar:
                    return "String";

                case OleDbType.WChar:
                    return "String";

                case OleDbType.VarChar:
                    return "String";

                case OleDbType.Numeric:
                    return "Decimal";

                case OleDbType.VarNumeric:
                    return "Decimal";

                case OleDbType.DBDate:
                    return "DateTime";

                case OleDbType.DBTimeStamp:
                    return "DateTime";

                case OleDbType.DBTime:
                    return "TimeSpan";
            }
            // Any value not listed above, including numbers that match no OleDbType member, gives
            // an empty string.
            return "";
        }

        /// <summary>
        /// Opens one connection, asks DbAPI.GetTableNameList for the table names and adds up SELECT
        /// count(*) for each table. A result of 0 can mean empty tables or a failure to connect or
        /// list the tables.
        /// </summary>
        public static long GetTotalRowCount(string dataConnecting, string dataDate)
        {
            long totalRowCount = 0L;
            OleDbConnection connection = null;
            OleDbCommand command = null;
            DataTable table = new DataTable();
            try
            {
                List<string> tableList = new List<string>();
                connection = new OleDbConnection(dataConnecting);
                connection.Open();
                tableList = DbAPI.GetTableNameList(false, connection, "");
                for (int i = 0; i < tableList.Count; i++)
                {
                    string tableName = tableList[i];
                    // Each table has its own try block, so a table that cannot be counted adds
                    // nothing and the loop goes on. For example, tables of 10 and 5 rows plus one
                    // failing table give 15.
                    try
                    {
                        command = connection.CreateCommand();
                        if (command != null)
                        {
                            command.CommandType = CommandType.Text;
                            // The name is put in square brackets so that table names with spaces
                            // or reserved words still form a valid Jet SQL statement.
                            command.CommandText = "SELECT count(*) FROM [" + tableName + "]";
                            object count = command.ExecuteScalar();
                            // A null or DBNull scalar is skipped rather than converted, because
                            // Convert.ToInt64 would throw on DBNull.
                            if ((count != null) && (count != DBNull.Value))
                            {
                                totalRowCount += Convert.ToInt64(count);
                            }
                            command.Dispose();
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
                totalRowCount = 0L;
                // Reached only when opening the connection or listing the tables throws. Counts
                // already added are thrown away.
                return totalRowCount;
            }
            finally
            {
                try
                {
                    // The command variable still refers to the last command made in the loop. If
                    // ExecuteScalar threw before that command's own Dispose ran, it is disposed
                    // here.
                    if (command != null)
                    {
                        command.Dispose();
                    }
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
