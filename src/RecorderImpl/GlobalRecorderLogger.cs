/*
 * Forwards every recorder call to one current target: an internal call-queuing logger used while
 * no account is selected, or a valid account logger chosen through StartDispatchingCallsTo. On
 * activation the internal logger gets its target from the creator scope and its queue starts, so
 * calls made before then are held until that point. SwapTo changes the target under a lock; for an
 * account target it also starts two background tasks tied to a linked token. One task copies the
 * account's auth token changes into this instance's observable, and the other swaps back to the
 * internal logger when the account logger is invalidated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Utils.Timing;
using Google.Hpe.Utils;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using static Google.Play.Games.Observables.StandardSubscriptionMethods;

namespace Google.Play.Games.Service.Recorder.Impl;

/// <summary>
/// A logger with a permanent existence, which dispatches recorder calls to either its
/// own unauthenticated logger instance or to the authenticated logger instance for whichever
/// account is currently active.
/// </summary>
/// <remarks>It is thread safe</remarks>
internal class GlobalRecorderLogger : Scope, IRecorderLogger, IAsyncDisposable
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly Scoped<IRecorderLoggerCreator> _recorderLoggerCreatorScope;
    private readonly MutableObservable<string> _authToken = new MutableObservable<string>("");
    /// <summary>
    /// Lives as long as this instance and is the target whenever no valid account logger is
    /// selected.
    /// </summary>
    private readonly CallQueuingRecorderLogger _unauthenticatedLogger;

    /// <summary>
    /// The forwarding methods read this without taking the lock, so a call that races with a swap
    /// can reach either the old target or the new one.
    /// </summary>
    private IRecorderLogger _dispatchTarget;
    /// <summary>
    /// Cancelled when the current account target is replaced or invalidated, which stops that
    /// target's token copying and watcher; null while calls go to the internal logger.
    /// </summary>
    private CancellationTokenSource? _dispatchTargetOutdatedSource = null;

    public GlobalRecorderLogger(
        Scoped<IRecorderLoggerCreator> recorderLoggerCreatorScope,
        ICrashReporter crashReporter,
        IAsyncTimer asyncTimer)
    {
        _recorderLoggerCreatorScope = recorderLoggerCreatorScope.RequireNotNull();
        _unauthenticatedLogger = new CallQueuingRecorderLogger(crashReporter, asyncTimer);
        _dispatchTarget = _unauthenticatedLogger;
    }

    protected override async Task OnActivatingAsync()
    {
        IRecorderLoggerCreator recorderLoggerCreator =
            await AddGuardiansAsync(_recorderLoggerCreatorScope);
        // The created logger is bound to this scope's invalidation token, and the queue is started
        // only after the target is set, since StartCallSequence checks the target.
        _unauthenticatedLogger.SetTarget(
            await recorderLoggerCreator.CreateRecorderLoggerAsync(InvalidationToken));
        _unauthenticatedLogger.StartCallSequence();
    }

    internal void StartDispatchingCallsTo(AccountRecorderLogger? accountLogger)
    {
        // A null or invalid account logger falls back to the internal logger.
        SwapTo(accountLogger is { IsValid: true } ? accountLogger : null);
    }

    private object SyncRoot => _authToken.SyncRoot;

    /// <summary>
    /// Atomically swap the call target to which we dispatch all our recorder calls
    /// with the new target given. A <c>null</c> value means we should dispatch to
    /// our unauthenticated call queue.
    /// </summary>
    /// <param name="newDispatchTarget">The new target to which we should forward
    /// our calls. Null means we should dispatch to our unauthenticated call queue.
    /// </param>
    private void SwapTo(AccountRecorderLogger? newDispatchTarget)
    {
        IRecorderLogger newTarget;
        if (newDispatchTarget != null)
        {
            _log.Info($"dispatch target -> {newDispatchTarget.Name}");
            newTarget = newDispatchTarget;
        }
        else
        {
            _log.Info($"dispatch target -> unauthenticated logger");
            newTarget = _unauthenticatedLogger;
        }

        CancellationTokenSource? oldSource;
        CancellationTokenSource? newSource;
        using (Lock.On(SyncRoot))
        {
            // Selecting the current target again does nothing, so choosing the same account twice
            // starts no duplicate tasks.
            if (_dispatchTarget == newTarget)
            {
                return;
            }

            _dispatchTarget = newTarget;

            oldSource = _dispatchTargetOutdatedSource;
            // Cancelling the old source ends the previous account's token copying; its watcher
            // then wakes up but finds that the target has already changed.
            oldSource?.Cancel();
            oldSource?.Dispose();
            _dispatchTargetOutdatedSource = null;
 
            if (newDispatchTarget == null)
            {
                // Falling back publishes an empty token, because tokens are only copied from
                // account targets.
                _authToken.Commit("");
                return;
            }

            // Linked to the account logger's invalidation token, so it fires both when that logger
            // is invalidated and when a later swap cancels it.
            newSource = newDispatchTarget.InvalidationToken.CreateLinkedCancellationTokenSource();
            _dispatchTargetOutdatedSource = newSource;
        }

        // Both tasks start without being awaited and run until the new source is cancelled.
        CopyAuthTokensAsync(newDispatchTarget.RecorderAuthToken, newSource.Token);
        HandleCurrentDispatchTargetOutdatedAsync(
            newDispatchTarget, newSource.Token);
    }

    private async Task CopyAuthTokensAsync(
        IAsyncObservable<string> source, CancellationToken ct)
    {
        // Each change of the account's token is republished here until the token is cancelled.
        await foreach (string newStateValue in source.AllChangesAsync(ct))
        {
            _log.Debug($"Reflecting access token change");
            _authToken.Commit(newStateValue);
        }
    }

    private async Task HandleCurrentDispatchTargetOutdatedAsync(
        AccountRecorderLogger currentDispatchTarget,
        CancellationToken currentDispatchTargetOutdatedToken)
    {
        try
        {
            // Waits until the target is replaced or invalidated; cancellation is the normal way
            // out, so the exception is swallowed.
            await Task.Delay(Timeout.InfiniteTimeSpan, currentDispatchTargetOutdatedToken);
        }
        catch (OperationCanceledException)
        {
        }

        // Can race with dispatch swaps caused by another account's outdatedness; in which case we
        // don't want to undo their swap.
        using (Lock.On(SyncRoot))
        {
            if (_dispatchTarget == currentDispatchTarget)
            {
                SwapTo(null);
            }
        }
    }

    public void LogInstantEvent(
        BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
    {
        _dispatchTarget.LogInstantEvent(eventCode, recordDetails);
    }

    /// <inheritdoc />
    public IStateObservable<string> RecorderAuthToken => _authToken.AsStateObservable;

    public void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
    {
        _dispatchTarget.LogDurationEvent(eventCode, durationMillis);
    }

    public void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
    {
        _dispatchTarget.IncrementHighFrequencyEvent(eventCode);
    }

    public void IncrementHighFrequencyEventWithDescriptor(
        BattlestarEventCode eventCode, long descriptorValue)
    {
        _dispatchTarget.IncrementHighFrequencyEventWithDescriptor(eventCode, descriptorValue);
    }

    public bool MergeSummarizedMetric(
        BattlestarEventCode eventCode, RecordDetails recordDetails)
    {
        return _dispatchTarget.MergeSummarizedMetric(eventCode, recordDetails);
    }

    public void IncrementSummarizedMetric(
        BattlestarEventCode eventCode,
        long metricValue, RecordDetails? recordDetails = null)
    {
        _dispatchTarget.IncrementSummarizedMetric(eventCode, metricValue, recordDetails);
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // If the scope was never active, disposal stops after invalidation.
        Invalidate(null);
        if (!WasActive)
        {
            return;
        }

        SwapTo(null);
        // The internal logger's Dispose can block for up to 35 seconds while its queue drains, so
        // it runs on a pool thread instead of the caller's thread.
        await Task.Run(_unauthenticatedLogger.Dispose).ConfigureAwait(false);
    }
}
