using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>Runs MigrateTask.exe as a parent would and collects its output lines.</summary>
    public static class WorkerRun
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Starts the worker with the given argument and standard-input lines, reads until
        /// SUCCESS or FAILED, answers SafeToExit and waits for the exit.
        /// </summary>
        public static List<string> Run(string argument, params string[] inputLines)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Folder, "MigrateTask.exe"), argument);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            List<string> lines = new List<string>();
            using (Process p = Process.Start(psi))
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
                    lines.Add(output);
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
            return lines;
        }

        /// <summary>The value of the last line with this tag, or null.</summary>
        public static string Value(List<string> lines, string tag)
        {
            string found = null;
            foreach (string line in lines)
            {
                int at = line.IndexOf(" " + tag + ":\t");
                if (at >= 0)
                {
                    found = line.Substring(at + tag.Length + 3);
                }
            }
            return found;
        }
    }
}
