using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using PublicUtil;

namespace ProcessUtil
{
    /// <summary>
    /// Runs an outside program (the destination's utility) and keeps the lines it prints, for the
    /// caller to read on its own schedule.
    /// </summary>
    public class ProcessMonitor
    {
        private readonly List<string> _lines = new List<string>();
        private Process _process;
        private Thread _reader;

        public ProcessMonitor()
        {
        }

        /// <summary>Starts exe with args in workDir; false when it cannot start.</summary>
        public bool Start(string exe, string args, string workDir, bool showWindow)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                // Mono cannot start a program in a folder written with '\' where '/' separates.
                psi.WorkingDirectory = workDir.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = !showWindow;
                psi.RedirectStandardOutput = true;
                _process = Process.Start(psi);
                _reader = new Thread(ReadOutput);
                _reader.IsBackground = true;
                _reader.Start();
                return true;
            }
            catch (Exception ex)
            {
                MessageCenter.WriteLog(MessageCenter.LOGLEVEL_ERROR, "ProcessMonitor.Start " + exe + ": " + ex.Message);
                return false;
            }
        }

        private void ReadOutput()
        {
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
            {
                lock (_lines)
                {
                    _lines.Add(line);
                }
            }
        }

        /// <summary>The lines printed since the last call, never null.</summary>
        public List<string> ReadLogs()
        {
            lock (_lines)
            {
                List<string> lines = new List<string>(_lines);
                _lines.Clear();
                return lines;
            }
        }

        /// <summary>True once the program has ended and all it printed has been read in.</summary>
        public bool isProcessExited()
        {
            return _reader == null || !_reader.IsAlive;
        }
    }
}
