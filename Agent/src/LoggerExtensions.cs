/*
 * Adapts a plain ILogger into a typed ILogger<T>, so components whose constructors require a typed
 * logger can be built from an untyped one.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Agent
{
    internal static class LoggerExtensions
    {
        public static ILogger<T> CreateLoggerForType<T>(this ILogger logger)
        {
            return new LoggerWrapper<T>(logger);
        }
    }

    /// <summary>
    /// Forwards every call unchanged to the wrapped logger; T adds no category of its own, so
    /// output keeps the wrapped logger's category.
    /// </summary>
    internal sealed class LoggerWrapper<T> : ILogger<T>
    {
        private readonly ILogger _logger;

        public LoggerWrapper(ILogger logger)
        {
            _logger = logger;
        }

        public IDisposable BeginScope<TState>(TState state) => _logger.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => _logger.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            _logger.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
