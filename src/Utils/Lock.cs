using System;
using System.Threading;

namespace Google.Hpe.Utils;

/// <summary>
/// A monitor lock held until it is disposed: <c>using (Lock.On(obj)) { ... }</c>.
/// It is re-entrant, like the monitor it holds.
/// </summary>
public readonly struct Lock : IDisposable
{
    private readonly object _syncRoot;

    private Lock(object syncRoot)
    {
        _syncRoot = syncRoot;
    }

    public static Lock On(object syncRoot)
    {
        Monitor.Enter(Require.NotNull(syncRoot));
        return new Lock(syncRoot);
    }

    public void Dispose()
    {
        Monitor.Exit(_syncRoot);
    }
}
