using System.Diagnostics;

namespace WorkshopSuite.Services;

/// <summary>Writes the reports' progress and failures to the trace listeners (the debugger's output).</summary>
public static class Log
{
    public static void Info(string message) => Trace.TraceInformation(message);

    public static void Error(string message, Exception ex) => Trace.TraceError($"{message}: {ex}");
}
