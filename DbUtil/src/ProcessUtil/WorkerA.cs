/*
 * Runs as a child worker process that a parent drives over a ProcessWorker channel. Start hands
 * the command-line arguments to Run on a new thread. Run joins the arguments into the name of a
 * memory-mapped file that holds a Unicode XML dictionary; if that file can be read, the parameters
 * come from it, and if not, Run waits up to ten seconds for the channel to deliver them. It then
 * checks the worker type, starts a watchdog on the parent, checks the parameters and steps a
 * progress count from 0 to 100%. Next it reports the result table, either by the name of a new
 * memory-mapped file or directly. Every path ends in the finally block, which waits for a
 * "SafeToExit" reply and then ends the process.
 */
using CustomXmlSerialization;
using PublicUtil;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Xml;

namespace ProcessUtil
{
    /// <summary>
    /// 數值運算
    /// </summary>
    public class WorkerA
    {
        public WorkerA()
        {
        }

        /// <summary>
        /// Set by Start before the worker thread begins, so Run always sees the arguments.
        /// </summary>
        private string[] _Args;
        private string _sCodebase = "";
        /// <summary>
        /// Bracketed list of the cleaned parameters. Run builds it, and watchParent only writes it
        /// to the log when the parent disappears.
        /// </summary>
        private string _AllParams = "";
        /// <summary>
        /// 建立子行程後, 交給子傳遞參數
        /// </summary>
        public void Start(params string[] args)
        {
            // Start returns at once. The process is ended by Run through Environment.Exit, not by
            // the caller.
            _Args = args;
            System.Threading.Thread thr = new System.Threading.Thread(Run);
            thr.Start();
        }


        /// <summary>
        /// A single channel is shared by Run and the watchParent thread. Parameters, logs,
        /// progress, the result and the final status all pass through it.
        /// </summary>
        private ProcessWorker _CHANNEL = new ProcessWorker();
        /// <summary>
        /// Takes the parameters, does the timed progress work, sends the result and then ends the
        /// process. Every return inside the try still runs the finally block, so the SafeToExit
        /// wait and Environment.Exit happen on each path.
        /// </summary>
        public void Run()
        {
            MemoryMappedFile mmf = null;
            Dictionary<string, object> dictionary = null;
            string strKey;
            int indx;
            try
            {
                strKey = "";
                if (_Args != null)
                {
                    // The arguments are joined with no separator and then trimmed. For example,
                    // {"AB", "CD "} gives "ABCD", which is used as the name of the memory-mapped
                    // file.
                    for (indx = 0; indx < _Args.Length; indx++)
                    {
                        strKey += _Args[indx];
                    }
                }
                strKey = strKey.Trim();
                if (!String.IsNullOrEmpty(strKey))
                {
                    PublicUtil.MessageCenter.WriteLog(strKey, PublicUtil.MessageCenter.LOGLEVEL_INFO);
                    // OpenExisting throws if no file of that name exists. The catch below logs the
                    // error and leaves dictionary null, which sends control to the channel-wait
                    // path.
                    using (MemoryMappedFile mmf_Key = MemoryMappedFile.OpenExisting(strKey, MemoryMappedFileRights.Read))
                    {
                        using (MemoryMappedViewStream stream_Key = mmf_Key.CreateViewStream(0, 0, MemoryMappedFileAccess.Read))
                        {
                            BinaryReader br_Key = new BinaryReader(stream_Key);
                            // The view starts at offset 0 with size 0, so it reaches to the end of
                            // the mapping, and every byte it exposes is read as UTF-16 text.
                            byte[] xmlByteArray = br_Key.ReadBytes((int)stream_Key.Length);
                            if (xmlByteArray != null)
                            {
                                string xml = System.Text.Encoding.Unicode.GetString(xmlByteArray);
                                dictionary = (Dictionary<string, object>)CustomXmlDeserializer.Deserialize(xml, WriteMode.IncludeAllMembersAndTheirHierarchy, new TestMeTypeConverter());
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Errors here are only logged. Run goes on, and because dictionary is still null
                // it falls back to waiting on the channel.
                PublicUtil.MessageCenter.WriteLog(exp.Message + exp.StackTrace, MessageCenter.LOGLEVEL_ERROR);
            }

            bool bSucceeded = false;
            TimeSpan dt;
            DateTime dtBegin = DateTime.Now;
            List<string> listParams = new List<string>();
            try
            {
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Waiting Parameters");
                // A non-empty dictionary read from shared memory is the parameter source.
                // Otherwise WaitParametersEx waits up to 10 × 1000 ms for the parent to send them.
                // If either path fails, Run reports "Canceled".
                if (dictionary != null && dictionary.Count > 0)
                {
                    if (!_CHANNEL.GetParametersFromShm(dictionary, ref listParams))
                    {
                        PublicUtil.MessageCenter.WriteLog("No Param", PublicUtil.MessageCenter.LOGLEVEL_INFO);
                        _CHANNEL.SendLog("No Param");
                        _CHANNEL.Finished(false, "Canceled");
                        return;
                    }
                }
                else if (!_CHANNEL.WaitParametersEx(ref listParams, 10 * 1000))
                {
                    PublicUtil.MessageCenter.WriteLog("No Param", PublicUtil.MessageCenter.LOGLEVEL_INFO);
                    _CHANNEL.SendLog("No Param");
                    _CHANNEL.Finished(false, "Canceled");
                    return;
                }

                // Measures how long getting the parameters took. dtBegin is then reset so that
                // each later elapsed log covers only its own phase.
                dt = DateTime.Now - dtBegin;
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Waiting Parameters done, elapsed=" + PublicUtil.Common.Ms2TimeSpan(dt.TotalMilliseconds, true) +", Type=" + _CHANNEL.GetWorkerType());
                dtBegin = DateTime.Now;

                // Only CONVERT_SYSDB, CONVERT_LOGDB and CONVERT_DATADB are accepted, compared
                // without regard to case. Any other type is canceled before the watchdog starts.
                if (!_CHANNEL.GetWorkerType().Equals("CONVERT_SYSDB", StringComparison.InvariantCultureIgnoreCase)
                 && !_CHANNEL.GetWorkerType().Equals("CONVERT_LOGDB", StringComparison.InvariantCultureIgnoreCase)
                 && !_CHANNEL.GetWorkerType().Equals("CONVERT_DATADB", StringComparison.InvariantCultureIgnoreCase)
                 )
                {
                    PublicUtil.MessageCenter.WriteLog("Unknown WorkerType", PublicUtil.MessageCenter.LOGLEVEL_INFO);
                    _CHANNEL.SendLog("Unknown WorkerType");
                    _CHANNEL.Finished(false, "Canceled");
                    return;
                }
                Thread threadWatch;
                // The watchdog is a background thread, so it never keeps the process alive by
                // itself. It ends the process if the parent goes away while work is running.
                threadWatch = new Thread(watchParent);
                threadWatch.IsBackground = true;
                threadWatch.Start();
                {
                    DataTable dtResult = new DataTable();
                    foreach (string strParam in listParams)
                    {
                        // A parameter with no colon makes IndexOf return -1, so Substring(0, -1)
                        // throws. The outer catch then reports "Failed".
                        indx = strParam.IndexOf(":");
                        string strField = strParam.Substring(0, indx);
                        string strValue = strParam.Substring(indx + 1);
                        strField = strField.ToLower();
                    }
                    {
                        List<string> list_Params = new List<string>();

                        // CR and LF are removed and each parameter is trimmed. Null and blank
                        // entries are dropped. For example, " a:1\r\n" becomes "[a:1]" in
                        // _AllParams and "a:1" in list_Params.
                        _AllParams = "";
                        foreach (string param in listParams)
                        {
                            if (param == null)
                            {
                            }
                            else
                            {
                                string tmpParam = param;
                                tmpParam = tmpParam.Replace("\r", "");
                                tmpParam = tmpParam.Replace("\n", "");
                                tmpParam = tmpParam.Trim();
                                if (!string.IsNullOrEmpty(tmpParam))
                                {
                                    _AllParams += "[";
                                    _AllParams += tmpParam;
                                    _AllParams += "]";
                                    list_Params.Add(tmpParam);
                                }
                            }
                        }
                        // At least two non-blank parameters are required. With fewer, Run sends
                        // the count to the parent and cancels.
                        if (list_Params.Count < 2)
                        {
                            PublicUtil.MessageCenter.WriteLog("Param count= " + list_Params.Count, PublicUtil.MessageCenter.LOGLEVEL_INFO);
                            _CHANNEL.SendLog("Less param count= " + list_Params.Count);
                            _CHANNEL.Finished(false, "Canceled");
                            return;
                        }
                        string sMsg = string.Format("{0}: Running, type={1}, exclusive={2}", _CHANNEL.GetWorkerID(), _CHANNEL.GetWorkerType(), _CHANNEL.isExclusive());
                        _CHANNEL.SendLog(sMsg);

                        {
                            // percent counts down from 100, and 100 - percent is the progress
                            // sent. Progress is reported as 0% first, then rises by 5 per step, so
                            // 20 steps reach 100%.
                            int percent = 100;
                            {
                                DateTime dPLast = DateTime.Now;
                                _CHANNEL.SetProgress(100 - percent);
                                _CHANNEL.SendLog((100 - percent) + "%");
                                while (percent > 0)
                                {
                                    dt = DateTime.Now - dPLast;
                                    // A step happens only once at least 100 ms have passed since
                                    // the last one. With the 100 ms sleep, nearly every pass takes
                                    // a step, so the run takes about 2 seconds.
                                    if (dt.TotalMilliseconds >= 100.0)
                                    {
                                        percent -= 5;
                                        _CHANNEL.SetProgress(100 - percent);
                                        _CHANNEL.SendLog((100 - percent) + "%");
                                        dPLast = DateTime.Now;
                                    }
                                    Thread.Sleep(100);
                                }
                                // Success is set only after progress reaches 100%. A failure while
                                // sending the result below can still clear it.
                                bSucceeded = true;
                                dt = DateTime.Now - dtBegin;
                                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Calculation done, elapsed=" + PublicUtil.Common.Ms2TimeSpan(dt.TotalMilliseconds, true));
                                _CHANNEL.SendLog("Calculation done, elapsed=" + PublicUtil.Common.Ms2TimeSpan(dt.TotalMilliseconds, true));
                                dtBegin = DateTime.Now;
                                {
                                    {
                                        {
                                            {
                                                {
                                                    {
                                                        {
                                                            {
                                                                {
                                                                    {
                                                                        {
                                                                            {
                                                                                {
                                                                                    {
                                                                                        // A table with rows is sent as XML through a named
                                                                                        // memory-mapped file. An empty table goes straight
                                                                                        // through the channel with a comma argument.
                                                                                        if (dtResult.Rows.Count > 0)
                                                                                        {
                                                                                            dtResult.TableName = "QueryResult";
                                                                                            try
                                                                                            {
                                                                                                Guid guid = Guid.NewGuid();
                                                                                                // The file name is a new GUID in upper case, so each
                                                                                                // result gets a unique name, and the parent opens
                                                                                                // the file by that name.
                                                                                                string strMMF = string.Format("{0}", guid);
                                                                                                strMMF = strMMF.ToUpper();
                                                                                                XmlDocument xmlDoc = CustomXmlSerializer.Serialize(dtResult, WriteMode.IncludeAllMembersAndTheirHierarchy, "ChildResult");
                                                                                                string outXml = xmlDoc.OuterXml;
                                                                                                byte[] xmlByteArray = System.Text.Encoding.Unicode.GetBytes(outXml);
                                                                                                dt = DateTime.Now - dtBegin;
                                                                                                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Serialization done, elapsed=" + PublicUtil.Common.Ms2TimeSpan(dt.TotalMilliseconds, true));
                                                                                                dtBegin = DateTime.Now;
                                                                                                // The mapping is sized to the exact byte length of
                                                                                                // the XML. It is kept in mmf and disposed only in
                                                                                                // the finally block after the SafeToExit wait, so
                                                                                                // the mapping stays open while the parent reads it.
                                                                                                mmf = MemoryMappedFile.CreateOrOpen(strMMF, xmlByteArray.Length, MemoryMappedFileAccess.ReadWrite);
                                                                                                if (mmf != null)
                                                                                                {
                                                                                                    MemoryMappedViewStream mmfStream = mmf.CreateViewStream();
                                                                                                    if (mmfStream != null)
                                                                                                    {
                                                                                                        BinaryWriter bw = new BinaryWriter(mmfStream);
                                                                                                        bw.Write(xmlByteArray);
                                                                                                    }
                                                                                                    // Only the mapping's name is sent. The parent must
                                                                                                    // decode the bytes as Unicode to get the XML, whose
                                                                                                    // root is named "ChildResult".
                                                                                                    _CHANNEL.SendResultTable(strMMF);
                                                                                                }
                                                                                            }
                                                                                            catch (Exception exp)
                                                                                            {
                                                                                                // A failure while serializing or writing the file
                                                                                                // turns the run into "Failed", even though the
                                                                                                // progress completed.
                                                                                                bSucceeded = false;
                                                                                                PublicUtil.MessageCenter.WriteLog("MMF: " + exp.Message, PublicUtil.MessageCenter.LOGLEVEL_ERROR);
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            _CHANNEL.SendResultTable(dtResult, ",");
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // The final status is sent as a log line plus
                                                    // Finished: true with "Success" or false with
                                                    // "Failed".
                                                    if (bSucceeded)
                                                    {
                                                        _CHANNEL.SendLog(_CHANNEL.GetWorkerID() + ": Succeeded, type=" + _CHANNEL.GetWorkerType());
                                                        _CHANNEL.Finished(true, "Success");
                                                    }
                                                    else
                                                    {
                                                        _CHANNEL.SendLog(_CHANNEL.GetWorkerID() + ": Failed, type=" + _CHANNEL.GetWorkerType());
                                                        _CHANNEL.Finished(false, "Failed");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Any exception not caught earlier, such as a malformed parameter, is logged with
                // its stack trace and reported as "Failed".
                PublicUtil.MessageCenter.WriteLog("Child#2: " + exp.Message, PublicUtil.MessageCenter.LOGLEVEL_ERROR);
                PublicUtil.MessageCenter.WriteLog("Child#2: " + exp.StackTrace, PublicUtil.MessageCenter.LOGLEVEL_ERROR);
                _CHANNEL.Finished(false, "Failed");
            }
            finally
            {
                // This block runs after success, failure, cancellation or an exception.
                dt = DateTime.Now - dtBegin;
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Send Result done, elapsed=" + PublicUtil.Common.Ms2TimeSpan(dt.TotalMilliseconds, true));
                dtBegin = DateTime.Now;
                // Waits up to 5 seconds for the parent's "SafeToExit" reply before the result
                // mapping is released. After the timeout, the process goes on to exit anyway.
                _CHANNEL.WaitResponse("SafeToExit", 5 * 1000);
                dt = DateTime.Now - dtBegin;
                PublicUtil.MessageCenter.WriteLog(MessageCenter.LOGLEVEL_INFO, "Got Ack, elapsed=" + PublicUtil.Common.Ms2TimeSpan(dt.TotalMilliseconds, true));
                if (mmf != null)
                {
                    mmf.Dispose();
                }
                // The process always exits with code 0. The outcome reaches the parent only
                // through the earlier Finished call.
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Checks the parent every 200 ms. As soon as IsParentRunning returns false, it logs the
        /// parameters and ends the whole process with code 0, skipping Run's finally block.
        /// </summary>
        public void watchParent()
        {
            while (true)
            {
                if (_CHANNEL.IsParentRunning())
                {
                    System.Threading.Thread.Sleep(200);
                }
                else
                {
                    PublicUtil.MessageCenter.WriteLog("Parent can't be detected: " + _AllParams, PublicUtil.MessageCenter.LOGLEVEL_INFO);
                    Environment.Exit(0);
                }
            }
        }
    }
}
