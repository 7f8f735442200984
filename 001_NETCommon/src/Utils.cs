using System;
using System.Text;

namespace NETCommon
{
    public static class Utils
    {
        /// <summary>
        /// The message of the exception followed by those of its inner exceptions, e.g.
        /// "Copy failed -> Access denied".
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            StringBuilder sb = new StringBuilder(ex.Message);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.Append(" -> ").Append(inner.Message);
            }
            return sb.ToString();
        }
    }
}
