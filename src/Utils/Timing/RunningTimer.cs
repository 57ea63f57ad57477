using System.Diagnostics;

namespace Google.Hpe.Utils.Timing;

/// <summary>The time elapsed since the timer was started.</summary>
public readonly struct RunningTimer
{
    private readonly long _startTimestamp;

    internal RunningTimer(long startTimestamp)
    {
        _startTimestamp = startTimestamp;
    }

    public int ElapsedMilliseconds() =>
        (int)Stopwatch.GetElapsedTime(_startTimestamp).TotalMilliseconds;
}
