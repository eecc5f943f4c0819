// Stand-in for SIPSorcery.Sys.Log: the library-wide logger the agent's Program sets through
// reflection (non-public static property Logger).
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery.Sys;

internal static class Log
{
    internal static ILogger Logger { get; set; } = NullLogger.Instance;
}
