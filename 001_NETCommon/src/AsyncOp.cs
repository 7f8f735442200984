/*
 * Starts a delegate on a BackgroundWorker as soon as the object is constructed and reports the end
 * through an optional callback. The worker raises its completed and progress events through the
 * synchronization context that is current at construction, so when the object is created on a UI
 * thread, the finished and Sync handlers run there. After completion the worker is disposed and
 * dropped, which makes IsBusy false.
 */
using System;
using System.ComponentModel;

namespace NETCommon
{
    public delegate void AsyncOpFunctionDelegate(object data);
    public delegate void AsyncOpFinishedDelegate(object data, Exception error);

    public class AsyncOp
    {
        BackgroundWorker worker;

        public AsyncOp(AsyncOpFunctionDelegate asyncFunction, object data, AsyncOpFinishedDelegate finished)
        {
            worker = new BackgroundWorker();
            
            worker.WorkerSupportsCancellation = true;
            // ReportProgress throws unless progress reporting is enabled, and Syncronize depends
            // on it.
            worker.WorkerReportsProgress = true;
            
            worker.DoWork += (sender, e) =>
            {
                asyncFunction(e.Argument);
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                BackgroundWorker bw = sender as BackgroundWorker;

                try
                {
                    bw.Dispose();
                }
                catch
                {
                }

                worker = null;
                
                if (finished != null)
                {
                    try
                    {
                        // Gets back the data that was passed in and the exception thrown by the
                        // delegate, or null on success; exceptions from the callback itself are
                        // swallowed.
                        finished(data, e.Error);
                    }
                    catch
                    {
                    }
                }
            };

            worker.ProgressChanged += (sender, e) =>
            {
                try
                {
                    if (Sync != null)
                    {
                        Sync(this, new EventArgs());
                    }
                }
                catch
                {
                }
            };

            worker.RunWorkerAsync(data);
        }
        
        public AsyncOp(AsyncOpFunctionDelegate function, AsyncOpFinishedDelegate finished)
            : this(function, null, finished)
        {
        }

        public AsyncOp(AsyncOpFunctionDelegate function, object data)
            : this(function, data, null)
        {
        }

        public AsyncOp(AsyncOpFunctionDelegate function)
            : this(function, null, null)
        {
        }
        
        public bool IsBusy
        {
            get
            {
                return worker != null && worker.IsBusy;                
            }
        }

        public bool IsCancellationPending
        {
            get
            {
                return worker != null && worker.CancellationPending;                                
            }
        }

        /// <summary>
        /// Call only while the delegate is still running: this raises Sync through the worker's
        /// context, and once the operation has completed the worker is null.
        /// </summary>
        public void Syncronize()
        {
            worker.ReportProgress(0);
        }
        
        public event EventHandler Sync;
    }            
}
