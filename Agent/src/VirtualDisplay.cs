/*
 * Manages a virtual display through an external command-line tool. Initialize runs its create
 * command for 1280x960 at 30 fps and marks the display active only when the tool exits with code
 * 0. Dispose runs the destroy command once, if the display is active. GetStatus reports the active
 * flag with the fixed resolution and rate, and failures are logged and returned as false rather
 * than thrown.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Agent;

public sealed class VirtualDisplay : IDisposable
{
    private readonly ILogger<VirtualDisplay> _logger;
    private bool _isActive;
    private bool _disposed;

    public bool IsActive => _isActive;

    public VirtualDisplay(ILogger<VirtualDisplay> logger)
    {
        _logger = logger;
    }

    public bool Initialize()
    {
        try
        {
            _logger.LogInformation("Initializing virtual display...");

            // Create virtual display via SudoVDA CLI
            if (!RunCommand("sudovda-cli.exe", "create --width 1280 --height 960 --fps 30"))
            {
                _logger.LogWarning("Virtual display initialization failed");
                return false;
            }

            // Set only after a zero exit code, so Dispose never tries to destroy a display that
            // was not created.
            _isActive = true;
            _logger.LogInformation("Virtual display initialized successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during virtual display initialization");
            return false;
        }
    }

    /// <summary>
    /// The resolution and rate are constants matching the create arguments, not values read back
    /// from the tool.
    /// </summary>
    public object GetStatus() => new
    {
        Active = _isActive,
        Resolution = "1280x960",
        RefreshRate = 30
    };

    private bool RunCommand(string command, string args)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                }
            };

            process.Start();
            // Standard output is read to the end before WaitForExit; waiting first could stall if
            // the child fills the redirected pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            var success = process.ExitCode == 0;
            if (!success)
            {
                _logger.LogWarning("Command failed: {Command} {Args} (exit code: {ExitCode})", 
                    command, args, process.ExitCode);
            }

            return success;
        }
        catch (Exception ex)
        {
            // Start failures, such as the tool not being found, land here and return false.
            _logger.LogWarning(ex, "Failed to run command: {Command} {Args}", command, args);
            return false;
        }
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;

        if (_isActive)
        {
            try
            {
                RunCommand("sudovda-cli.exe", "destroy");
                // Cleared whatever the exit code, because RunCommand reports failure by returning
                // false rather than throwing.
                _isActive = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error destroying virtual display");
            }
        }
    }
}
