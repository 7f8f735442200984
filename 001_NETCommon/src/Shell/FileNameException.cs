/*
 * Thrown by FileName.GetUniquePath when no free name is found, or wrapping the error that stopped
 * the search.
 */
using System;

namespace NETCommon.Shell
{
    public class FileNameException : Exception
    {
        public FileNameException(string message)
            : base(message)
        {
        }

        public FileNameException(string message, Exception innerException)
            :base(message, innerException)
        {

        }
    }
}
