using System;

namespace Google.Play.Games.CrashReport;

/// <summary>Reports faults that the program survived as crash reports.</summary>
public interface ICrashReporter
{
    /// <summary>Records a crash report named <paramref name="name"/> for
    /// <paramref name="exception"/>, without crashing.</summary>
    void RecordSimulatedCrash(string name, Exception exception);
}
