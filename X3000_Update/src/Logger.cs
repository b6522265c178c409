/*
 * Appends timestamped, level-tagged lines to a single log file. The public Info, Error and Debug
 * overloads format their message and pass it to one private writer. Exception overloads walk the
 * inner-exception chain and log each message and stack trace. The writer drops anything below the
 * configured threshold, then reopens the file in append mode for every line and retries on
 * failure.
 */
using System;
using System.IO;
using System.Text;

namespace X3000_Update
{
    internal class Logger
    {
        private string logFilePath;
        /// <summary>
        /// Set once in the constructor; only messages at or above this level are written.
        /// </summary>
        private LogLevel logLevel;
        
        /// <summary>
        /// Declaration order sets severity, Debug &lt; Info &lt; Error, and _writeLog compares them
        /// numerically, so a Logger built with Info writes Info and Error lines but drops Debug.
        /// </summary>
        public enum LogLevel
        {
            Debug, Info, Error
        }

        public Logger(string filePath, LogLevel logLevel)
        {
            logFilePath = filePath;
            this.logLevel = logLevel;
        }

        public void Info(string message)
        {
            _writeLog(LogLevel.Info, message);
        }

        public void Info(string message, params object[] args)
        {
            _writeLog(LogLevel.Info, string.Format(message, args));
        }

        public void Error(Exception ex)
        {
            _writeLog(ex);
        }

        public void Error(Exception ex, string message)
        {
            _writeLog(LogLevel.Error, message);
            _writeLog(ex);
        }

        public void Error(Exception ex, string message, params object[] args)
        {
            _writeLog(LogLevel.Error, string.Format(message, args));
            _writeLog(ex);
        }
        
        public void Error(string message)
        {
            _writeLog(LogLevel.Error, message);
        }

        public void Error(string message, params object[] args)
        {
            _writeLog(LogLevel.Error, string.Format(message, args));
        }
        
        /// <summary>
        /// Exception details are always written at Error level, so they pass the threshold even
        /// when Debug messages are filtered out.
        /// </summary>
        public void Debug(Exception ex)
        {
            _writeLog(ex);
        }

        public void Debug(Exception ex, string message)
        {
            _writeLog(LogLevel.Debug, message);
            _writeLog(ex);
        }

        public void Debug(Exception ex, string message, params object[] args)
        {
            _writeLog(LogLevel.Debug, string.Format(message, args));
            _writeLog(ex);
        }
        
        public void Debug(string message)
        {
            _writeLog(LogLevel.Debug, message);
        }

        public void Debug(string message, params object[] args)
        {
            _writeLog(LogLevel.Debug, string.Format(message, args));
        }

        private void _writeLog(Exception ex)
        {
            // An exception wrapping one inner exception yields two lines, "Exception: ..." then
            // "Inner Exception: ...", each with its own stack trace.
            _writeLog(LogLevel.Error, "Exception: " + ex.Message + " \n" + ex.StackTrace);
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                _writeLog(LogLevel.Error, "Inner Exception: " + ex.Message + " \n" + ex.StackTrace);
            }
        }

        private void _writeLog(LogLevel level, string message)
        {
            if (level < logLevel)
                return;

            // Up to 101 attempts, each opening, appending and closing the file so no handle stays
            // open between lines. Any exception, such as the file being locked by another writer,
            // is swallowed and the next attempt starts at once; if all attempts fail, the line is
            // lost without notice.
            for (int i = 0; i <= 100; ++i)
            {
                try
                {
                    // Encodes with code page 1252, so characters outside that code page cannot be
                    // written as they are.
                    StreamWriter writer = new StreamWriter(logFilePath, true, Encoding.GetEncoding(1252));
                    // Line layout is local time with hundredths of a second, a tab, the upper-case
                    // level in brackets, a tab, then the message.
                    writer.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss,ff") + "\t[" + level.ToString().ToUpper() + "]\t" + message);
                    writer.Close();
                    break;
                }
                catch
                {

                }
            }
        }
    }
}
