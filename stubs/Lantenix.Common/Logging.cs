/*
 * Stand-in for the maker's common library Lantenix.Common, which can't be had here: the ILog that
 * Lantenix.Common.SignalR calls, and Log, which writes through Microsoft.Extensions.Logging. An
 * application registers Log as its ILog.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Lantenix.Common.Logging
{
    public interface ILog
    {
        /// <summary>
        /// A log named after the owner's type.
        /// </summary>
        ILog For(object owner);

        LogEntry This(Func<string> message);
    }

    public class Log : ILog
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;

        public Log(ILoggerFactory loggerFactory) : this(loggerFactory, loggerFactory.CreateLogger("Lantenix"))
        {
        }

        private Log(ILoggerFactory loggerFactory, ILogger logger)
        {
            _loggerFactory = loggerFactory;
            _logger = logger;
        }

        public ILog For(object owner) => new Log(_loggerFactory, _loggerFactory.CreateLogger(owner.GetType()));

        public LogEntry This(Func<string> message) => new LogEntry(_logger, message);
    }

    /// <summary>
    /// Level and exception may be chosen in any order; nothing is written until Ignore ends the chain.
    /// </summary>
    public class LogEntry
    {
        private readonly ILogger _logger;
        private readonly Func<string> _message;
        private LogLevel _level = LogLevel.Information;
        private Exception _exception;

        public LogEntry(ILogger logger, Func<string> message)
        {
            _logger = logger;
            _message = message;
        }

        public LogEntry Information() => this.With(LogLevel.Information);

        public LogEntry Warning() => this.With(LogLevel.Warning);

        public LogEntry WithException(Exception exception)
        {
            _exception = exception;
            return this;
        }

        public void Ignore()
        {
            if (_logger.IsEnabled(_level))
            {
                _logger.Log(_level, default, _message(), _exception, (message, _) => message);
            }
        }

        private LogEntry With(LogLevel level)
        {
            _level = level;
            return this;
        }
    }
}
