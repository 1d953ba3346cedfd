// Stand-in for SMKCOM.LOG from the maker's common library, which is not served.
// Appends timestamped lines to Logs/socratesSOAP.log (Logs/socratesBatch.log for the batch
// variants) under the working folder.
using System;
using System.IO;

namespace SMKCOM
{
    public class LOG
    {
        private static readonly object sync = new object();

        public void Info(string location, string message) { write("socratesSOAP", "INFO", location, message); }
        public void Error(string location, string message) { write("socratesSOAP", "ERROR", location, message); }
        public void Data(string location, string message) { write("socratesSOAP", "DATA", location, message); }
        public void InfoBatch(string location, string message) { write("socratesBatch", "INFO", location, message); }
        public void ErrorBatch(string location, string message) { write("socratesBatch", "ERROR", location, message); }

        private static void write(string file, string level, string location, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] [" + location + "] " + message + Environment.NewLine;
            lock (sync)
            {
                try
                {
                    string folder = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, file + ".log"), line);
                }
                catch (IOException)
                {
                    // A log that cannot be written never stops the plug-in.
                }
            }
        }
    }
}
