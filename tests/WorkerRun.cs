extern alias app;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using CustomXmlSerialization;
using DbUtil;
using PublicUtil;
using SharedMemory = app::System.IO.MemoryMappedFiles.MemoryMappedFile;

namespace Tests
{
    /// <summary>Runs MigrateTask.exe as a parent would and collects what it answers.</summary>
    public class WorkerRun
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public List<string> Lines = new List<string>();
        /// <summary>The table named by RESULT_SHM, read before the worker is told SafeToExit.</summary>
        public DataTable Result;
        public bool Exited;

        /// <summary>
        /// Starts the worker with the given argument and standard-input lines, reads until
        /// SUCCESS or FAILED, answers SafeToExit and waits for the exit.
        /// </summary>
        public static WorkerRun Run(string argument, params string[] inputLines)
        {
            WorkerRun run = new WorkerRun();
            using (Process p = Begin(argument))
            {
                StreamWriter input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                foreach (string line in inputLines)
                {
                    input.WriteLine(line);
                }
                input.Flush();
                string output;
                while ((output = p.StandardOutput.ReadLine()) != null)
                {
                    run.Lines.Add(output);
                    if (output.Contains(" RESULT_SHM:\t"))
                    {
                        run.Result = ReadTable(output.Substring(output.IndexOf('\t') + 1));
                    }
                    if (output.Contains(" SUCCESS:\t") || output.Contains(" FAILED:\t"))
                    {
                        input.WriteLine("SafeToExit");
                        input.Flush();
                        break;
                    }
                }
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                }
            }
            return run;
        }

        private static Process Begin(string argument)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Folder, "MigrateTask.exe"), argument);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            return Process.Start(psi);
        }

        /// <summary>
        /// Starts the worker with an empty argument, writes these lines and closes its input, as a
        /// parent that has gone leaves it. Exited tells whether the worker ended within 20 s.
        /// </summary>
        public static WorkerRun RunAndCloseInput(params string[] inputLines)
        {
            WorkerRun run = new WorkerRun();
            using (Process p = Begin("\"\""))
            {
                foreach (string line in inputLines)
                {
                    p.StandardInput.WriteLine(line);
                }
                p.StandardInput.Close();
                run.Exited = p.WaitForExit(20000);
                if (!run.Exited)
                {
                    p.Kill();
                }
                run.Lines.AddRange(p.StandardOutput.ReadToEnd().Split('\n'));
            }
            return run;
        }

        /// <summary>Runs a task as DbMigrate starts one: its parameters in a shared-memory block.</summary>
        public static WorkerRun RunWithBlock(Dictionary<string, object> parameters)
        {
            string name = "";
            using (SharedMemory block = Common.CreateMMF(ref name, parameters))
            {
                return Run(name);
            }
        }

        /// <summary>The standard parameters of a task on the sample installation.</summary>
        public static Dictionary<string, object> Task(string type, string source, string export, string codeBook)
        {
            return new Dictionary<string, object>()
            {
                { "PARENT_PID=", Process.GetCurrentProcess().Id.ToString() }, { "WORKER_TYPE=", type }, { "WORKER_ID=", type + "#1" },
                { "EXCLUSIVE=", "0" }, { "SYSDB:", Sample.Connect(source + "/sysdb.mdb") }, { "DATADB_TYPE:", "Access" },
                { "DATADB_NAME:", "datadb" }, { "EXPORT_ROOT:", export }, { "EXPORT_RELATIVE:", "datadb\\" },
                { "COL_DELIMITER:", "," }, { "TEXT_ENCLOSER:", "\"" }, { "NULL_FIELD:", "" }, { "LINE_FEED:", "\\r\\n" },
                { "CODE_BOOK:", codeBook }, { "LOG_LAST_FILE:", "" }, { "LOG_LAST_COUNT:", "-1" }, { "LOG_LAST_ID:", "-1" },
                { "LOG_LAST_TUID:", "-1" }, { "INCLUDE_SYSDB:", "0" },
            };
        }

        /// <summary>The parameters as standard-input lines, ending with two empty lines.</summary>
        public static string[] AsLines(Dictionary<string, object> parameters)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, object> p in parameters)
            {
                lines.Add(p.Key + p.Value);
            }
            lines.Add("");
            lines.Add("");
            return lines.ToArray();
        }

        private static DataTable ReadTable(string name)
        {
            SharedMemory block = SharedMemory.OpenExisting(name, MemoryMappedFileRights.Read);
            Stream stream = block.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
            string xml = Encoding.Unicode.GetString(new BinaryReader(stream).ReadBytes((int)stream.Length));
            stream.Dispose();
            block.Dispose();
            return (DataTable)CustomXmlDeserializer.Deserialize(xml, 8, new TestMeTypeConverter());
        }

        /// <summary>The value of the last line with this tag, or null.</summary>
        public string Value(string tag)
        {
            string found = null;
            foreach (string line in Lines)
            {
                int at = line.IndexOf(" " + tag + ":\t");
                if (at >= 0)
                {
                    found = line.Substring(at + tag.Length + 3);
                }
            }
            return found;
        }

        /// <summary>Every value of a tag, in order.</summary>
        public List<string> Values(string tag)
        {
            List<string> found = new List<string>();
            foreach (string line in Lines)
            {
                int at = line.IndexOf(" " + tag + ":\t");
                if (at >= 0)
                {
                    found.Add(line.Substring(at + tag.Length + 3));
                }
            }
            return found;
        }
    }
}
