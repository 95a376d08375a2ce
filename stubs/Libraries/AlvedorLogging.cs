// Stand-in for the maker's logging library ALVEDOR.Logging (not served by any registry):
// the ILogger that the service calls, handing every entry on to NLog, written to the console.
using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace ALVEDOR.Logging
{
    public interface ILogger
    {
        void LogTrace(string message, params object[] args);
        void LogDebug(string message, params object[] args);
        void LogInfo(string message, params object[] args);
        void LogWarning(string message, params object[] args);
        void LogWarning(Exception exception, string message, params object[] args);
        void LogError(string message, params object[] args);
        void LogError(Exception exception, string message, params object[] args);
    }

    public class NLogLogger : Alvedor.bnNETServiceBasics.Logging.Contracts.IServiceBasicsLogger
    {
        internal static readonly LogFactory Factory = CreateFactory();
        private readonly Logger _logger;

        public NLogLogger(string name)
        {
            _logger = Factory.GetLogger(name);
        }

        private static LogFactory CreateFactory()
        {
            var config = new LoggingConfiguration();
            var console = new ConsoleTarget("console") { Layout = "${longdate} ${level:uppercase=true:padding=-5} ${message}${onexception:${newline}${exception:format=tostring}}" };
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, console);
            return new LogFactory { Configuration = config };
        }

        private void Log(LogLevel level, Exception exception, string message, object[] args)
        {
            if (args == null || args.Length == 0)
                _logger.Log(level, exception, "{0}", message);
            else
                _logger.Log(level, exception, message, args);
        }

        public void LogTrace(string message, params object[] args) => Log(LogLevel.Trace, null, message, args);
        public void LogDebug(string message, params object[] args) => Log(LogLevel.Debug, null, message, args);
        public void LogInfo(string message, params object[] args) => Log(LogLevel.Info, null, message, args);
        public void LogWarning(string message, params object[] args) => Log(LogLevel.Warn, null, message, args);
        public void LogWarning(Exception exception, string message, params object[] args) => Log(LogLevel.Warn, exception, message, args);
        public void LogError(string message, params object[] args) => Log(LogLevel.Error, null, message, args);
        public void LogError(Exception exception, string message, params object[] args) => Log(LogLevel.Error, exception, message, args);
    }
}

namespace ALVEDOR.Logging.Contracts
{
    public static class LoggerExtensions
    {
        /// <summary>The NLog factory behind the logger, for hosts that log through NLog too.</summary>
        public static LogFactory GetLogFactory(this ILogger logger) => NLogLogger.Factory;
    }
}
