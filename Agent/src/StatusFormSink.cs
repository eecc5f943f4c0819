using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Agent;

/// <summary>
/// Serilog sink that renders each event as the console and file sinks do and hands the text to
/// the Log window, which keeps it even while no window is open.
/// </summary>
public class StatusFormSink : ILogEventSink
{
    private readonly MessageTemplateTextFormatter _formatter =
        new("{Timestamp:HH:mm:ss} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}");

    public void Emit(LogEvent logEvent)
    {
        var writer = new StringWriter();
        _formatter.Format(logEvent, writer);
        StatusForm.Append(writer.ToString());
    }
}
