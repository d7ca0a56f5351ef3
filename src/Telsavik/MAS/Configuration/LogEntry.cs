using System;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Data and severity class
    /// </summary>
    public sealed class LogEntry
    {
        /// <summary>
        /// Severity level of the event in this log entry
        /// </summary>
        /// <seealso cref="LogLevel"/>
        public LogLevel Severity { get; set; } = LogLevel.Information;

        /// <summary>
        /// Default is string.Empty. When the entry is logged using the extensions, provided as the name of the parameters class that generated the log.
        /// </summary>
        public string LogSource { get; set; } = string.Empty;

        /// <summary>
        /// Descriptive text. Empty by default.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Exception associated with the log, if empty then nothing was thrown.
        /// </summary>
        public Exception Exception { get; set; }

    }

    /// <summary>
    /// Extends the IMASLogable interface so that various message severity states
    /// may be logged through a logger instance that provides only the Log method.
    /// For the purposes of MAS parameter classes, the SystemSetup instance will 
    /// be this logger provider and provide its created logger to all parameter
    /// instances upon creation.
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Error-level entry for an exception, taking the source and message from the exception. A
        /// null logger or a null exception is silently ignored.
        /// </summary>
        public static void Log(this IMASLogable logger, Exception exc)
        {
            if (logger != null)
            {
                if (exc != null)
                {
                    logger.Log(new LogEntry { Severity = LogLevel.Error, LogSource = exc.Source, Message = exc.Message, Exception = exc });
                }
            }
        }

        /// <summary>
        /// Provides a basic check for null/empty logger and message before logging the message, optionally identifying the params defineition
        /// class that created the messge.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="type">Severity type.</param>
        /// <param name="message">Message content.</param>
        /// <param name="caller">Calling params type</param>
        private static void LogWithNullCheck(IMASLogable logger, LogLevel type, string message, Type caller)
        {
            // A null logger or a blank message drops the entry without throwing, so parameter
            // classes can log before a logger is assigned.
            if (logger != null && !string.IsNullOrWhiteSpace(message))
            {
                LogEntry log;
                // Without a caller, LogSource keeps its default of string.Empty.
                if (caller != null)
                {
                    log = new LogEntry
                    {
                        Severity = type,
                        LogSource = caller.FullName,
                        Message = message,
                    };
                }
                else
                {
                    log = new LogEntry
                    {
                        Severity = type,
                        Message = message,
                    };
                }
                logger.Log(log);
            }
        }

        /// <summary>
        /// Provides a basic check for null/empty logger and message before logging the message with a client-form 
        /// format and arguments string.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="type">Severity type.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Format arguments.</param>
        private static void LogWithNullCheck(IMASLogable logger, LogLevel type, string format, params object[] args)
        {
            // The format is only checked for blank. string.Format still throws FormatException if
            // a placeholder index exceeds the argument count, or if args is null while the format
            // contains placeholders.
            if (logger != null && !string.IsNullOrWhiteSpace(format))
            {
                logger.Log(new LogEntry
                {
                    Severity = type,
                    Message = string.Format(format, args),
                });
            }
        }

        /// <summary>
        /// Logs a message to Information level, optionally identifying the params defineition
        /// class that created the messge.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="message">Message content.</param>
        /// <param name="caller">Calling params type</param>
        public static void Log(this IMASLogable logger, string message, Type caller = null)
        {
            // Same level and behaviour as LogInfo.
            LogWithNullCheck(logger, LogLevel.Information, message, caller);
        }

        /// <summary>
        /// Logs a string constructed from a format message and a collection of arguments to Information level.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Format arguments.</param>
        public static void LogFormat(this IMASLogable logger, string format, params object[] args)
        {
            LogWithNullCheck(logger, LogLevel.Information, format, args);
        }

        /// <summary>
        /// Logs a message to Debug level, optionally identifying the params defineition
        /// class that created the messge.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="message">Message content.</param>
        /// <param name="caller">Calling params type</param>
        public static void LogDebug(this IMASLogable logger, string message, Type caller = null)
        {
            LogWithNullCheck(logger, LogLevel.Debug, message, caller);
        }
        /// <summary>
        /// Logs a message to Information level, optionally identifying the params defineition
        /// class that created the messge.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="message">Message content.</param>
        /// <param name="caller">Calling params type</param>
        public static void LogInfo(this IMASLogable logger, string message, Type caller = null)
        {
            LogWithNullCheck(logger, LogLevel.Information, message, caller);
        }

        /// <summary>
        /// Logs a message to Warning level, optionally identifying the params defineition
        /// class that created the messge.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="message">Message content.</param>
        /// <param name="caller">Calling params type</param>
        public static void LogWarning(this IMASLogable logger, string message, Type caller = null)
        {
            LogWithNullCheck(logger, LogLevel.Warning, message, caller);
        }

        /// <summary>
        /// Logs a message to Warning level string constructed from a format message and a collection of arguments.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="format">Format string.</param>
        /// <param name="args">Format arguments.</param>
        public static void LogWarnFormat(this IMASLogable logger, string format, params object[] args)
        {
            LogWithNullCheck(logger, LogLevel.Warning, format, args);
        }

        /// <summary>
        /// Logs a message to Error level, optionally identifying the params defineition
        /// class that created the messge.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="message">Message content.</param>
        /// <param name="caller">Calling params type</param>
        public static void LogError(this IMASLogable logger, string message, Type caller = null)
        {
            LogWithNullCheck(logger, LogLevel.Error, message, caller);
        }

        /// <summary>
        /// Logs a message to Fatal level, optionally identifying the params defineition
        /// class that created the messge.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="message">Message content.</param>
        /// <param name="caller">Calling params type</param>
        public static void LogFatal(this IMASLogable logger, string message, Type caller = null)
        {
            LogWithNullCheck(logger, LogLevel.Fatal, message, caller);
        }
    }
}
