using System;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils.Timing;

/// <summary>Measures time and waits for it.</summary>
public interface IAsyncTimer
{
    /// <summary>A timer that measures the time from now.</summary>
    RunningTimer StartTimer();

    /// <summary>Completes after <paramref name="delay"/>; cancelled with <paramref name="ct"/>.
    /// </summary>
    Task Delay(TimeSpan delay, CancellationToken ct);
}
