/*
 * Sets up the process-wide Serilog logger to write to both the console and daily-rolling files in
 * a logs folder next to the application. It then returns a Microsoft.Extensions.Logging factory
 * backed by that logger. If setup throws, it prints the error and falls back to a console-only
 * factory. A separate helper writes one line of stream quality metrics through any given logger.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using Serilog.Events;

namespace Agent;

/// <summary>
/// Helper class for centralized logging configuration
/// </summary>
public static class LoggingHelper
{
    public static Microsoft.Extensions.Logging.ILoggerFactory ConfigureLogging()
    {
        try
        {
            // Create logs directory if it doesn't exist
            var logsDir = Path.Combine(AppContext.BaseDirectory, "logs");
            if (!Directory.Exists(logsDir))
            {
                Directory.CreateDirectory(logsDir);
            }

            // With daily rolling, Serilog inserts the date between "agent-" and ".log", so each
            // day gets its own file.
            var logFilePath = Path.Combine(logsDir, "agent-.log");

            // Configure Serilog with file and console outputs
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Console(outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    logFilePath,
                    rollingInterval: RollingInterval.Day,
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    retainedFileCountLimit: 7,
                    shared: true)
                .CreateLogger();

            // Wraps the global Log.Logger, so Serilog's static Log calls and the returned factory
            // write to the same sinks.
            return new SerilogLoggerFactory(Log.Logger);
        }
        catch (Exception ex)
        {
            // Fallback to console logging if Serilog fails
            Console.WriteLine($"Failed to configure Serilog: {ex.Message}");
            // In this fallback, Log.Logger is left as it was, so static Serilog calls elsewhere do
            // not reach these console logs.
            return Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddConsole());
        }
    }

    /// <summary>
    /// Log performance metrics for stream quality monitoring
    /// </summary>
    public static void LogStreamMetrics(Microsoft.Extensions.Logging.ILogger logger, int fps, int bitrate, int loss, int rtt)
    {
        // A null logger means the metrics are dropped without error.
        if (logger != null)
        {
            logger.LogInformation("Stream metrics — FPS: {Fps}, Bitrate: {Bitrate}kbps, Loss: {Loss}%, RTT: {Rtt}ms", fps, bitrate, loss, rtt);
        }
    }
}
