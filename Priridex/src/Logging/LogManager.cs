using System;
using System.IO;

namespace Priridex.Logging
{    
    /// <summary>
    /// Negative members are special. LOG_NONE is never written. LOG_ALWAYS is always written,
    /// because both setters keep the thresholds at 0 or above.
    /// </summary>
    public enum LoggingLevel
    {
        LOG_NONE      = -2,	// never output.
        LOG_ALWAYS    = -1,    // always output.
        LOG_ERROR     = 0,
        LOG_IMPORTANT = 1,
        LOG_WARNING   = 2,
        LOG_INFO      = 3,
        LOG_DEBUG     = 4
    }

    public static class LogManager
    {
        #region Fields
        /// <summary>
        /// Starts as 0, which is LOG_ERROR, until set.
        /// </summary>
        static private LoggingLevel curLoggingLevel;
        /// <summary>
        /// Messages at or below this level are written even when CurrentLoggingLevel is lower.
        /// </summary>
        static private LoggingLevel minLoggingLevel = LoggingLevel.LOG_ERROR;

        #endregion

        #region Properties
        
        /// <summary>
        /// (Get/Set) Returns/Sets the active Logging level.  Messages for this levels and lesser priority will be logged.
        /// </summary>
        static public LoggingLevel CurrentLoggingLevel
        {
            get { return curLoggingLevel; }
            set
            {
                // No lower than LOG_ERROR.
                if ((int)value < 0) { curLoggingLevel = LoggingLevel.LOG_ERROR; }
                else { curLoggingLevel = value; }
            }
        }

        /// <summary>
        /// (Get/Set) Returns/Sets the minimum Logging level.  Messages for this levels and lesser priority will be logged, regardless of CurrentLoggingLevel.
        /// </summary>
        static public LoggingLevel MinimumLoggingLevel
        {
            get { return minLoggingLevel; }
            set
            {
                // No lower than LOG_ERROR.
                if ((int)value < 0) { minLoggingLevel = LoggingLevel.LOG_ERROR; }
                else { minLoggingLevel = value; }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Used to write the given message to the Log.  LOG_ERROR level messages are always output.
        /// </summary>
        /// <param name="logLevel">The log level of this message.</param>
        /// <param name="message">The event to log.</param>
        static public void Log(LoggingLevel logLevel, string message)
        {
            // Always ignore LOG_NONE messages.
            if (logLevel != LoggingLevel.LOG_NONE)
            {
                // Should we log this level?
                if ((logLevel <= curLoggingLevel) || (logLevel <= minLoggingLevel))
                {
                    // Include 'error' tag.
                    if (logLevel == LoggingLevel.LOG_ERROR)
                    {
                        // LOG_ERROR is 0, so it always passes the threshold check above.
                        LogMessage("ERROR: " + message);
                    }
                    else
                    {
                        LogMessage(message);
                    }
                }
            }
        }

        /// <summary>
        /// Static routine to write out a string to a debug log.
        /// </summary>
        /// <param name="message">The string to write to the log.</param>
        static private void LogMessage(string message)
        {
            // Any failure, including on the fallback file, is swallowed, so logging never throws
            // to the caller.
            try
            {
                StreamWriter sw;
                try
                {
                    // Opens in append mode and closes after each message, so every call pays one
                    // file open.
                    sw = new StreamWriter(Path.Combine(AppController.ApplicationFolder, AppController.RunningAppName + ".log"), true);
                }
                catch (IOException)
                {
                    // It's possible that the file may be locked when trying to create/open it for some reason.
                    sw = new StreamWriter(Path.Combine(AppController.ApplicationFolder, AppController.RunningAppName + "_2.log"), true);
                }

                // A null or empty message is written as a blank line with no timestamp.
                if ((!string.IsNullOrEmpty(message)))
                {
                    message = DateTime.Now.ToString() + " " + message;
                }
                sw.WriteLine(message);
                sw.Flush();
                sw.Close();
            }
            catch (Exception) { }
        }
        #endregion

    }
}
