// Stand-in for the crash reporter of the game service, which uploads crash reports to a crash
// server that cannot be reached from here. It logs each report instead.
using System;
using Google.Play.Games.Logging;

namespace Google.Play.Games.CrashReport;

public sealed class CrashReporter : ICrashReporter
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    public void RecordSimulatedCrash(string name, Exception exception)
    {
        _log.Error($"simulated crash {name}: {exception}");
    }
}
