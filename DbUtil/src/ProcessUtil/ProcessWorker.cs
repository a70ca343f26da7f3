/*
 * Runs the child side of a line-based protocol with a parent process over standard input and
 * output. Setup lines PARENT_PID=, WORKER_ID=, WORKER_TYPE= and EXCLUSIVE= fill the worker's
 * fields, and any other non-empty line becomes a job parameter, whether it is read from the input
 * stream or built from a key/value dictionary. Blocking reads can be guarded by a watchdog thread
 * that ends the whole process if no line arrives in time. Outgoing messages get a timestamp and a
 * tag such as PROGRESS:, ERROR: or RESULT_ROW:, and pass through one lock-guarded queue that
 * writes each message as a single flushed line. The caller assigns the two public streams before
 * reading or sending; while the output stream is null, messages are dropped.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Diagnostics;
using PublicUtil;

namespace ProcessUtil
{
    public class ProcessWorker
    {
        /// <summary>
        /// Guards _logQueue and the output stream. SendResultTable holds it across a whole table so
        /// those lines aren't interleaved with other threads' messages. C# locks are reentrant, so
        /// the nested lock in Write2Master doesn't block.
        /// </summary>
        private object _lockLog = new object();
        private bool _exclusive = false;
    	public StreamReader _standardInput;
    	public StreamWriter _standardOutput;
        private List<string> _logQueue = new List<string>();
        /// <summary>
        /// Stays -1 until a PARENT_PID= line arrives; IsParentRunning treats any value at or below
        /// zero as no parent.
        /// </summary>
        private long _parentID = -1;
        private string _workerType= "";
        private string _workerID = "";

    	public ProcessWorker()
    	{
    		_standardInput = null;
    		_standardOutput = null;
    	}

        public void InputCountDownDog( object obj) 
        {
            // The argument packs two values: the low 28 bits are the wait in milliseconds, and any
            // bit in the top four asks for a FAILED "Canceled" message before exiting. Example:
            // WaitParametersEx with timeout 5000 passes 0x10001388, which sleeps 5000 ms and sends
            // the message. WaitResponse passes plain 5000 and exits without it.
            uint dwTimeout = Convert.ToUInt32(obj);
            while (true)
            {
                try
                {
                    // An Abort raised in this thread during the sleep skips the exit below.
                    // Otherwise, once the wait runs out, the whole process ends with exit code 0.
                    Thread.Sleep((int)(dwTimeout & 0x0FFFFFFF));

                    if ((dwTimeout & 0xf0000000) > 0)
                    {
                        Finished(false, "Canceled");
                    }
                    MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "WaitResponse timeout: " + dwTimeout);
                    Environment.Exit(0); // exit the process abnormally !
                }
                catch (Exception)
                {
                }
            }
		}

        // wait the "parent process" response for some interval
        //     parent conquers, true is returned
        //     parent aborts, child exits anyway
        public bool WaitResponse(string sWantedResponse, uint timeout = 5000)
        {
            // Each pass starts a fresh watchdog, so the timeout applies to every line read rather
            // than to the whole wait, and a timeout of 0 blocks with no limit. Lines that don't
            // start with sWantedResponse (case-insensitive) are discarded and reading continues.
            // With no input stream the loop is skipped and true is returned at once.
            Thread countdown = null;
            while (_standardInput != null)
            {
                if (timeout > 0)
                {
                    countdown = new Thread(new ParameterizedThreadStart(InputCountDownDog));
                    countdown.IsBackground = true;
                    countdown.Start(timeout);
                }

                // False is returned only when the input has ended. A timeout ends the process
                // instead of returning false.
                try
                {
                    string line = _standardInput.ReadLine();
                    try
                    {
                        if (countdown != null)
                        {
                            MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "WaitResponse done: " + timeout);
                            // Aborting the watchdog here, after a line or end of input has come
                            // back, is what keeps it from ending the process.
                            countdown.Abort();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (line == null) // the parent has closed its end
                        return false;

                    line = line.Trim();
                    line = line.Replace("\r", "");
                    line = line.Replace("\n", "");
                    if (!string.IsNullOrEmpty(line) && line.StartsWith(sWantedResponse, StringComparison.InvariantCultureIgnoreCase))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A read error is reported to the parent, and the loop reads again under a new
                    // watchdog.
                    SendError(ex.Message + ex.StackTrace);
                }
            } // while
            return true;
        }

        public void ParseInputLine(string line, ref List<string> param)
        {
            // Prefixes match case-sensitively. An unmatched non-empty line is kept whole, key and
            // all, as a parameter. A non-numeric PARENT_PID or EXCLUSIVE value makes
            // Convert.ToInt32 throw to the caller.
            if (line.StartsWith("PARENT_PID="))
            {
                _parentID = Convert.ToInt32( line.Substring("PARENT_PID=".Length));
            }
            else if(line.StartsWith("WORKER_ID="))
            {
                _workerID =  line.Substring("WORKER_ID=".Length);
            }
            else if (line.StartsWith("WORKER_TYPE="))
            {
                _workerType = line.Substring("WORKER_TYPE=".Length);
            }
            else if (line.StartsWith("EXCLUSIVE="))
            {
                // Only a positive number sets the flag: EXCLUSIVE=1 gives true, while EXCLUSIVE=0
                // or EXCLUSIVE=-1 give false.
                _exclusive = (0 < Convert.ToInt32(line.Substring("EXCLUSIVE=".Length)) ? true : false);
            }            
            else if (!string.IsNullOrEmpty(line))
            {
                param.Add(line);
            }
        }

        public bool GetParametersFromShm(Dictionary<string, object> pairs, ref List<string> parameters)
        {
            parameters.Clear();

            string key;
            // Key and value are joined with nothing between, so a setup key must carry its own '='
            // to be recognised. Key WORKER_ID= with value w1 becomes WORKER_ID=w1. Key WORKER_ID
            // gives WORKER_IDw1, which is kept as a parameter. Entries whose value is an
            // OrderedDictionary are skipped.
            foreach (KeyValuePair<string, object> p in pairs)
            {
                if (p.Value.GetType() != typeof(OrderedDictionary))
                {
                    key = p.Key;
                    string line = key + p.Value.ToString();
                    ParseInputLine(line, ref parameters);
                }
            }
            // Setup entries aren't counted, so a dictionary holding only setup keys returns false
            // even though the fields were set.
            return parameters.Count > 0 ? true : false;
        }

        // consider: we may not get any parameter
        public bool WaitParametersEx( ref List<string> parameters, uint timeout = 0)
        {
            // Parameters end at two blank lines in a row, and any non-empty line resets that
            // count. Example: A, blank, B, blank, blank collects A and B and returns true. End of
            // input returns false, even when parameters were already collected.
            parameters.Clear();
            int emptycount = 0;
            try
            {
                if (_standardInput != null)
                {
                    Thread countdown = null;
                    while (true)
                    {
                        if (timeout > 0)
                        {
                            countdown = new Thread(new ParameterizedThreadStart(InputCountDownDog));
                            countdown.IsBackground = true;

                            // The added flag bit makes the watchdog send FAILED "Canceled" before
                            // ending the process. As in WaitResponse, the timeout restarts with
                            // every line.
                            uint dwTimeout = timeout + 0x10000000;    // this is the hang-dog for parsing
                            countdown.Start(dwTimeout);
                        }

                        try
                        {
                            string line = _standardInput.ReadLine();
                            try
                            {
                                if (countdown != null)
                                {
                                    countdown.Abort();      // make it stop!
                                }
                            }
                            catch (Exception)
                            {
                            }
                            if (line == null) // the parent has closed its end
                                break;

                            // The trim and replaces turn whitespace-only lines into empty ones, so
                            // they count toward the two-blank-line end.
                            line = line.Trim();
                            line = line.Replace("\r", "");
                            line = line.Replace("\n", "");
                            if (!string.IsNullOrEmpty(line))
                            {
                                emptycount = 0;
                                ParseInputLine(line, ref parameters);
                            }
                            else // something wrong here
                            {
                                emptycount++;
                                if( emptycount >= 2)
                                    return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, ex.Message + ex.StackTrace);
                            // A bad line, such as a non-numeric PARENT_PID, is logged and
                            // reported, and reading goes on.
                            SendError(ex.Message + ex.StackTrace);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, ex.Message + ex.StackTrace);
            }
            // Reached when there is no input stream, the input has ended, or an error escapes the loop.
            return false;
        }

        public long GetParentID()
        {
            return _parentID;
        }
        public string GetWorkerType()
        {
            return _workerType;
        }
        public string GetWorkerID()
        {
            return _workerID;
        }
        public bool isExclusive()
        {
            return _exclusive;
        }

        // it makes the "parent" responsible for log-flushing
		private void Write2Master(string format, params string[] list)
		{
            lock(_lockLog)
            {
                try
			    {
				    // A failed string.Format drops only this message; LogRedirect below still runs
				    // and drains anything already queued.
				    string log = string.Format(format, list);
				    DateTime dt = DateTime.Now;
				    // Each message is prefixed with local time as month-day and time to the
				    // millisecond, followed by one space.
				    string tag = dt.ToString("MM-dd HH:mm:ss.fff ");
                    _logQueue.Add( tag + log );
                }
			    catch (Exception)
			    {
			    }
                LogRedirect();
            }
		}

        /// <summary>
        /// Runs only under _lockLog and drains the queue front to back. Carriage returns and line
        /// feeds are removed, so every message, even a multi-line stack trace, reaches the parent
        /// as one line. Messages that are empty after that, or that arrive while _standardOutput is
        /// null, are discarded rather than kept for later.
        /// </summary>
        private void LogRedirect()
        {
            string log = "";
            while(_logQueue.Count>0)
            {
                log = _logQueue[0];
                _logQueue.RemoveAt(0);

                log = log.Replace("\r", "");
                log = log.Replace("\n", "");

                if (!string.IsNullOrEmpty(log))
                {
                    if (_standardOutput != null)
                    {
                        _standardOutput.WriteLine(log);
                        // Flushing after every line lets the parent read each message as soon as
                        // it is written.
                        _standardOutput.Flush();
                    }
                }
            }
        }

        public bool IsParentRunning()
        {
            // Without a received PARENT_PID this returns false without scanning. Otherwise every
            // running process is checked for the recorded ID.
            if (_parentID <= 0)
                return false;
            Process[] ps = Process.GetProcesses();
            foreach (Process p in ps)
            {
                if (p.Id == _parentID)
                    return true;
            }
            return false;
        }

        // the below functions send "strange" string to "parent" process

        public void SetProgress(long pos)
        {
            Write2Master("PROGRESS:\t{0}", pos.ToString());
        }

        // exit job
        public void Finished(bool bSuccess, string strLog)
        {
            if (bSuccess)
                Write2Master("SUCCESS:\t{0}", strLog);
            else
                Write2Master("FAILED:\t{0}", strLog);
        }


        // hiden log send!
        public void SendLog(string strLog)
        {
            Write2Master("LOG:\t{0}", strLog);
        }

        public void SendKey(string key, string value)
        {
            // Key messages start with -_- and the trimmed, upper-cased key: SendKey(" rows ", "5")
            // sends -_-ROWS:\t5.
            Write2Master("-_-{0}:\t{1}", key.Trim().ToUpper(), value);
        }
        public void SendError(string strLog)
        {
            Write2Master("ERROR:\t{0}", strLog);
        }

        // use shared memery
        public void SendResultTable(string resultShmName)
        {
            Write2Master("RESULT_SHM:\t{0}", resultShmName);
        }

        public void SendResultTable(DataTable tbl, string strDelimiter)
        {
            // Sends four header lines, all joined with strDelimiter: column names, types as full
            // .NET names such as System.Int32, primary-key positions and defaults. Then one
            // RESULT_ROW line per row follows. A table with no rows sends only the headers.
            if (tbl == null) return;

            // lock obj to avoid destruction!
            lock (_lockLog)
            {
                // send column name
                string line = "";
                // Each field is prefixed with the delimiter and the first delimiter is cut off
                // afterwards. Every line below is joined the same way.
                foreach (DataColumn col in tbl.Columns)
                {
                    line += strDelimiter;
                    line += col.ColumnName;
                }
                if (line != "")
                    line = line.Substring(strDelimiter.Length);
                Write2Master("RESULT_COLNAME:\t{0}", line);


                // send column type
                line = "";
                foreach (DataColumn col in tbl.Columns)
                {
                    line += strDelimiter;
                    line += col.DataType;
                }
                if (line != "")
                    line = line.Substring(strDelimiter.Length);
                Write2Master("RESULT_COLTYPE:\t{0}", line);


                // send column unique
                line = "";
                List<string> pks = new List<string>();
                // RESULT_UNIKEY gives each column its 1-based position in the primary key, or 0.
                // Example: columns id, code and name with PrimaryKey {code, id} and delimiter |
                // yield 2|1|0.
                for (int i = 0; i < tbl.PrimaryKey.Length; i++)
                {
                    pks.Add(tbl.PrimaryKey[i].ColumnName);
                }
                foreach (DataColumn col in tbl.Columns)
                {
                    line += strDelimiter;
                    string flag = "0";
                    for (int p = 0; p < pks.Count; p++)
                    {
                        if (col.ColumnName.Equals(pks[p], StringComparison.CurrentCultureIgnoreCase))
                        {
                            flag = string.Format("{0}", p + 1);
                            break;
                        }
                    }
                    line += flag;
                }
                if (line != "")
                    line = line.Substring(strDelimiter.Length);
                Write2Master("RESULT_UNIKEY:\t{0}", line);


                // send column default
                line = "";
                foreach (DataColumn col in tbl.Columns)
                {
                    line += strDelimiter;
                    line += col.DefaultValue;
                }
                if (line != "")
                    line = line.Substring(strDelimiter.Length);
                Write2Master("RESULT_DEFAULT:\t{0}", line);


                // send data row one by one
                for (int k = 0; k < tbl.Rows.Count; k++)
                {
                    line = "";

                    for (int i = 0; i < tbl.Columns.Count; i++)
                    {
                        line += strDelimiter;
                        // DateTime values drop fractional seconds. DBNull becomes an empty string.
                        if (tbl.Columns[i].DataType == typeof(DateTime) && !tbl.Rows[k].IsNull(i))
                        {
                            DateTime dt = (DateTime)(tbl.Rows[k].ItemArray[i]);
                            line += dt.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            line += tbl.Rows[k].ItemArray[i].ToString();
                        }
                    }

                    if (line != "")
                        line = line.Substring(strDelimiter.Length);

                    Write2Master("RESULT_ROW:\t{0}", line);
                }
            }
        }

        public static string DumpTable(DataTable tbl, string strDelimiter = ",")
        {
            // Builds the same layout as SendResultTable as readable text, with labelled header
            // lines and a row count. It takes no lock and sends nothing.
            StringBuilder sb = new StringBuilder();

            string line = "";
            foreach (DataColumn col in tbl.Columns)
            {
                line += strDelimiter;
                line += col.ColumnName;
            }
            if (line != "")
                line = line.Substring(strDelimiter.Length);
            sb.Append("Column Name: " + line + "\r\n");


            // send column type
            line = "";
            foreach (DataColumn col in tbl.Columns)
            {
                line += strDelimiter;
                line += col.DataType;
            }
            if (line != "")
                line = line.Substring(strDelimiter.Length);
            sb.Append("Column Type: " + line + "\r\n");


            // send column unique
            line = "";
            List<string> pks = new List<string>();
            for (int i = 0; i < tbl.PrimaryKey.Length; i++)
            {
                pks.Add(tbl.PrimaryKey[i].ColumnName);
            }
            foreach (DataColumn col in tbl.Columns)
            {
                line += strDelimiter;
                string flag = "0";
                for (int p = 0; p < pks.Count; p++)
                {
                    if (col.ColumnName.Equals(pks[p], StringComparison.CurrentCultureIgnoreCase))
                    {
                        flag = string.Format("{0}", p + 1);
                        break;
                    }
                }
                line += flag;
            }
            if (line != "")
                line = line.Substring(strDelimiter.Length);
            sb.Append("Column Unique: " + line + "\r\n");


            // send column default
            line = "";
            foreach (DataColumn col in tbl.Columns)
            {
                line += strDelimiter;
                line += col.DefaultValue;
            }
            if (line != "")
                line = line.Substring(strDelimiter.Length);
            sb.Append("Column Default: " + line + "\r\n");

            // the count
            sb.Append("Row Count: " + tbl.Rows.Count + "\r\n" );

            // send data row one by one
            for (int k = 0; k < tbl.Rows.Count; k++)
            {
                line = "";

                for (int i = 0; i < tbl.Columns.Count; i++)
                {
                    line += strDelimiter;
                    if (tbl.Columns[i].DataType == typeof(DateTime) && !tbl.Rows[k].IsNull(i))
                    {
                        DateTime dt = (DateTime)(tbl.Rows[k].ItemArray[i]);
                        line += dt.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        line += tbl.Rows[k].ItemArray[i].ToString();
                    }
                }

                if (line != "")
                    line = line.Substring(strDelimiter.Length);

                // Row numbers are zero-based and padded to four digits, so the third row prints as
                // #0002.
                sb.Append(string.Format("  #{0:0000}: {1}", k, line) + "\r\n");
            }
            return sb.ToString();
        }
    
    } // end class
}
