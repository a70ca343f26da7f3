/*
 * Runs one worker process per instance and follows it until it finishes. Start builds the
 * parameter lines and passes them either through a shared-memory block named in the arguments or
 * as lines on standard input. It then starts a background thread that parses the worker's output.
 * That thread fills the log queue, the progress, the result table and the result code. The caller
 * polls isProcessExited and the getters from its own thread, then calls Terminate, which ends the
 * process and frees the block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using CustomXmlSerialization;
using PublicUtil;

namespace ProcessUtil
{
    /// <summary>
    /// The parent's end of the worker protocol (ProcessWorker is the child's): starts one worker
    /// process for a ProcessContext, hands it its parameters and reads its "TAG:\tvalue" lines.
    /// </summary>
    public class ProcessCaller
    {
        /// <summary>
        /// Set to the context's task identity by Start.
        /// </summary>
        public string _Identity = "";

        /// <summary>
        /// Passed back to cbOnKeyValue, so one callback can tell which caller reported.
        /// </summary>
        private readonly int _slot;
        private ProcessContext _ctx;
        private Process _process;
        private Thread _reader;
        private StreamWriter _input;
        private readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        private string _lastInfo = "";
        private long _progress = 0;
        private int _resultCode = 0;       // 1 SUCCESS, -1 FAILED or no answer, 0 running
        private DataTable _resultTable = null;

        public ProcessCaller(int slot)
        {
            _slot = slot;
        }

        /// <summary>Starts ctx._ExePath; false when the process cannot start.</summary>
        public bool Start(ProcessContext ctx, bool unused)
        {
            _ctx = ctx;
            _Identity = ctx._TaskIdentity;
            try
            {
                // Keys end in "=", so Key + Value gives a "NAME=value" line. Lines from
                // ctx._ProcessParamLines with the same key replace the four fixed ones.
                Dictionary<string, object> lines = new Dictionary<string, object>();
                lines["PARENT_PID="] = Process.GetCurrentProcess().Id.ToString();
                lines["WORKER_TYPE="] = ctx._WorkerType;
                lines["WORKER_ID="] = ctx._TaskIdentity;
                lines["EXCLUSIVE="] = ctx._Exclusive ? "1" : "0";
                foreach (KeyValuePair<string, object> line in ctx._ProcessParamLines)
                {
                    lines[line.Key] = line.Value;
                }

                ProcessStartInfo psi = new ProcessStartInfo(ctx._ExePath);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                // With no argument the worker would not read its standard input: it gets an empty one.
                psi.Arguments = string.IsNullOrEmpty(ctx._CmdArguments) ? "\"\"" : ctx._CmdArguments;
                if (ctx._UseMMF)
                {
                    string name = "";
                    ctx._mmf = Common.CreateMMF(ref name, lines);
                    // With shared memory the arguments become the block's name as left in name by
                    // CreateMMF, so _CmdArguments is not passed. The block stays in ctx._mmf until
                    // FreeBlock.
                    psi.Arguments = name;
                }
                _process = Process.Start(psi);
                // No byte order mark, so the first line the worker reads does not begin with BOM
                // bytes. AutoFlush sends each line to the worker at once.
                _input = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false));
                _input.AutoFlush = true;
                if (!ctx._UseMMF)
                {
                    foreach (KeyValuePair<string, object> line in lines)
                    {
                        _input.WriteLine(line.Key + line.Value);
                    }
                    // Standard input stays open after these two empty lines, because Terminate
                    // later writes SafeToExit through it.
                    _input.WriteLine();
                    _input.WriteLine();
                }
                _reader = new Thread(ReadOutput);
                // A background thread does not keep the parent alive after its other threads end.
                _reader.IsBackground = true;
                _reader.Start();
                return true;
            }
            catch (Exception ex)
            {
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, "ProcessCaller.Start " + ctx._ExePath + ": " + ex.Message);
                // Frees a block that was already created when a later step, such as Process.Start,
                // throws.
                FreeBlock();
                return false;
            }
        }

        private void ReadOutput()
        {
            try
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    // MM-dd HH:mm:ss.fff TAG:\tvalue
                    int sep = line.IndexOf(":\t");
                    if (sep < 0)
                    {
                        continue;
                    }
                    // The tag runs from just after the last space before ":\t". A line ending in "
                    // PROGRESS:\t42" gives tag PROGRESS and value 42. With no space before the
                    // tag, the whole prefix becomes the tag.
                    int start = line.LastIndexOf(' ', sep) + 1;
                    string tag = line.Substring(start, sep - start);
                    string value = line.Substring(sep + 2);
                    if (tag == "LOG" || tag == "ERROR")
                    {
                        _lastInfo = tag == "LOG" ? value : "ERROR: " + value;
                        _logQueue.Enqueue(_lastInfo);
                    }
                    else if (tag == "PROGRESS")
                    {
                        // A non-numeric value throws; the catch below then ends reading, and the
                        // run counts as failed.
                        Interlocked.Exchange(ref _progress, Convert.ToInt64(value));
                    }
                    else if (tag.StartsWith("-_-"))
                    {
                        if (_ctx.cbOnKeyValue != null)
                        {
                            // The callback runs on this reader thread and gets the tag without its
                            // three leading characters.
                            _ctx.cbOnKeyValue(_slot, tag.Substring(3), value);
                        }
                    }
                    else if (tag == "RESULT_SHM")
                    {
                        // Tested before the RESULT_ prefix below, so a table in shared memory is
                        // not read as an inline table.
                        _resultTable = ReadResultBlock(value);
                    }
                    else if (tag.StartsWith("RESULT_"))
                    {
                        ReadInlineTable(tag, value);
                    }
                    else if (tag == "SUCCESS" || tag == "FAILED")
                    {
                        Interlocked.Exchange(ref _resultCode, tag == "SUCCESS" ? 1 : -1);
                        // Reading stops here, so lines printed after SUCCESS or FAILED are never
                        // read.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logQueue.Enqueue("ERROR: " + ex.Message);
            }
            // The output ended without SUCCESS or FAILED.
            Interlocked.CompareExchange(ref _resultCode, -1, 0);
        }

        private static DataTable ReadResultBlock(string name)
        {
            using (MemoryMappedFile block = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read))
            using (MemoryMappedViewStream stream = block.CreateViewStream(0, 0, MemoryMappedFileAccess.Read))
            {
                // Reads the whole view, including any unused zero bytes past the XML. These decode
                // as NUL characters, which Deserialize trims.
                byte[] bytes = new BinaryReader(stream).ReadBytes((int)stream.Length);
                return (DataTable)CustomXmlDeserializer.Deserialize(Encoding.Unicode.GetString(bytes), WriteMode.IncludeAllMembersAndTheirHierarchy, new TestMeTypeConverter());
            }
        }

        /// <summary>A table sent as RESULT_COLNAME, _COLTYPE, _UNIKEY, _DEFAULT and _ROW lines, joined by ",".</summary>
        private void ReadInlineTable(string tag, string value)
        {
            // Split at every comma with no quoting, so a comma always ends a field.
            string[] parts = value.Split(',');
            DataTable table = _resultTable;
            if (tag == "RESULT_COLNAME")
            {
                // RESULT_COLNAME must come first, since it creates the table the other tags use.
                // Empty names are skipped: "A,B," gives two columns.
                table = new DataTable("QueryResult");
                foreach (string name in parts)
                {
                    if (name.Length > 0)
                    {
                        table.Columns.Add(name);
                    }
                }
                _resultTable = table;
            }
            else if (tag == "RESULT_COLTYPE")
            {
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // Names such as System.Int32 are resolved; a name Type.GetType cannot find
                    // makes the column a string column.
                    table.Columns[i].DataType = Type.GetType(parts[i]) ?? typeof(string);
                }
            }
            else if (tag == "RESULT_UNIKEY")
            {
                // Non-zero numbers give each column's place in the key. With parts "0,2,1", the
                // key is the third column followed by the second.
                SortedDictionary<int, DataColumn> keys = new SortedDictionary<int, DataColumn>();
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    if (parts[i] != "0")
                    {
                        keys[Convert.ToInt32(parts[i])] = table.Columns[i];
                    }
                }
                table.PrimaryKey = new List<DataColumn>(keys.Values).ToArray();
            }
            else if (tag == "RESULT_ROW")
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // An empty field becomes DBNull in a non-string column but stays "" in a
                    // string column. For example, an Int32 column turns "" into DBNull and "7"
                    // into 7. Rows.Add throws on a repeated primary key, which ends reading.
                    row[i] = parts[i].Length == 0 && table.Columns[i].DataType != typeof(string) ? (object)DBNull.Value : parts[i];
                }
                table.Rows.Add(row);
            }
        }

        public bool isProcessExited()
        {
            // Returns true once a result code is set or the reader has stopped. The process itself
            // may still run after SUCCESS until Terminate ends it.
            return _resultCode != 0 || (_reader != null && !_reader.IsAlive);
        }

        public string ReadNextLog(bool unused)
        {
            string log;
            // An empty string means no log is waiting right now.
            return _logQueue.TryDequeue(out log) ? log : "";
        }

        public string GetLastInfo()
        {
            return _lastInfo;
        }

        public long getProgress()
        {
            return Interlocked.Read(ref _progress);
        }

        /// <summary>Greater than 0 when the worker reported SUCCESS.</summary>
        public int getResultCode()
        {
            return _resultCode;
        }

        public DataTable getResultTable()
        {
            // Filled only by the reader thread; read it after isProcessExited, since before that
            // it may still be growing.
            return _resultTable;
        }

        /// <summary>Tells the worker SafeToExit, waits up to ms for it to end, then kills it.</summary>
        public void Terminate(int ms)
        {
            try
            {
                if (_process != null)
                {
                    try
                    {
                        // The worker may already have closed its input, so an IOException here is
                        // ignored.
                        _input.WriteLine("SafeToExit");
                    }
                    catch (IOException)
                    {
                    }
                    // Kill is followed by a second wait, so Terminate(3000) can wait up to 6000 ms
                    // in all.
                    if (!_process.WaitForExit(ms))
                    {
                        _process.Kill();
                        _process.WaitForExit(ms);
                    }
                    _process.Dispose();
                    _process = null;
                }
            }
            catch (Exception ex)
            {
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, "ProcessCaller.Terminate: " + ex.Message);
            }
            // Runs even when ending the process throws.
            FreeBlock();
        }

        private void FreeBlock()
        {
            // Clears the context's field, so a second call finds null and does nothing.
            if (_ctx != null && _ctx._mmf != null)
            {
                _ctx._mmf.Dispose();
                _ctx._mmf = null;
            }
        }
    }
}
