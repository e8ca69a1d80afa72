/*
 * Appends timestamped messages to a log file and also echoes each one to the console. The file
 * goes in the first of two fixed install paths or TEMP that exists, and falls back to the drive
 * root. The constructor logs its argument at once, so every new instance adds one entry, even an
 * empty one.
 */
using System;
using System.IO;

namespace GARMEREL.CC.Reporter
{
    internal class LogWriter
    {
        private string m_exePath = string.Empty;
        public LogWriter(string logMessage)
        {
            LogWrite(logMessage);
        }

        /// <summary>
        /// Opens and closes the file for each message, so every entry is on disk before the call
        /// returns; any failure, such as a denied write, is printed and swallowed, so logging never
        /// stops the caller.
        /// </summary>
        public void LogWrite(string logMessage)
        {
            try
            {
                string fileLocation = Path.Combine(GetLogDir(), "GARMEREL.CC.Reporter.log");
                Console.WriteLine(logMessage);
                using (StreamWriter w = File.AppendText(fileLocation))
                {
                    Log(logMessage, w);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("logwriter" + ex.ToString());
            }
        }

        public void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.Write("> ");
                // Each line reads "> {long time} {long date} : message", using the current
                // culture's formats.
                txtWriter.Write("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                txtWriter.Write(" : ");
                txtWriter.WriteLine("{0}", logMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine("log:" + ex.ToString());
            }
        }

        public string GetLogDir()
        {
            // Use this directory if we have it
            string logDir = @"C:\Program Files (x86)\WeltaRia\Network Management\Logfiles";
            if (Directory.Exists(logDir)) return logDir;

            // otherwise:
            logDir = @"C:\Program Files\WeltaRia\Network Management\Logfiles";
            if (Directory.Exists(logDir)) return logDir;

            // else is TEMP?
            logDir = System.Environment.GetEnvironmentVariable("TEMP");
            if (Directory.Exists(logDir)) return logDir;

            return @"C:\";
        }
    }
}
