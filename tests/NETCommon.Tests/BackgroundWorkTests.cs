/*
 * Exercises the library's background-work helpers. SimpleAsyncTask and AsyncOp run a delegate on
 * another thread and report when it ends. AsyncTask subclasses run AsyncOperation and raise
 * progress and finished events. ABitLater defers a handler to a UI thread's message loop.
 * ImportJob's Gate is a manual-reset event that a test closes before Start and opens later, which
 * holds a run in flight while WaitForEnd and IsBusy are checked. Results cross threads through
 * lists, captured locals and BlockingCollections, and are read only after a wait has succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NETCommon.Tests
{
    // Windows Forms runs in one test at a time: Mono's X11 driver is not shared safely between
    // the test domain and the program domains of StartupTests.
    [Collection("Windows Forms")]
    public class BackgroundWorkTests
    {
        /// <summary>
        /// An AsyncTask whose run waits on Gate, reports progress 100 with its data, then throws
        /// Failure if one is set. Gate starts open, so a run ends at once unless a test resets it
        /// before Start.
        /// </summary>
        class ImportJob : AsyncTask
        {
            public ManualResetEvent Gate = new ManualResetEvent(true);
            public Exception Failure;

            protected override void AsyncOperation(object data)
            {
                Gate.WaitOne();
                ReportProgress(100, data);
                // The throw comes after the progress report, so the finished event carries both
                // the data and this exception as its Error.
                if (Failure != null) throw Failure;
            }
        }

        [Fact]
        public void BackgroundWorkRunsAndReportsItsEnd()
        {
            List<int> results = new List<int>();
            // The data is 21 and the delegate doubles it, so results must hold exactly one 42 once
            // the run has ended.
            SimpleAsyncTask task = SimpleAsyncTask.Start(data => results.Add((int)data * 2), 21);
            Assert.True(task.WaitForEnd(5000));
            Assert.Equal(new[] { 42 }, results);
            // The end stays signalled for every later wait, by the same caller or another.
            Assert.True(task.WaitForEnd(1000));
            // With timeouts of 0 and 1 the wait can only succeed if the end is already signalled,
            // so the signal is not used up by the first wait.
            Assert.True(task.WaitForEnd(0, false));
            Assert.True(task.WaitForEnd(1, false));

            ManualResetEvent done = new ManualResetEvent(false);
            object doneData = null;
            Exception doneError = null;
            // The object is never kept, yet the callback fires: the IOException from the delegate
            // does not escape, it reaches the callback as error together with the data "job 1".
            new AsyncOp(data => { throw new IOException("disk full"); }, "job 1", (data, error) => { doneData = data; doneError = error; done.Set(); });
            Assert.True(done.WaitOne(5000));
            Assert.Equal("job 1", doneData);
            Assert.Equal("disk full", doneError.Message);

            // ABitLater runs the handler later on the UI thread, from its message loop.
            int uiThread = 0, handlerThread = 0;
            Thread ui = new Thread(() =>
            {
                uiThread = Thread.CurrentThread.ManagedThreadId;
                // Opacity 0 and no taskbar entry keep the form out of sight; it only provides a
                // running message loop on this thread.
                using (Form form = new Form { ShowInTaskbar = false, Opacity = 0 })
                {
                    // The handler records its thread and closes the form, which ends
                    // Application.Run and lets the thread finish.
                    form.Load += (s, e) => ABitLater.Execute((s2, e2) => { handlerThread = Thread.CurrentThread.ManagedThreadId; form.Close(); }, 50);
                    Application.Run(form);
                }
            });
            // The thread that runs a Windows Forms message loop needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // A Join timeout here means the handler never ran, since only the handler closes the
            // form.
            Assert.True(ui.Join(5000));
            Assert.Equal(uiThread, handlerThread);
        }

        [Fact]
        public void AsyncTaskHandsOnTheErrorAndWaitsForEachRun()
        {
            ImportJob job = new ImportJob { Failure = new InvalidOperationException("bad record") };
            // Finished events are raised on another thread; the BlockingCollection hands them to
            // the test in order, with a timeout.
            BlockingCollection<AsyncOperationFinishedEventArgs> finished = new BlockingCollection<AsyncOperationFinishedEventArgs>();
            job.AsyncOperationFinished += (s, e) => finished.Add(e);

            job.Start("first");
            Assert.True(finished.TryTake(out AsyncOperationFinishedEventArgs first, 5000));
            Assert.Equal("first", first.Data);
            Assert.Equal("bad record", first.Error?.Message);

            // Nobody waited for the first run; the second run's WaitForEnd must wait for the second.
            job.Failure = null;
            // Closing Gate before the second Start holds that run inside AsyncOperation, so
            // WaitForEnd(1, false) must fail even though the first run ended long before.
            job.Gate.Reset();
            job.Start("second");
            Assert.False(job.WaitForEnd(1, false));
            job.Gate.Set();
            Assert.True(job.WaitForEnd(5, false));
            Assert.True(finished.TryTake(out AsyncOperationFinishedEventArgs second, 5000));
            Assert.Equal("second", second.Data);
            Assert.Null(second.Error);
        }

        [Fact]
        public void ATaskStartedAgainFromItsFinishedEventRunsAsANewRun()
        {
            ImportJob job = new ImportJob();
            BlockingCollection<object> progress = new BlockingCollection<object>();
            BlockingCollection<object> finished = new BlockingCollection<object>();
            job.AsyncProgressChanged += (s, e) => progress.Add(e.Data);
            // On the first run's end the handler closes Gate and starts the job again from inside
            // the event, so the second run stays blocked until the test opens Gate.
            job.AsyncOperationFinished += (s, e) =>
            {
                if ("first".Equals(e.Data))
                {
                    job.Gate.Reset();
                    job.Start("again");
                }
                finished.Add(e.Data);
            };

            job.Start("first");
            Assert.True(finished.TryTake(out object first, 5000));
            Assert.Equal("first", first);
            // The pause gives the restarted run time to reach Gate. IsBusy must still be true, so
            // the first run's end did not cancel or end the restart.
            Thread.Sleep(200);
            Assert.True(job.IsBusy);
            job.Gate.Set();
            Assert.True(finished.TryTake(out object again, 5000));
            Assert.Equal("again", again);
            // Each run reports its own data once, first and then again, in that order.
            foreach (string run in new[] { "first", "again" })
            {
                Assert.True(progress.TryTake(out object reported, 5000));
                Assert.Equal(run, reported);
            }

            // The same with SimpleAsyncTask: its end is the end of the run started again.
            ManualResetEvent gate = new ManualResetEvent(true);
            SimpleAsyncTask task = new SimpleAsyncTask(data => gate.WaitOne());
            task.AsyncOperationFinished += (s, e) =>
            {
                if ("first".Equals(e.Data))
                {
                    gate.Reset();
                    task.Start("again");
                }
            };
            task.Start("first");
            // The first run has ended, but the restart from its finished event is held by the
            // closed gate, so this wait must time out: WaitForEnd follows the latest run.
            Assert.False(task.WaitForEnd(1000));
            gate.Set();
            Assert.True(task.WaitForEnd(5000));
        }
    }
}
