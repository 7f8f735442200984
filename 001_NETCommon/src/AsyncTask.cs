using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace NETCommon
{
    /// <summary>
    /// Base for a background operation built on BackgroundWorker. It signals endEvent when the work
    /// returns or throws, so callers can block until it ends.
    /// </summary>
    public abstract class AsyncTask
    {
        ManualResetEvent endEvent = new ManualResetEvent(false);
        BackgroundWorker worker;

        protected AsyncTask()
        {
        }

        #region Asynchronus properties

        /// <summary>
        /// Checks whether the background task is still running or not.
        /// </summary>
        public bool IsBusy
        {
            get { try { return worker != null && worker.IsBusy; } catch { return true; } }
        }

        /// <summary>
        /// Checks whether the cancellation of the background task was requested.
        /// </summary>
        public bool IsCancellationPending
        {
            get { return worker != null && worker.CancellationPending; }
        }

        #endregion

        #region Asynchronus methods
        /// <summary>
        /// Starts the virtual AsyncOperation method as a background operation
        /// </summary>
        /// <param name="data"></param>
        public virtual void Start(object data)
        {
            if (IsBusy)
            {
                // Only one run at a time; a new worker is created for each Start.
                throw new InvalidOperationException();
            }

            endEvent.Reset();
            this.worker = new BackgroundWorker();
            this.worker.WorkerReportsProgress = true;
            this.worker.WorkerSupportsCancellation = true;

            this.worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                try
                {
                    AsyncOperation(e.Argument);
                }
                finally
                {
                    // Set in finally so WaitForEnd and Cancel(true) are released even when the
                    // operation throws.
                    endEvent.Set();
                }
            };

            this.worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                OnAsyncProgressChanged(
                    new AsyncProgressEventArgs(e.ProgressPercentage, e.UserState));
            };

            this.worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                // The data passed to Start is reported back with the error, if any, thrown by the
                // operation.
                OnAsyncOperationFinished(new AsyncOperationFinishedEventArgs(data, e.Error));
                try
                {
                    ((BackgroundWorker)sender).Dispose();
                }
                catch
                {
                }

                // Clearing the reference makes IsBusy false and turns later ReportProgress calls
                // into no-ops; a worker that a finished handler started again is kept.
                if (worker == sender)
                {
                    worker = null;
                }
            };

            worker.RunWorkerAsync(data);
        }

        /// <summary>
        /// Cancels the task without waiting for the background task to terminate
        /// </summary>
        /// <returns></returns>
        public bool Cancel()
        {
            return this.Cancel(false);
        }

        /// <summary>
        /// Cancels the task
        /// </summary>
        /// <param name="wait">If true, the call will block until the current operation ends</param>
        /// <returns></returns>
        public bool Cancel(bool wait)
        {
            // Returns false only when no run has been started or the last one has completed.
            if (this.worker != null)
            {
                if (this.worker.IsBusy)
                {
                    this.worker.CancelAsync();

                    if (wait)
                    {
                        // Calling this with wait set on the UI thread can deadlock if the
                        // operation waits on that thread.
                        return this.endEvent.WaitOne();
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Implement
        /// </summary>
        /// <param name="data"></param>
        protected abstract void AsyncOperation(object data);

        #endregion Asynchronous Methods

        #region EventHandlers

        /// <summary>
        /// Raised when the background operation reports progress
        /// </summary>
        public event EventHandler<AsyncProgressEventArgs> AsyncProgressChanged;

        /// <summary>
        /// Call this inside the actual work function to send event notifications
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnAsyncProgressChanged(AsyncProgressEventArgs e)
        {
            try
            {
                EventHandler<AsyncProgressEventArgs> handler = AsyncProgressChanged;

                if (handler != null)
                {
                    handler(this, e);
                }
            }
            catch
            {
            }
        }
       

        /// <summary>
        /// Raised when the background operation has finished
        /// </summary>
        public event EventHandler<AsyncOperationFinishedEventArgs> AsyncOperationFinished;

        /// <summary>
        /// Call this inside the actual work function to send event notifications
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnAsyncOperationFinished(AsyncOperationFinishedEventArgs e)
        {
            try
            {
                EventHandler<AsyncOperationFinishedEventArgs> h = AsyncOperationFinished;

                if (h != null)
                {
                    h(this, e);
                }
            }
            catch
            {
            }
        }

        #endregion

        /// <summary>
        /// Call this inside the actual work function to update
        /// the progress status
        /// </summary>
        /// <param name="percent">Report 0 - 100% progress</param>
        protected void ReportProgress(int percent, object data)
        {
            if (worker != null)
            {
                // Values outside 0 to 100 make BackgroundWorker throw.
                worker.ReportProgress(percent, data);
            }
        }

        protected void ReportProgress(int percent)
        {
            ReportProgress(percent, null);
        }

        protected void ReportProgress()
        {
            ReportProgress(0);
        }

        /// <summary>
        /// Wait for the operation to end
        /// </summary>
        /// <param name="timeOutSec">Timeot in seconds, if 0, no timeout</param>
        public bool WaitForEnd(int timeOutSec, bool doEvents)
        {
            try
            {
                if (timeOutSec == 0)
                {
                    if (!doEvents)
                    {
                        return endEvent.WaitOne();
                    }
                    else
                    {
                        while (true)
                        {
                            try
                            {
                                if (endEvent.WaitOne(10, true))
                                {
                                    return true;
                                }
                            }
                            catch { }

                            try
                            {
                                // Pumping messages keeps the UI responsive and lets
                                // RunWorkerCompleted run while this thread waits.
                                Application.DoEvents();
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    // Counts 10 ms slices, e.g. 3 seconds gives 300 and, because the loop runs
                    // while timeout is 0 or more, 301 waits, about 3.01 seconds.
                    int timeout = timeOutSec * 100; // 0.01 Second
                    while (timeout >= 0)
                    {
                        try
                        {
                            if (endEvent.WaitOne(10, true))
                            {
                                return true;
                            }
                            try
                            {
                                if (doEvents)
                                {
                                    Application.DoEvents();
                                }
                            }
                            catch
                            {
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            timeout--;
                        }
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    public class AsyncProgressEventArgs : EventArgs
    {
        private int percentage;
        private object data;

        internal AsyncProgressEventArgs(int percentageComplete, object data)
        {
            this.percentage = percentageComplete;
            this.data = data;
        }

        /// <summary>
        /// Get the operation's % complete
        /// </summary>
        public int PercentComplete
        {
            get
            {
                return this.percentage;
            }
        }

        /// <summary>
        /// Get the data object passed with the progress report
        /// </summary>
        public object Data
        {
            get
            {
                return data;
            }
        }
    }

    public class AsyncOperationFinishedEventArgs : EventArgs
    {
        private Exception ex;
        private object data;

        internal AsyncOperationFinishedEventArgs(object data)
        {
            this.data = data;
        }

        internal AsyncOperationFinishedEventArgs(object data, Exception ex) : this(data)
        {
            this.ex = ex;
        }
	/// <summary>
        /// Get the data object passed to the event for the operation
        /// </summary>
        public object Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// Exception info
        /// </summary>
        public Exception Error
        {
            get
            {
                return this.ex;
            }
        }
    }
}
