/*
 * Adapts a plain delegate to AsyncTask and adds an event that is reset on each start and set after
 * the finished handlers have run, so callers can block until both the task and its completion
 * handling are done. The static Start overloads create and start a task in one call.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace NETCommon
{    
    public delegate void SimpleAsyncTaskDelegate(object data);

    public class SimpleAsyncTask : AsyncTask
    {
        /// <summary>
        /// Separate from the base class's private event, which is set as soon as the delegate
        /// returns, before any finished handler runs.
        /// </summary>
        ManualResetEvent endEvent = new ManualResetEvent(false);
        SimpleAsyncTaskDelegate asyncFunction;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="function"></param>
        public SimpleAsyncTask(SimpleAsyncTaskDelegate function) 
        {
            asyncFunction = function;
        }

        /// <summary>
        /// Implement
        /// </summary>
        /// <param name="data"></param>
        protected override void AsyncOperation(object data)
        {
            asyncFunction(data);           
        }

        public override void Start(object data)
        {
            endEvent.Reset();
            base.Start(data);
        }

        protected override void OnAsyncOperationFinished(AsyncOperationFinishedEventArgs e)
        {
            base.OnAsyncOperationFinished(e);
            // A finished handler may have started the task again; its end is still to come.
            if (!IsBusy)
            {
                // Runs on the thread that raises RunWorkerCompleted; with a UI synchronization
                // context, that is the thread that called Start.
                endEvent.Set();
            }
        }

        /// <summary>
        /// The timeout is in milliseconds, unlike the base overload, which takes seconds; -1 waits
        /// without limit, and false means the time ran out.
        /// </summary>
        public bool WaitForEnd(int timeOut)
        {
            if (timeOut == -1)
            {
                return endEvent.WaitOne();
            }
            else
            {
                return endEvent.WaitOne(timeOut, true);
            }
        }

        public bool WaitForEnd()
        {
            return WaitForEnd(-1);            
        }

        public static SimpleAsyncTask Start(SimpleAsyncTaskDelegate function, object data)
        {
            SimpleAsyncTask task = new SimpleAsyncTask(function);
            task.Start(data);

            return task;
        }

        public static SimpleAsyncTask Start(SimpleAsyncTaskDelegate function)
        {
            return Start(function, null);
        }
    }
}
