using System.Threading;

namespace Google.Play.Games.Observables;

public static class StandardSubscriptionMethods
{
    /// <summary>
    /// The current state of <paramref name="observable"/>, then each committed change, until
    /// <paramref name="ct"/> is cancelled.
    /// </summary>
    public static AsyncStateChangeEnumerable<T> AllChangesAsync<T>(
        this IAsyncObservable<T> observable, CancellationToken ct)
    {
        return new AsyncStateChangeEnumerable<T>(observable, ct);
    }
}
