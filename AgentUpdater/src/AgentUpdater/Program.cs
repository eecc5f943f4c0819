using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace AgentUpdater;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var debugLogPath = Path.Combine(AppContext.BaseDirectory, "updater.log");
        try
        {
            // Overwrites the log, so it only ever holds the latest run.
            File.WriteAllText(debugLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [MAIN_START] BaseDirectory={AppContext.BaseDirectory}, Args count={args.Length}\n");
            // Must run before UpdaterForm is constructed, because text rendering defaults cannot
            // change once a window exists.
            ApplicationConfiguration.Initialize();
            File.AppendAllText(debugLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [CREATING_FORM]\n");
            var form = new UpdaterForm(args);
            File.AppendAllText(debugLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [SHOWING_FORM]\n");
            // The form is shown and activated before Run so the window comes to the foreground.
            form.Show();
            form.Activate();
            form.BringToFront();
            File.AppendAllText(debugLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [RUNNING_APP]\n");
            Application.Run(form);
            File.AppendAllText(debugLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [END] Application closed normally\n");
        }
        catch (Exception ex)
        {
            var exceptionMsg = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [EXCEPTION] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n";
            // A failed log write is swallowed so the error box still appears.
            try { File.AppendAllText(debugLogPath, exceptionMsg); } catch { }
            try
            {
                MessageBox.Show(
                    "Error:\n" + ex.Message + "\n\nType: " + ex.GetType().Name,
                    "Updater Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
