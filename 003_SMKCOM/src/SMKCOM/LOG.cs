using System;

namespace SMKCOM
{
    /// <summary>
    /// Log de consola: una línea por mensaje con hora, nivel, ubicación y mensaje.
    /// </summary>
    public class LOG
    {
        public void Info(string logLoc, string message)
        {
            write("INFO", logLoc, message);
        }

        /// <summary>
        /// InfoBatch writes exactly what Info writes, at INFO level.
        /// </summary>
        public void InfoBatch(string logLoc, string message)
        {
            write("INFO", logLoc, message);
        }

        public void Error(string logLoc, string message)
        {
            write("ERROR", logLoc, message);
        }

        private void write(string level, string logLoc, string message)
        {
            // The timestamp is local time to the second, and each call prints one line.
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " [" + logLoc + "] " + message);
        }
    }
}
