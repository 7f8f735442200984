/*
 * Time-based cache for one value. GetCurrentData returns the stored object and refreshes it by
 * raising GetData when it is older than Timeout milliseconds. Handlers supply the value through
 * the Data property of the event args. That value is stored even when it is null or a handler
 * threw. Subscription is lock-free through CompareExchange, while GetCurrentData itself takes no
 * lock.
 */
using System;
using System.Collections.Generic;

namespace NETCommon
{
    public class SmartCacheDependency
    {
        /// <summary>
        /// Environment.TickCount of the last refresh, in milliseconds. 0 means never loaded.
        /// </summary>
        private int last = 0;
        private int timeout = 1000;
        private Object data = null;

        public int Timeout
        {
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        public SmartCacheDependency(int timeout)
        {
            this.timeout = timeout;
        }

        public SmartCacheDependency(){}

        public Object GetCurrentData()
        {
            int now = Environment.TickCount;

            // Unchecked int subtraction survives TickCount wraparound. With last = int.MaxValue -
            // 100 and now = int.MinValue + 100 the difference is 201. With Timeout 1000 and last
            // 5000, now 5900 returns the cache and now 6001 refreshes. A refresh that lands on
            // tick 0 leaves last at 0, so the next call refreshes again.
            if ((last == 0) || ((now - last) > this.Timeout))
            {
                last = now;
                data = FireGetData();
            }
            return data;
        }

        EventHandler<SmartCacheDependencyEventArgs> getDataHandlers;
        public event EventHandler<SmartCacheDependencyEventArgs> GetData
        {
            add
            {
                EventHandler<SmartCacheDependencyEventArgs> current = getDataHandlers;
                EventHandler<SmartCacheDependencyEventArgs> expected;
                // Lock-free add. The swap is retried until no other thread changed getDataHandlers
                // between the read and the CompareExchange.
                do
                {
                    expected = current;
                    EventHandler<SmartCacheDependencyEventArgs> updated = (EventHandler<SmartCacheDependencyEventArgs>)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler<SmartCacheDependencyEventArgs>>(ref getDataHandlers, updated, expected);
                } while (current != expected);
            }
            remove
            {
                EventHandler<SmartCacheDependencyEventArgs> current = getDataHandlers;
                EventHandler<SmartCacheDependencyEventArgs> expected;
                do
                {
                    expected = current;
                    // Same retry pattern as add, using Delegate.Remove.
                    EventHandler<SmartCacheDependencyEventArgs> updated = (EventHandler<SmartCacheDependencyEventArgs>)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<EventHandler<SmartCacheDependencyEventArgs>>(ref getDataHandlers, updated, expected);
                } while (current != expected);
            }
        }

        protected virtual void OnGetData(SmartCacheDependencyEventArgs e)
        {
            try
            {
                EventHandler<SmartCacheDependencyEventArgs> handler = getDataHandlers;
                if (handler != null)
                {
                    // An exception from a handler is swallowed. Later handlers in the list do not
                    // run, and Data keeps whatever was set before the throw.
                    handler(this, e);
                }
            }
            catch { };
        }

        private Object FireGetData()
        {
            SmartCacheDependencyEventArgs dea = new SmartCacheDependencyEventArgs();
            OnGetData(dea);
            return dea.Data;
        }
    }

    public class SmartCacheDependencyEventArgs : EventArgs
    {
        /// <summary>
        /// Null unless a handler sets it, and then the cache stores null.
        /// </summary>
        public Object Data { get; set; }
    }
}
