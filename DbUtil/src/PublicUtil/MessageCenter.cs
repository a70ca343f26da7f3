using System;
using System.IO;
using System.Threading;

namespace PublicUtil
{
    /// <summary>
    /// MessageCenter capsulates functions of writing log.
    /// </summary>
    public  class MessageCenter
    {
        // Different type indicators of writing log.
        public const int LOGLEVEL_DEBUG = 3;
        public const int LOGLEVEL_INFO  = 2;
        public const int LOGLEVEL_ERROR = 1;

        // Logger ID.
        private static string _writerID = "";
        // the current directory where a log file is stored.
        private static string _debugLogRoot = AppDomain.CurrentDomain.BaseDirectory + "debuglog" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Named mutex, so every process on the machine that opens "MessageCenterLock" shares this
        /// lock and appends to the same daily file one at a time.
        /// </summary>
        private static Mutex _lockLog = new Mutex(false, "MessageCenterLock");

        public MessageCenter( )
        {
        }

        public static void SetLoggerID(string idWriter)
        {
            _writerID = idWriter;
        }

        /// <summary>
        /// Evaluate the interval of time since `tLast`.
        /// </summary>
        /// <param name="tLast">the last reference time point</param>
        /// <returns>time index</returns>
        public static long ElapsedTime(long tLast)
        {
            // TickCount is a signed 32-bit count that wraps from Int32.MaxValue to Int32.MinValue,
            // so tLast should come from TickCount too.
            long tNow = System.Environment.TickCount;
            if( tNow >= tLast)
            {
                return tNow - tLast;
            }

            // Wrapped case: the distance up to the wrap point plus the distance climbed past it.
            // For example, tLast = Int32.MaxValue - 9 and tNow = Int32.MinValue + 5 give 10 + 5 =
            // 15.
            long tElapsed = 0;
            tElapsed = System.Int32.MaxValue - tLast + 1;
            tElapsed += tNow - System.Int32.MinValue;

            return tElapsed;
        }

        public static int SendMsgToService(string str_msg, int i_msg)
        {
            // Always returns -1 and ignores both arguments.
            return -1;
        }

        /// <summary>
        /// Write Log with level information.
        /// </summary>
        public static void WriteLog(int i_loglevel, string str_msg)
        {
            // Swaps the argument order and forwards, so both overloads behave the same.
            WriteLog(str_msg, i_loglevel);
        }

        /// <summary>
        /// Write log information.
        /// It will write to the log file.
        /// Log file has plenty of verbose debugging information.
        /// Note:
        ///    the levels of debugging information in the log file.
        ///    = 1, error messages ONLY,   
        ///    = 2, 
        ///    >= 3, debugging (most verbose) + error messages
        /// </summary>
        public static void WriteLog(string str_msg, int i_loglevel)
        {
            // Null or empty messages are dropped before a timestamp or file access happens.
            if (string.IsNullOrEmpty(str_msg))
            {
                return;
            }

            // The timestamp is taken before the lock is acquired, so lines from different
            // processes can appear slightly out of time order.
            string str_curtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            try
            {
                string str_msgWithLevel = "";
                // Any level other than 1, 2 or 3 gets no prefix, and the bare message is still
                // written.
                switch (i_loglevel)
                {
                    case LOGLEVEL_DEBUG:
                        if (string.IsNullOrEmpty(_writerID))
                        {
                            str_msgWithLevel = str_curtime + " [DEBUG-C] ";
                        }
                        else
                        {
                            str_msgWithLevel = str_curtime + " [DEBUG-C]" + "[" + _writerID + "] ";
                        }
                        break;

                    case LOGLEVEL_ERROR:
                        if (string.IsNullOrEmpty(_writerID))
                        {
                            str_msgWithLevel = str_curtime + " [ERROR-C] ";
                        }
                        else
                        {
                            str_msgWithLevel = str_curtime + " [ERROR-C]" + "[" + _writerID + "] ";
                        }
                        break;

                    case LOGLEVEL_INFO:
                        if (string.IsNullOrEmpty(_writerID))
                        {
                            str_msgWithLevel = str_curtime + " [INFO-C ] ";
                        }
                        else
                        {
                            str_msgWithLevel = str_curtime + " [INFO-C ]" + "[" + _writerID + "] ";
                        }
                        break;
                }

                // remove all empty line.
                str_msgWithLevel += str_msg;
                // A single Replace pass leaves blank lines behind when three or more line breaks
                // follow each other, so it repeats until the length stops changing.
                while (str_msgWithLevel.Length != str_msgWithLevel.Replace("\r\n\r\n", "\r\n").Length)
                {
                    str_msgWithLevel = str_msgWithLevel.Replace("\r\n\r\n", "\r\n");
                }

                // write to a global file for inter-process debugLog ( protected by the lock )
                Mutex mutex = new Mutex(false, "MyMutex");

                // only write when a directory exists
                if (Directory.Exists(_debugLogRoot))
                {
                    // One file per local calendar day. Messages are skipped silently when the
                    // debuglog folder does not exist, and the folder is never created here.
                    string str_filename = _debugLogRoot + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                    _lockLog.WaitOne();
                    try
                    {
                        // The writer is opened and disposed under the mutex, so another process
                        // never finds the file still held open.
                        using (StreamWriter w = File.AppendText(str_filename))
                        {
                            w.WriteLine(str_msgWithLevel);
                        }
                    }
                    finally
                    {
                        // Released in finally so a failed write does not leave the named mutex
                        // owned and block other processes.
                        _lockLog.ReleaseMutex();
                    }
                }

                // This branch is reached only for error and info levels.
                if (i_loglevel < LOGLEVEL_DEBUG)
                {
                    string str_logfilename = AppDomain.CurrentDomain.BaseDirectory + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                    _lockLog.WaitOne();
                    _lockLog.ReleaseMutex();
                }
                mutex.Dispose();
            }
            catch (Exception)
            {
                
            }
        }
    }
}
