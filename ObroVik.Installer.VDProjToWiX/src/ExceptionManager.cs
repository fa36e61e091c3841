using System;
using System.Text;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Turns an exception into the details shown under an error's title line.
    /// </summary>
    internal static class ExceptionManager
    {
        /// <summary>
        /// Returns the type, message and stack trace of the exception and of each inner exception,
        /// or an empty string when there is no exception.
        /// </summary>
        public static string GetErrorText(Exception exception)
        {
            StringBuilder sb = new StringBuilder();
            int level = 0;
            for (Exception ex = exception; ex != null; ex = ex.InnerException, level++)
            {
                if (level > 0)
                {
                    sb.Append("Inner exception:" + Environment.NewLine);
                }
                sb.Append("Type: " + ex.GetType().FullName + Environment.NewLine);
                sb.Append("Message: " + ex.Message + Environment.NewLine);
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    sb.Append("Stack trace:" + Environment.NewLine);
                    sb.Append(ex.StackTrace + Environment.NewLine);
                }
            }
            return sb.ToString();
        }
    }
}
