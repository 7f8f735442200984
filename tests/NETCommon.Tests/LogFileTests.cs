/*
 * Tests LogFile's size-based rotation, the per-thread buffering of Multithread mode and the
 * repeat-collapsing ReplaceLastLineIfSame by reading the written files back. Temp, which the other
 * test classes in this namespace also use, gives every test a fresh folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NETCommon.Logging;
using Xunit;

namespace NETCommon.Tests
{
    public class LogFileTests
    {
        /// <summary>
        /// The first line of each file a log rotated into ends with this text, followed by the full
        /// path of the file before it.
        /// </summary>
        const string Notice = "Log file was truncated. Previous log file: ";

        [Fact]
        public void LogRotatesIntoNumberedFilesOnceItOutgrowsItsLimit()
        {
            string dir = Temp.NewFolder();
            // A limit of 1 KB with 40 lines of more than 80 characters each overflows the log
            // several times.
            LogFile log = new LogFile(dir, "app.log") { MaxLogSizeKB = 1 };
            for (int i = 1; i <= 40; i++)
            {
                log.WriteLine("line {0} {1}", i, new string('x', 80));
            }

            // The expected files are app (1).log to app (3).log for the older lines and the live
            // log path for the newest ones.
            string[] files = Enumerable.Range(1, 3).Select(n => Path.Combine(dir, "app (" + n + ").log")).Append(log.LogFilePath).ToArray();
            Assert.Equal(files.OrderBy(f => f), Directory.GetFiles(dir).OrderBy(f => f));
            for (int n = 0; n < 3; n++)
            {
                // Each numbered file must have reached the limit before the next one was started.
                Assert.True(new FileInfo(files[n]).Length >= 1024);
                Assert.EndsWith(Notice + files[n], File.ReadLines(files[n + 1]).First());
            }
            // With the notice lines removed, the line numbers across all files in order must run
            // from 1 to 40, with none lost or repeated.
            string[] lines = files.SelectMany(File.ReadLines).Where(l => !l.Contains(Notice)).ToArray();
            Assert.Equal(Enumerable.Range(1, 40), lines.Select(l => int.Parse(l.Substring(21).Split(' ')[1])));
        }

        [Fact]
        public void BufferedThreadLinesAreWrittenAsOneBlockAndRepeatsKeepOneLine()
        {
            LogFile log = new LogFile(Path.Combine(Temp.NewFolder(), "jobs.log")) { Multithread = true };
            // There are five parties: four workers and the test thread. The first phase lets the
            // test look for the file after every line has been written but before any
            // EndThreadLog; the second phase releases the workers.
            Barrier barrier = new Barrier(5);
            Thread[] threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 5; i++)
                {
                    log.WriteLine("job {0} step {1}", t, i);
                    Thread.Sleep(2);
                }
                barrier.SignalAndWait();
                barrier.SignalAndWait();
                log.EndThreadLog();
            })).ToArray();
            foreach (Thread t in threads) t.Start();
            barrier.SignalAndWait();
            bool writtenBeforeEnd = File.Exists(log.LogFilePath);
            barrier.SignalAndWait();
            foreach (Thread t in threads) t.Join();

            Assert.False(writtenBeforeEnd);
            string[] lines = log.ReadAllLines();
            Assert.Equal(20, lines.Length);
            // Every group of five lines must be one thread's steps 0 to 4 in order, so no other
            // thread's lines came in between.
            for (int block = 0; block < 4; block++)
            {
                string job = lines[block * 5].Substring(21, 6);
                Assert.Equal(Enumerable.Range(0, 5).Select(i => job + "step " + i), lines.Skip(block * 5).Take(5).Select(l => l.Substring(21)));
            }

            log.Multithread = false;
            log.Clear();
            // The repeated text replaces the previous line instead of adding one, and a different
            // text is appended, which leaves two lines.
            log.ReplaceLastLineIfSame("Waiting for jobs");
            log.ReplaceLastLineIfSame("Waiting for jobs");
            log.ReplaceLastLineIfSame("Job 7 converted");
            Assert.Equal(new[] { "Waiting for jobs", "Job 7 converted" }, log.ReadAllLines().Select(l => l.Substring(21)));
        }
    }

    /// <summary>
    /// Each folder sits under the system temp path, named by a new GUID, so runs never share files.
    /// </summary>
    static class Temp
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "netcommon-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
