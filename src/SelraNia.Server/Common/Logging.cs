/*
 * Wraps log4net with three named loggers. log4net is configured from the program's config once,
 * when the class is first used, and each level call and enabled check is forwarded to the wrapped
 * logger.
 */
using System;
using log4net;

namespace SelraNia.Common.Logging
{
    /// <summary>SelraNia's log over log4net (configured from the log4net section of the program's config).</summary>
    public class Log
    {
        private readonly ILog log;

        static Log()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        private Log(string name)
        {
            // The constructor is private, so the only instances are the three static loggers
            // below.
            log = LogManager.GetLogger(typeof(Log).Assembly, name);
        }

        public static Log DistributionLog { get; } = new Log("SelraNia.Distribution");
        public static Log ServerLog { get; } = new Log("SelraNia.Server");
        private static readonly Log common = new Log("SelraNia");

        public static Log GetLog() { return common; }

        /// <summary>
        /// These checks let callers skip building a message that a disabled level would drop.
        /// </summary>
        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }
        public bool IsFatalEnabled { get { return log.IsFatalEnabled; } }

        /// <summary>
        /// Passing no exception logs the message alone.
        /// </summary>
        public void Debug(string message, Exception ex = null) { log.Debug(message, ex); }
        public void Info(string message, Exception ex = null) { log.Info(message, ex); }
        public void Warn(string message, Exception ex = null) { log.Warn(message, ex); }
        public void Error(string message, Exception ex = null) { log.Error(message, ex); }
        public void Fatal(string message, Exception ex = null) { log.Fatal(message, ex); }
        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }
    }
}
