/*
 * Opens the file for appending when constructed, and writes one line per Log call, flushing it at
 * once so the line is on disk before Close.
 */
using System;
using System.IO;

namespace ExSignLib
{
    /// <summary>
    /// Appends one CSV line per call (time, source, message, level) to a log file.
    /// </summary>
    public class Logging
    {
        public enum logType { strm_FILE }
        public enum actType { log_VERBOSE }
        public enum resType { log_MAJOR }

        private StreamWriter writer;

        public Logging(string fileName, logType type)
        {
            writer = new StreamWriter(fileName, true);
        }

        public void Log(actType action, string source, string message, resType result)
        {
            writer.WriteLine(string.Join(",", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Csv(source), Csv(message), result));
            writer.Flush();
        }

        public void Close()
        {
            writer.Close();
        }

        private static string Csv(string value)
        {
            // a "b becomes "a ""b", and null becomes "", so commas and quotes stay within one CSV
            // field.
            return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
