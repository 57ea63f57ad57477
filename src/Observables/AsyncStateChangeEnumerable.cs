using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;

namespace Google.Play.Games.Observables;

/// <summary>
/// The states of an observable as an async stream: the current state, then each change, until
/// the token given at creation or at enumeration is cancelled, which ends the enumeration with
/// an <see cref="System.OperationCanceledException"/>.
/// </summary>
public sealed class AsyncStateChangeEnumerable<T> : IAsyncEnumerable<T>
{
    private readonly IAsyncObservable<T> _observable;
    private readonly CancellationToken _ct;

    public AsyncStateChangeEnumerable(IAsyncObservable<T> observable, CancellationToken ct)
    {
        _observable = observable;
        _ct = ct;
    }

    public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken ct = default)
    {
        return EnumerateAsync().GetAsyncEnumerator(ct);
    }

    private async IAsyncEnumerable<T> EnumerateAsync(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_ct, ct);
        Channel<T> states = Channel.CreateUnbounded<T>();
        using (_observable.Subscribe(state => states.Writer.TryWrite(state)))
        {
            while (true)
            {
                yield return await states.Reader.ReadAsync(cts.Token);
            }
        }
    }
}
