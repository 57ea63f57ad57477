using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils.Timing;

/// <summary>The <see cref="IAsyncTimer"/> of the program: the system's clock.</summary>
public sealed class AsyncTimer : IAsyncTimer
{
    public RunningTimer StartTimer() => new RunningTimer(Stopwatch.GetTimestamp());

    public Task Delay(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
}
