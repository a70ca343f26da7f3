/*
 * Static helpers for file-system checks, path text handling, date, size and duration formatting,
 * drive capacity, recursive folder size, XML settings files, shared-memory parameter blocks,
 * folder zipping with SharpZipLib and a Java presence check. Most helpers catch exceptions and
 * return a default value (false, 0, -1, null or an empty string), so callers learn of failure only
 * from that value. Each Save method writes XML from CustomXmlSerialization as UTF-16 bytes, and
 * its matching Load method decodes with the same encoding. TickTimer measures milliseconds since
 * its last start or update, using Environment.TickCount under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Data;
using System.Diagnostics;

namespace PublicUtil
{
    public class Common
    {
        /// <summary>
        /// The probe file gets a random name and buffer size 1, and DeleteOnClose removes it when
        /// the using block disposes the stream. Any failure, such as a missing folder or denied
        /// access, returns false, or rethrows the original exception when throwIfFails is set.
        /// </summary>
        public static bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            try
            {
                using (FileStream fs = File.Create(
                    Path.Combine(
                        dirPath,
                        Path.GetRandomFileName()
                    ),
                    1,
                    FileOptions.DeleteOnClose)
                )
                { }
                return true;
            }
            catch
            {
                if (throwIfFails)
                    throw;
                else
                    return false;
            }
        }

        /// <summary>
        /// Pure string work with no disk access. "C:/a/b/" becomes "C:\a\b", is cut after its last
        /// separator and returns "C:\a\" with the separator kept. A path with no separator, such as
        /// "file", comes back unchanged.
        /// </summary>
        public static string GetParentFolder(string src)
        {
            if (string.IsNullOrEmpty(src))
                return string.Empty;
            string folder = src.Replace("/", "\\");
            if (folder.EndsWith("\\"))
                folder = folder.Substring(0, folder.Length - 1);
            int last = folder.LastIndexOf("\\");
            if (last >= 0)
                folder = folder.Substring(0, last + 1);
            return folder;
        }

        /// <summary>
        /// A folder that does not exist counts as having files and returns true. Otherwise every
        /// subfolder is searched, so a tree that holds only empty folders returns false.
        /// </summary>
        public static bool hasFilesInFolder(string folder)
        {
            if (!Directory.Exists(folder))
                return true;
            else
                return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length > 0;
        }

        /// <summary>
        /// Empties the folder but keeps the folder itself. The first error stops the work and is
        /// swallowed, which can leave some files deleted and others in place.
        /// </summary>
        public static void DeleteFolder(string folder)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folder);
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDirectory in di.GetDirectories())
                {
                    subDirectory.Delete(true);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Compares text only: separators are unified, whitespace trimmed and one trailing
        /// backslash ensured, so "C:/Data" and "c:\data\" match. Relative parts such as ".." are
        /// not resolved.
        /// </summary>
        public static bool IsSameDirectory(string src, string dst)
        {
            string strSrc = src.Replace("/", "\\").Trim();
            if (!strSrc.EndsWith("\\"))
                strSrc += "\\";

            string strDst = dst.Replace("/", "\\").Trim();
            if (!strDst.EndsWith("\\"))
                strDst += "\\";

            return strSrc.Equals(strDst, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns true only if every character of value occurs in alphaTable, so an empty value
        /// returns true.
        /// </summary>
        public static bool IsValidString(string value, string alphaTable)
        {
            foreach (char c in value)
                if (alphaTable.IndexOf(c) < 0)
                    return false;
            return true;
        }
        /// <summary>
        /// Digits only, so "-5" and "1.0" are false while an empty string is true.
        /// </summary>
        public static bool IsInteger(string value)
        {
            return IsValidString(value, "0123456789"); ;
        }
        public static string GetDateString(string dataDay, bool withDash)
        {
            string day = dataDay;
            if (withDash)
            {
                // The insert at 6 runs before the insert at 4 so the first one does not shift the
                // second position: "20130703" becomes "201307-03" and then "2013-07-03".
                if (day.Length == 8 && day.IndexOf("-") < 0)
                {
                    day = day.Insert(6, "-");
                    day = day.Insert(4, "-");
                }
            }
            else
            {
                day = day.Replace("-", "");
            }
            return day;
        }
        public static DateTime String2DateTime(string dataDay)
        {
            // The result defaults to the current time, so text that fails to parse yields
            // DateTime.Now rather than an error.
            DateTime dtEpoch = DateTime.Now;

            string day = dataDay;
            // An undashed string of up to 8 characters is dashed like GetDateString does. Dashed
            // text, such as the date-and-time string built by Tick2DateTime, is parsed as it
            // stands.
            if (day.Length <= 8 && day.IndexOf("-") < 0)
            {
                day = day.Insert(6, "-");
                day = day.Insert(4, "-");
            }
            //"2013-07-03"
            CultureInfo provider = new CultureInfo("en");
            // Only FormatException is caught here; any other exception from Insert or Parse
            // reaches the caller.
            try
            {
                dtEpoch = DateTime.Parse(day, provider);
            }
            catch (FormatException)
            {
            }
            return dtEpoch;
        }

        /// <summary>
        /// Divides by 1024^3 and prints two decimals with no unit, so 1610612736 gives "1.50".
        /// Negative sizes give "". The decimal separator follows the current culture.
        /// </summary>
        public static string Size2GigaFormat(long lSize)
        {
            long oneKB = 1024;

            if (lSize < 0)
                return "";

            string strRst;
            strRst = string.Format("{0:0.00}", (double)lSize / (oneKB * oneKB * oneKB));
            return strRst;
        }
        public static string Size2ShortFormat(long lSize, bool includeUnit = true)
        {
            long oneKB = 1024;
            long oneMB = oneKB * 1024;
            long oneGB = oneMB * 1024;

            if (lSize < 0)
                return "";

            string strRst = "";
            // Uses the largest unit the size reaches: 1536 gives "1.50 KB", 1048576 gives "1.00
            // MB", and 1023 stays "1023 Bytes" with no decimals.
            if (lSize >= oneGB)
            {
                strRst = string.Format("{0:0.00}{1}", (double)lSize / (oneGB), (includeUnit ? " GB" : ""));
            }
            else if (lSize >= oneMB)
            {
                strRst = string.Format("{0:0.00}{1}", (double)lSize / (oneMB), (includeUnit ? " MB" : ""));
            }
            else if (lSize >= oneKB)
            {
                strRst = string.Format("{0:0.00}{1}", (double)lSize / (oneKB), (includeUnit ? " KB" : ""));
            }
            else
            {
                strRst = string.Format("{0}{1}", lSize, (includeUnit ? " Bytes" : "")); ;
            }
            return strRst;
        }

        public static string Ms2TimeSpan(double mills, bool withMil = true)
        {
            string ts = "";
            // The cast drops any fraction of a millisecond, so 1500.9 is treated as 1500.
            long left = (long)mills;

            // Each unit is printed once the remainder reaches it, so exactly 1000 ms prints as
            // "00:00:01.000". 90061001 ms gives "1 01:01:01.001".
            if (left >= 1000 * 3600 * 24)
            {
                ts += string.Format("{0} ", left / (1000 * 3600 * 24));
                left %= (1000 * 3600 * 24);
            }
            if (left >= 1000 * 3600)
            {
                ts += string.Format("{0:00}:", left / (1000 * 3600));
                left %= (1000 * 3600);
            }
            else
                ts += "00:";

            if (left >= 1000 * 60)
            {
                ts += string.Format("{0:00}:", left / (1000 * 60));
                left %= (1000 * 60);
            }
            else
                ts += "00:";

            if (left >= 1000)
            {
                ts += string.Format("{0:00}", left / (1000));
                left %= (1000);
            }
            else
                ts += "00";
            if (withMil)
                ts += string.Format(".{0:000}", left);
            if (ts.StartsWith("00 "))
                ts = ts.Substring(3);
            return ts;
        }

        /// <summary>
        /// dataDay is dashed if it has no dash. Each unit of dataTick counts as ten seconds, split
        /// into hours, minutes and seconds: "20130703" with 372 gives 3720 s and then "2013-07-03
        /// 01:02:00". Hours do not wrap at 24, so a dataTick of 8640 or more gives an hour
        /// String2DateTime cannot parse, and the result is DateTime.Now.
        /// </summary>
        public static DateTime Tick2DateTime(string dataDay, long dataTick = 0)
        {
            string day = dataDay;
            if (dataDay.IndexOf("-") < 0)
            {
                day = day.Insert(6, "-");
                day = day.Insert(4, "-");
            }
            long nTick = dataTick * 10;
            day += string.Format(" {0:00}:{1:00}:{2:00}", nTick / 3600, (nTick % 3600) / 60, (nTick % 3600) % 60);

            return String2DateTime(day);
        }

        public static long GetDriveTotalSize(string path, long baseOn = 0)
        {
            string driveRoot = path;

            driveRoot = driveRoot.Replace("/", "\\");

            // The root is the text up to and including the first separator: "D:/data/x" becomes
            // "D:\". A path with no separator is kept whole.
            int pos = driveRoot.IndexOf("\\");
            if (pos >= 0)
                driveRoot = driveRoot.Substring(0, pos + 1);
            // Where '/' separates, as on Linux, the root "\" is "/".
            driveRoot = driveRoot.Replace('\\', Path.DirectorySeparatorChar);

            // Returns 0 for an empty root and -1 when the drive is not ready or its Name differs
            // from the root text. "D:" alone returns -1 because DriveInfo names it "D:\". A
            // positive baseOn divides the result, for example 1073741824 for whole gigabytes.
            if (string.IsNullOrEmpty(driveRoot))
                return 0;

            DriveInfo drive = new DriveInfo(driveRoot);
            if (drive.IsReady && drive.Name == driveRoot)
            {
                if (baseOn > 0)
                    return drive.TotalSize / baseOn;
                else
                    return drive.TotalSize;
            }
            return -1;
        }
        /// <summary>
        /// Same root handling and return codes as GetDriveTotalSize, but reports TotalFreeSpace,
        /// the free space on the volume without regard to per-user quotas.
        /// </summary>
        public static long GetDriveFreeSpace(string path, long baseOn = 0)
        {
            string driveRoot = path;

            driveRoot = driveRoot.Replace("/", "\\");

            int pos = driveRoot.IndexOf("\\");
            if (pos >= 0)
                driveRoot = driveRoot.Substring(0, pos + 1);
            // Where '/' separates, as on Linux, the root "\" is "/".
            driveRoot = driveRoot.Replace('\\', Path.DirectorySeparatorChar);

            if (string.IsNullOrEmpty(driveRoot))
                return 0;

            DriveInfo drive = new DriveInfo(driveRoot);
            if (drive.IsReady && drive.Name == driveRoot)
            {
                if (baseOn > 0)
                    return drive.TotalFreeSpace / baseOn;
                else
                    return drive.TotalFreeSpace;
            }
            return -1;
        }

        //size in Bytes
        public static long DirSize(string folder)
        {
            long size = 0;
            // Sums file lengths and then recurses into each subfolder. An error in one folder ends
            // the count for that folder, keeping what was summed so far, while its parent goes on
            // with its remaining subfolders.
            try
            {
                DirectoryInfo di = new DirectoryInfo(folder);
                FileInfo[] fi = di.GetFiles();
                foreach (FileInfo f in fi)
                {
                    size += f.Length;
                }
                // Sub Directories call DirSize
                DirectoryInfo[] dis = di.GetDirectories();
                foreach (DirectoryInfo d in dis)
                {
                    size += DirSize(d.FullName);
                }
            }
            catch (Exception)
            {
            }
            return size;
        }

        //use C# and .NET 4.0+ to create shared memory for IPC
        public static System.IO.MemoryMappedFiles.MemoryMappedFile CreateMMF(
            ref string shmName,
            Dictionary<string, object> Params)
        {
            System.IO.MemoryMappedFiles.MemoryMappedFile mmf = null;
            try
            {
                // The map name is a new upper-case GUID, passed back through the ref parameter so
                // the caller can give it to the reader. It is set before anything can fail, so on
                // a null return shmName may still hold a new name.
                shmName = Guid.NewGuid().ToString();
                shmName = shmName.ToUpper();

                //prepare data block
                XmlDocument xmlTo = CustomXmlSerialization.CustomXmlSerializer.Serialize(
                    Params,
                    CustomXmlSerialization.CustomXmlSerializer.Options.PrimitiveAndKnownTypes,
                    "ChildParameters");
                string pcs = xmlTo.OuterXml;
                byte[] pcb = Encoding.Unicode.GetBytes(pcs);

                // Capacity equals the UTF-16 byte count of the serialized XML.
                // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so the
                // text starts at offset 0.
                mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(
                    shmName,
                    pcb.Length
                    );
                // The map stays alive only while the returned object is undisposed, so the caller
                // must hold it until the child has read it.
                if (mmf != null)
                {
                    using (System.IO.MemoryMappedFiles.MemoryMappedViewStream stream = mmf.CreateViewStream())
                    {
                        BinaryWriter bw = new BinaryWriter(stream);
                        bw.Write(pcb);
                        bw.Flush();
                    }
                }
                return mmf;
            }
            catch (Exception)
            {
                // Any failure in serializing, creating the map or writing returns null and does
                // not throw.
                return null;
            }
        }

        /// <summary>
        /// Each AddFileToZip call allocates one buffer of this many bytes (4 * 1024 * 1024) to copy
        /// a file.
        /// </summary>
        public static readonly long WriteBlockSize = 4194304;//4M

        private static string _CodeBase = AppDomain.CurrentDomain.BaseDirectory;

        private static void AddFileToZip(ICSharpCode.SharpZipLib.Zip.ZipOutputStream zStream, string relativePath, string file)
        {
            byte[] buffer = new byte[WriteBlockSize];
            // A relativePath of only "/" marks the root folder, so its files are named by file
            // name alone; otherwise "a/b/" + "x.txt" gives "a/b/x.txt".
            string fileRelativePath = (relativePath.Length > 1 ? relativePath : string.Empty)
                                    + Path.GetFileName(file);
            ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(fileRelativePath);
            // Entries are stamped with the time of zipping, not the file's own time.
            entry.DateTime = DateTime.Now;

            zStream.PutNextEntry(entry);
            using (FileStream fs = File.OpenRead(file))
            {
                int sourceBytes;
                // The last Read returns 0, and the matching zero-length Write adds nothing before
                // the loop ends.
                do
                {
                    sourceBytes = fs.Read(buffer, 0, buffer.Length);
                    zStream.Write(buffer, 0, sourceBytes);
                } while (sourceBytes > 0);
                fs.Close();
                fs.Dispose();
            }
        }
        /// <summary>
        /// Recurses into subfolders before adding this folder's files. A file in a subfolder is
        /// entered under its path below rootFolder, the folder first given.
        /// </summary>
        public static void ZipFolder(string CurrentFolder, ICSharpCode.SharpZipLib.Zip.ZipOutputStream zStream, string rootFolder = null)
        {
            // The first call fixes rootFolder, and recursive calls pass it on unchanged.
            if (rootFolder == null)
                rootFolder = CurrentFolder;
            string[] dir = Directory.GetDirectories(CurrentFolder);

            // Directory.GetDirectories returns paths that begin with CurrentFolder, so every
            // nested path starts with rootFolder and the Substring below is valid: for root C:\in
            // and folder C:\in\a\b the relative path is "a/b/". ZipFolder neither finishes nor
            // closes zStream; the caller does.
            foreach (string folder in dir)
            {
                ZipFolder(folder, zStream, rootFolder);
            }

            // The path below rootFolder with "/" separators, so relativePath is "/" for rootFolder
            // itself, whose files go into the zip at its root by file name only.
            string relativePath = CurrentFolder.Substring(rootFolder.Length).Replace("\\", "/").Trim('/') + "/";
            if (relativePath.Length > 1)
            {
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(relativePath);
                entry.DateTime = DateTime.Now;
            }

            foreach (string file in Directory.GetFiles(CurrentFolder))
            {
                AddFileToZip(zStream, relativePath, file);
            }
        }

        /// <summary>
        /// Writes the dictionary as XML whose root is named cfgName, encoded as UTF-16 without a
        /// byte-order mark, and replaces any existing file. Errors are swallowed, so a failed write
        /// is not reported.
        /// </summary>
        public static void SaveConfig(
            string cfgFile, 
            Dictionary<string, string> settings, 
            string cfgName)
        {
            try
            {
                XmlDocument xmlTo = CustomXmlSerialization.CustomXmlSerializer.Serialize(
                    settings, 
                    CustomXmlSerialization.CustomXmlSerializer.Options.PrimitiveAndKnownTypes,
                    cfgName);

                string s = xmlTo.OuterXml;
                byte[] b = Encoding.Unicode.GetBytes(s);

                    File.WriteAllBytes(cfgFile, b);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns null for a missing, empty, unreadable or undeserializable file; otherwise it
        /// returns whatever object type the XML describes.
        /// </summary>
        public static object LoadConfigObject(string cfgFile)
        {
            try
            {
                byte[] b = File.ReadAllBytes(cfgFile);
                if (b != null && b.Length > 0)
                {
                    string strFrom = Encoding.Unicode.GetString(b);
                    object cfg = CustomXmlSerialization.CustomXmlDeserializer.Deserialize(
                        strFrom,
                        CustomXmlSerialization.CustomXmlSerializer.Options.PrimitiveAndKnownTypes,
                        new CustomXmlSerialization.TestMeTypeConverter());
                    return cfg;
                }
            }
            catch (Exception e)
            {
            }
            return null;
        }
        /// <summary>
        /// Same format as SaveConfig, but settings may be any object the serializer handles, to be
        /// read back with LoadConfigObject.
        /// </summary>
        public static void SaveConfigObject(
            string cfgFile,
            object settings,
            string cfgName)
        {
            try
            {
                XmlDocument xmlTo = CustomXmlSerialization.CustomXmlSerializer.Serialize(
                    settings,
                    CustomXmlSerialization.CustomXmlSerializer.Options.PrimitiveAndKnownTypes,
                    cfgName);

                string s = xmlTo.OuterXml;
                byte[] b = Encoding.Unicode.GetBytes(s);

                File.WriteAllBytes(cfgFile, b);
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// If the file holds a type other than a string dictionary, the cast throws, that exception
        /// is caught and null is returned, just as for a missing or empty file.
        /// </summary>
        public static Dictionary<string, string> LoadConfig(string cfgFile)
        {
            try
            {
                byte[] b = File.ReadAllBytes(cfgFile);
                if (b != null && b.Length > 0)
                {
                    string strFrom = Encoding.Unicode.GetString(b);
                    Dictionary<string, string> cfg = (Dictionary<string, string>)CustomXmlSerialization.CustomXmlDeserializer.Deserialize(
                        strFrom,
                        CustomXmlSerialization.CustomXmlSerializer.Options.PrimitiveAndKnownTypes,
                        new CustomXmlSerialization.TestMeTypeConverter());
                    return cfg;
                }
            }
            catch (Exception e)
            {
            }
            return null;
        }

        /// <summary>
        /// Stores settings two levels deep, an outer key mapping to an inner key/value table, in
        /// the same UTF-16 XML format, read back by LoadTreeConfig.
        /// </summary>
        public static void SaveTreeConfig(
            string cfgFile,
            Dictionary<string, Dictionary<string, string>> settings,
            string cfgName)
        {
            try
            {
                XmlDocument xmlTo = CustomXmlSerialization.CustomXmlSerializer.Serialize(
                    settings,
                    CustomXmlSerialization.CustomXmlSerializer.Options.PrimitiveAndKnownTypes,
                    cfgName);

                string s = xmlTo.OuterXml;
                byte[] b = Encoding.Unicode.GetBytes(s);

                File.WriteAllBytes(cfgFile, b);
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Returns null for a missing, empty or unreadable file, or for one that does not hold a
        /// two-level string dictionary.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> LoadTreeConfig(string cfgFile)
        {
            try
            {
                byte[] b = File.ReadAllBytes(cfgFile);
                if (b != null && b.Length > 0)
                {
                    string strFrom = Encoding.Unicode.GetString(b);
                    Dictionary<string, Dictionary<string, string>> cfg = (Dictionary<string, Dictionary<string, string>>)CustomXmlSerialization.CustomXmlDeserializer.Deserialize(
                        strFrom,
                        CustomXmlSerialization.CustomXmlSerializer.Options.PrimitiveAndKnownTypes,
                        new CustomXmlSerialization.TestMeTypeConverter());
                    return cfg;
                }
            }
            catch (Exception e)
            {
            }
            return null;
        }


        /// <summary>
        /// The lines of the last call, added under its lock by the output and error threads.
        /// </summary>
        private static List<string> output = new List<string>();
        /// <summary>
        /// Runs "java -version" through a hidden cmd.exe and returns true only when the exit code
        /// is 0. A failure to start cmd.exe is caught and gives false. The static output list is
        /// cleared at the start, so concurrent calls share and mix its lines.
        /// </summary>
        public static bool IsJavaInstalled()
        {
            bool ret = false;
            lock (output)
                output.Clear();

            // setup Java start info
            Process pProcess = new Process();
            try
            {
                pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pProcess.StartInfo.CreateNoWindow = true;
                pProcess.StartInfo.FileName = "cmd.exe";
                pProcess.StartInfo.UseShellExecute = false;
                pProcess.StartInfo.RedirectStandardOutput = true;
                pProcess.StartInfo.RedirectStandardError = true;
                // use Java arguments
                pProcess.StartInfo.Arguments = "/c \"java -version \"";

                // hook up eventhandler for Java process
                DataReceivedEventHandler h = (s, e) =>
                {
                    // The handler runs on a thread other than the caller's, so it adds lines under
                    // the lock; the null Data that marks the end of a stream is skipped.
                    if (e.Data != null)
                        lock (output)
                            output.Add(e.Data);
                };
                // Handlers are attached before Start, and the Begin...ReadLine calls must come
                // after Start, since Process rejects them earlier.
                pProcess.OutputDataReceived += h;
                pProcess.ErrorDataReceived += h;
                // Start Java
                pProcess.Start();

                // get the output
                pProcess.BeginOutputReadLine();
                pProcess.BeginErrorReadLine();

                // wait until we are done
                pProcess.WaitForExit();

                // WaitForExit with no timeout also waits for the redirected streams to drain, so
                // by this point output holds every line.
                ret = (pProcess.ExitCode == 0);
            }
            catch
            {
            }
            finally
            {
                pProcess.Dispose();
            }
            
            return ret;
        }


        public Common()
        {
        }
    }

    /// <summary>
    /// Keeps a start tick and a running flag under one lock. getElapsed ignores the flag, so after
    /// Stop the elapsed time keeps growing from the last Start or Update.
    /// </summary>
    public class TickTimer
    {
        public TickTimer()
        {
            _lock = new object();
            // The tick is taken on construction, so getElapsed counts from creation even before
            // Start.
            _lastTick = System.Environment.TickCount;
            _running = false;
        }

        public bool isRunning()
        {
            bool result = false;
            lock (_lock)
            {
                result = _running;
            }
            return result;
        }
        public void Start()
        {
            lock (_lock)
            {
                _lastTick = System.Environment.TickCount;
                _running = true;
            }
        }
        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
            }
        }
        /// <summary>
        /// Restarts the interval only while running; after Stop it does nothing.
        /// </summary>
        public void Update()
        {
            lock (_lock)
            {
                if (_running)
                    _lastTick = System.Environment.TickCount;
            }
        }
        /// <summary>
        /// Environment.TickCount is an int that wraps from Int32.MaxValue to Int32.MinValue. When
        /// now is below _lastTick, the time to the wrap and the time since it are added: a last
        /// tick of 2147483000 and a now of -2147483000 give 648 + 648 = 1296 ms. Only one wrap is
        /// accounted for.
        /// </summary>
        public long getElapsed()
        {
            lock (_lock)
            {
                int now = System.Environment.TickCount;
                if (now >= _lastTick)
                    return now - _lastTick;
                else
                {
                    long ms_left = 0x7fffffff - _lastTick + 1;
                    ms_left += now - Int32.MinValue;
                    return ms_left;
                }
            }
        }

        private bool _running;
        private long _lastTick;
        private object _lock;
    }

}
