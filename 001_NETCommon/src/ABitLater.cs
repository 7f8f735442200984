/*
 * Runs handler once, after interval milliseconds, on the UI message loop through a self-disposing
 * Windows Forms timer; the handler gets a null sender and null arguments.
 */
using System;
using System.Windows.Forms;

namespace NETCommon
{
    public static class ABitLater
    {
        public static void Execute(EventHandler handler, int interval)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();

            t.Interval = interval;

            t.Tick += (sender, e) =>
            {
                t.Stop();
                t.Dispose();
                handler(null, null);
            };

            t.Start();
        }
    }
}
