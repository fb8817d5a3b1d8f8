/*
 * Wraps an NLog logger that writes to DRSBulkRestore.log beside the executable, and can also echo
 * each message to the console in a colour. The constructor installs that file configuration only
 * when NLog has none yet, so later instances share the same file whatever their logger name. Info,
 * Warn and Error all go through Write, which logs, prints or does both.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DRSBulkRestore.Lib
{
    /**************************************************************************************************/
    /// <summary>
    /// Logs through NLog to DRSBulkRestore.log beside the program. The first flag of Info/Warn/Error
    /// echoes the text to the console (in the given colour), the second writes it to the log.
    /// </summary>
    public class LoggingNlog
    {
        private readonly Logger _logger;
        private static readonly object ConsoleLock = new object();

        public LoggingNlog(string pLoggerName = "DRSBulkRestore")
        {
            // A configuration that NLog already holds, whether loaded from an NLog.config or set
            // earlier, is left untouched.
            if (LogManager.Configuration == null)
            {
                LoggingConfiguration config = new LoggingConfiguration();
                // The minimum level is Debug, so under this configuration the Trace calls of
                // LogMethodEntry and LogMethodExit are not written.
                config.AddRule(LogLevel.Debug, LogLevel.Fatal, new FileTarget("file")
                {
                    FileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DRSBulkRestore.log")
                });
                LogManager.Configuration = config;
            }
            _logger = LogManager.GetLogger(pLoggerName);
        }

        public void LogMethodEntry(string pMethodName, object pCaller)
        {
            _logger.Trace("Entering {0} on {1}", pMethodName, pCaller);
        }

        public void LogMethodExit(string pMethodName, object pCaller)
        {
            _logger.Trace("Leaving {0} on {1}", pMethodName, pCaller);
        }

        public void Debug(string pText)
        {
            _logger.Debug(pText);
        }

        public void Info(string pText, bool pToConsole = true, bool pToLog = true, ConsoleColor pColor = ConsoleColor.Gray)
        {
            Write(LogLevel.Info, pText, pToConsole, pToLog, pColor);
        }

        public void Warn(string pText, bool pToConsole = true, bool pToLog = true)
        {
            Write(LogLevel.Warn, pText, pToConsole, pToLog, ConsoleColor.Yellow);
        }

        public void Error(string pText, bool pToConsole = true, bool pToLog = true)
        {
            Write(LogLevel.Error, pText, pToConsole, pToLog, ConsoleColor.Red);
        }

        private void Write(LogLevel pLevel, string pText, bool pToConsole, bool pToLog, ConsoleColor pColor)
        {
            if (pToLog)
                _logger.Log(pLevel, pText);

            if (!pToConsole)
                return;

            // Static lock, so the colour change, the write and the reset happen as one step even
            // when several threads and instances print at once, and no line takes another line's
            // colour.
            lock (ConsoleLock)
            {
                Console.ForegroundColor = pColor;
                Console.WriteLine(pText);
                Console.ResetColor();
            }
        }
    }
}
