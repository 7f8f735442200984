/*
 * Carries job event data: file names, an error text, and queue and error counts. Plain
 * auto-properties with no logic, so strings stay null and counts zero until set.
 */
using System;

namespace PrepareFilesForProcessing.Batch
{
    public class JobEventArgs : EventArgs
    {
        public string Filename
        {
            get;
            set;
        }
        public string CmdFilename
        {
            get;
            set;
        }
        public string TagCmdFilename
        {
            get;
            set;
        }        
        public string Error
        {
            get;
            set;
        }
        public int CntQueue
        {
            get;
            set;
        }
        public int CntErrors
        {
            get;
            set;
        }
    }
}
