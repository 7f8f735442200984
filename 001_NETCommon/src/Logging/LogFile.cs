/*
 * Appends text lines to one log file. Each call either writes the line at once or, in Multithread
 * mode, buffers it under the calling thread's managed id until that thread calls EndThreadLog,
 * which writes the whole batch while holding a semaphore. Before each write, TruncateRename checks
 * the size on every 11th call and, once the file reaches MaxLogSizeKB, moves it to a unique path
 * and starts the new file with a line naming the old one. The timestamp flag and the separator
 * strings are static, so all instances share them. The read helpers return empty results or 0
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using NETCommon.Shell;
using System.Globalization;
using System.Threading;
using System.Runtime.CompilerServices;

namespace NETCommon.Logging
{
    public class LogFile
    {
        /// <summary>
        /// The size limit in KB used by TruncateRename. A value of 0 or below turns rotation off,
        /// and the field stays at 0 until MaxLogSizeKB is set.
        /// </summary>
        int maxLogSizeKB;

        string logFilePath;

        /// <summary>
        /// These fields are static, so every LogFile instance shares the same separator strings and
        /// the same timestamp setting.
        /// </summary>
        static char mainSeparatorChar;
        static char secondarySeparatorChar;
        static int separatorCount;

        static string mainSeparator;
        static string secondarySeparator;

        /// <summary>
        /// Read on each write. WriteLine() clears it briefly while holding timeStampLock so that it
        /// can write a line with no timestamp.
        /// </summary>
        static bool writeTimeStamp;
        static readonly object timeStampLock = new object();

        /// <summary>
        /// Counts this instance's TruncateRename calls, so the file size is checked only on every
        /// 11th call.
        /// </summary>
        int truncateCounter;

        /// <summary>
        /// When true, WriteLine only buffers records for the calling thread, and nothing reaches
        /// the file until that same thread calls EndThreadLog.
        /// </summary>
        public Boolean Multithread { get; set; }
        private Boolean enabled = true;

        /// <summary>
        /// One buffered line: its format text, its arguments, whether it gets a timestamp, and the
        /// timestamp text taken when it was logged.
        /// </summary>
        private class LogRecord
        {
            public LogRecord()
            {
                // Every object initializer in this class sets TimestampStr itself, which replaces
                // the invariant-culture text set here.
                Timestamp = DateTime.Now;
                TimestampStr = Timestamp.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            
            public String Format { get; set; }

            public Object[] Args { get; set; }

            public DateTime Timestamp { get; set; }

            public String TimestampStr { get; set; }

            public Boolean WriteTimeStamp { get; set; }
            
        }

        /// <summary>
        /// Lets only one EndThreadLog batch write run at a time on this instance.
        /// </summary>
        Semaphore semafor = new Semaphore(1, 1);

        /// <summary>
        /// Buffered records keyed by managed thread id. Every read or change of this dictionary is
        /// done while holding its own Monitor lock.
        /// </summary>
        Dictionary<int, List<LogRecord>> threadRecords = new Dictionary<int, List<LogRecord>>();

        /// <summary>
        /// Adds lr to the calling thread's list and creates that list on the thread's first record.
        /// Any exception is swallowed, so a failed add loses only that record.
        /// </summary>
        void AddThreadRecord(LogRecord lr)
        {
            try
            {
                int key = Thread.CurrentThread.ManagedThreadId;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(threadRecords, ref lockTaken);
                    List<LogRecord> lrecords;
                    if (!threadRecords.TryGetValue(key, out lrecords))
                    {
                        lrecords = new List<LogRecord>();
                        threadRecords.Add(key, lrecords);
                    }
                    lrecords.Add(lr);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(threadRecords);
                    }

                }
                
            }
            catch
            {

            }
            
        }
        
        /// <summary>
        /// Fills each separator with separatorCount copies of its character. With the static
        /// constructor's values, both separators are 100 dashes.
        /// </summary>
        private static void BuildSeparators()
        {
            StringBuilder sbMain = new StringBuilder();
            StringBuilder sbSecond = new StringBuilder();
            for (int i = 0; i < separatorCount; i++)
            {
                sbMain.Append(mainSeparatorChar);
                sbSecond.Append(secondarySeparatorChar);
            }

            mainSeparator = sbMain.ToString();
            secondarySeparator = sbSecond.ToString();
        }

        /// <summary>
        /// Returns the date and time in square brackets with no trailing space, so the text follows
        /// the bracket directly. No culture is passed here, so the date separator follows the
        /// current culture, unlike LogRecord's invariant format.
        /// </summary>
        private static string LogTimeStamp()
        {
            return string.Format("[{0} {1}]", DateTime.Now.ToString("yyyy/MM/dd"), DateTime.Now.ToString("HH:mm:ss"));
        }
        
        static LogFile()
        {
            mainSeparatorChar = '-';
            secondarySeparatorChar = '-';
            separatorCount = 100;

            writeTimeStamp = true;
            
            BuildSeparators();
        }

        /// <summary>
        /// Only builds the path. The file is created by the first write, because FileMode.Append
        /// creates a missing file.
        /// </summary>
        public LogFile(string logFolder, string logFileName) : this(Path.Combine(logFolder, logFileName))
        {}

        public LogFile(string logFilePath)
        {
            this.logFilePath = logFilePath;
            BuildSeparators();
            this.Multithread = false;
        }

        /// <summary>
        /// Reads the whole file to return its last line. A missing file, an empty file or any read
        /// error gives an empty string.
        /// </summary>
        public string GetLastLine()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    string[] lines = File.ReadAllLines(LogFilePath);
                    if (lines.Length > 0)
                    { return lines[lines.Length - 1]; }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// If the last line contains message anywhere, that line is replaced with a fresh timestamp
        /// plus message and the whole file is rewritten. Otherwise message is appended through
        /// WriteLine. The replace branch always adds a timestamp and ignores Enabled, Multithread
        /// and rotation. Errors are swallowed.
        /// </summary>
        public void ReplaceLastLineIfSame(string message)
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    string[] lines = File.ReadAllLines(LogFilePath);
                    if (lines.Length > 0)
                    {
                        String strLastLine = lines[lines.Length - 1];
                        if (strLastLine.IndexOf(message) >= 0)
                        {
                            strLastLine = LogTimeStamp() + message;
                            lines[lines.Length - 1] = strLastLine;
                            File.WriteAllLines(LogFilePath, lines);
                        }
                        else
                        {
                            WriteLine(message);
                        }
                    }
                    else
                    {
                        WriteLine(message);
                    }
                }
                else
                {
                    WriteLine(message);
                }
            }
            catch
            {
                
            }
        }
        
        /// <summary>
        /// Writes one line straight to the file, or buffers it when Multithread is set. A disabled
        /// logger drops the line.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            if (!Enabled)
            { return; }
            
            if (Multithread)
            {
                // Both the timestamp text and the static timestamp flag are captured now, so a
                // buffered line shows when it was logged, not when EndThreadLog writes it.
                LogRecord lr = new LogRecord { WriteTimeStamp = LogFile.writeTimeStamp, Format = format, Args = args, TimestampStr = LogTimeStamp() };
                AddThreadRecord(lr);
            }
            else
            {
                // This may rotate the file before the line is appended, in which case the line
                // goes into the new file.
                TruncateRename();
                
                FileStream file = null;
                StreamWriter writer = null;
                try
                {
                    // The file is opened and closed again for every line.
                    file = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
                    writer = new StreamWriter(file);
                    string formatOut = LogFile.writeTimeStamp ? LogTimeStamp() + format : format;
                    // Without args the text is written verbatim, so braces in it need no escaping.
                    // With args it goes through composite formatting, and a format error is caught
                    // and the line is lost.
                    if (args == null || args.Length == 0)
                    {
                        writer.WriteLine(formatOut);
                    }
                    else
                    {
                        writer.WriteLine(formatOut, args);
                    }
                }
                catch
                { }
                finally
                {
                    if (writer != null)
                        writer.Close();
                    if (file != null)
                        file.Close();
                }
            }
        }

        public void WriteLine(string format)
        {
            // A single null binds to the params array itself, so args is null and the text is
            // written as is.
            this.WriteLine(format, null);
        }

        public void WriteLine()
        {
            if (!Enabled)
            { return; }

            if (Multithread)
            {
                // An empty format with timestamps off produces a blank line when the batch is
                // written.
                LogRecord lr = new LogRecord { WriteTimeStamp = false, Format = "", Args = null, TimestampStr = "" };
                AddThreadRecord(lr);
            }
            else
            {
                // Timestamps are turned off for a moment through the shared static flag, which
                // also affects other instances while this runs. The lock keeps two blank lines
                // from saving each other's setting.
                lock (timeStampLock)
                {
                    bool oldSetting = LogFile.writeTimeStamp;
                    LogFile.writeTimeStamp = false;
                    WriteLine("");
                    LogFile.writeTimeStamp = oldSetting;
                }
            }
        }
        
        /// <summary>
        /// The separator is written as a normal line, so it also gets a timestamp prefix when
        /// timestamps are on.
        /// </summary>
        public void WriteMainSeparator()
        {
            this.WriteLine(mainSeparator);
        }  
        
        public void WriteSecondarySeparator()
        {
            this.WriteLine(secondarySeparator); 
        }     
        
        /// <summary>
        /// Writes a whole batch through one open of the file, after a possible rotation. Each
        /// record uses its own timestamp flag and text. The catch is outside the loop, so an error
        /// on one record ends the batch at that record.
        /// </summary>
        void WriteThreadLogRecords(List<LogRecord> lrs)
        {
            TruncateRename();
            
            FileStream file = null;
            StreamWriter writer = null;
            try
            {
                file = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
                writer = new StreamWriter(file);
                foreach (LogRecord lr in lrs)
                {
                    string format = lr.WriteTimeStamp ? lr.TimestampStr + lr.Format : lr.Format;
                    if (lr.Args == null || lr.Args.Length == 0)
                    {
                        writer.WriteLine(format);
                    }
                    else
                    {
                        writer.WriteLine(format, lr.Args);
                    }
                }

            }
            catch
            { }
            finally
            {
                if (writer != null)
                    writer.Close();
                if (file != null)
                    file.Close();
            }            
        }
        
        /// <summary>
        /// Writes the calling thread's buffered records. It must run on the thread that logged
        /// them, because records are keyed by managed thread id. A thread with no records returns
        /// at once.
        /// </summary>
        public void EndThreadLog()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            List<LogRecord> lrs;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(threadRecords, ref lockTaken);
                if (!threadRecords.TryGetValue(threadId, out lrs))
                {
                    return;
                }
                // The list is removed before writing, so any records this thread logs afterwards
                // start a new list.
                threadRecords.Remove(threadId);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(threadRecords);
                }
            }

            
            
            // Tries up to 500 times, waiting up to 10 ms each time (about five seconds in all), to
            // get the semaphore. If it is never free, the records are not written, because they
            // are already out of the dictionary.
            int ticks_count = 500;
            while (ticks_count-- > 0)
            {
                try
                {
                    if (semafor.WaitOne(10))
                    {
                        try
                        {
                            WriteThreadLogRecords(lrs);
                        }
                        finally
                        {
                            semafor.Release();
                        }
                        return;
                        
                    }
                }
                catch
                {
                    
                }
            }
         
        }

        /// <summary>
        /// Empties the file in place. A missing file stays missing, because FileMode.Truncate fails
        /// on it and the error is swallowed.
        /// </summary>
        public void Clear()
        {
            FileStream file = null;
            try
            {
                file = new FileStream(logFilePath, FileMode.Truncate);
            }
            catch
            { }
            finally
            {
                if (file != null)
                    file.Close();
            }
        }

        /// <summary>
        /// The file length in bytes, or 0 when the file is missing or cannot be read.
        /// </summary>
        public long FileSize
        {
            get
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(logFilePath);
                    return fileInfo.Length;
                }
                catch
                {
                    return 0;
                }
            }
        }
        
        public string[] ReadAllLines()
        {
            try
            {
                return File.ReadAllLines(logFilePath);
            }
            catch
            {
                return new string[] {};
            }
        }
        
        public string ReadAllText()
        {
            try
            {
                return File.ReadAllText(logFilePath);
            }
            catch
            {
                return "";
            }
        }

        public string LogFilePath
        {
            get { return logFilePath; }
        }
        
        public int MaxLogSizeKB
        {
            set  { maxLogSizeKB = value; }
            get { return  maxLogSizeKB; }
        }

        /// <summary>
        /// Rotates the log once it has grown to the size limit. Both the direct write path and the
        /// batch write path call it before they write.
        /// </summary>
        public void TruncateRename()
        {
            try
            {
				if (!Enabled) 
                { return; }
                
                // Returns on the first ten calls after each reset. On the 11th call the counter is
                // reset and the size is checked, so checks happen on every 11th call.
                if (truncateCounter++ < 10)
                { return; }
                // Because the counter is reset before the size check, the TruncateRename call
                // nested inside the WriteThreadLogRecords call below returns at the counter check,
                // so rotation does not recurse.
                truncateCounter = 0;
                
                if (maxLogSizeKB <= 0)
                { return;  }

                if (string.IsNullOrEmpty(logFilePath))
                { return; }
                
                // Rotation happens once the file reaches maxLogSizeKB * 1024 bytes. For example,
                // with 5 set here the limit is 5120.
                int intFileSize = (int)NETCommon.Shell.FileName.SafeGetFileSize(logFilePath);
                int intAllowedSize = maxLogSizeKB * 1024;
                if(intFileSize < intAllowedSize)
                { return; }
                
                // The current file is moved to the path GetUniquePath returns, and the next write
                // creates a fresh file at logFilePath.
                string strNewName = NETCommon.Shell.FileName.GetUniquePath(logFilePath);
                NETCommon.Shell.FileName.SafeRenameFile(logFilePath, strNewName);
                
                // Writes the first line of the new file, so the new log points back to the renamed
                // one; straight to the file, also in Multithread mode.
                WriteThreadLogRecords(new List<LogRecord> { new LogRecord { WriteTimeStamp = LogFile.writeTimeStamp,
                    Format = "Log file was truncated. Previous log file: {0}", Args = new object[] { strNewName }, TimestampStr = LogTimeStamp() } });

            }
            catch {}
        }
        
        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }        
        
    }
    
}
