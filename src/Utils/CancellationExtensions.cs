using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils.Timing;

namespace Google.Hpe.Utils;

public static class CancellationExtensions
{
    /// <summary>A new source that is cancelled when <paramref name="token"/> is.</summary>
    public static CancellationTokenSource CreateLinkedCancellationTokenSource(
        this CancellationToken token)
    {
        return CancellationTokenSource.CreateLinkedTokenSource(token);
    }

    /// <summary>
    /// Cancels <paramref name="source"/> after <paramref name="delay"/>, unless it has been
    /// cancelled or disposed by then.
    /// </summary>
    public static async Task CancelAfterAsync(
        this CancellationTokenSource source, IAsyncTimer asyncTimer, TimeSpan delay)
    {
        CancellationToken token = source.Token;
        try
        {
            await asyncTimer.Delay(delay, token).ConfigureAwait(false);
            source.Cancel();
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
