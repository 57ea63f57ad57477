/*
 * Routes an account's recorder log calls through a call-queuing logger that buffers them until it
 * has a target logger and an access token. The constructor creates the queue. Activation waits on
 * the logger-creator scope and the enclosing account scope, then creates the real RecorderLogger
 * and hands it to the queue. While active, each authenticated scope's access-token changes are fed
 * to the queue, and each non-empty token starts a call sequence. On invalidation, queued calls get
 * one unauthenticated start, and the queue is disposed if the scope never became active or the
 * account was removed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.CrashReport;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using JetBrains.Annotations;

namespace Google.Play.Games.Service.Recorder.Impl
{
    internal class AccountRecorderLogger : Scope, IRecorderLogger, IAsyncDisposable
    {
        private readonly Scoped<IRecorderLoggerCreator> _recorderLoggerCreatorScope;
        private readonly IAccountController _accountController;
        /// <summary>
        /// Held in an atomic reference so disposal can swap it to null with GetAndSet while other
        /// threads read it. The public forwarding methods treat null as disposed and skip the call.
        /// </summary>
        private AtomicReference<CallQueuingRecorderLogger> _callQueue;

        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// accountController is null-checked inside the base-constructor argument, which runs
        /// before this body, so it is stored below without a second check.
        /// </summary>
        public AccountRecorderLogger(
            Scoped<IRecorderLoggerCreator> recorderLoggerCreatorScope,
            IAccountController accountController,
            ICrashReporter crashReporter,
            IAsyncTimer asyncTimer
            ) : base(GetScopeName(Require.NotNull(accountController).Email))
        {
            _recorderLoggerCreatorScope = Require.NotNull(recorderLoggerCreatorScope);
            _accountController = accountController;
            _callQueue.Value = new CallQueuingRecorderLogger(crashReporter, asyncTimer);
        }
        
        private static string GetScopeName([NotNull] string email)
        {
            return "AccountRecorderLogger[" + PiiObfuscator.Obfuscate(email) + "]";
        }

        protected override async Task OnActivatingAsync()
        {
            // AddGuardiansAsync returns the creator, so the target cannot be built before the
            // creator scope has been guarded. Creation gets InvalidationToken, so invalidating
            // this scope cancels it.
            IRecorderLoggerCreator recorderLoggerCreator =
                await AddGuardiansAsync(_recorderLoggerCreatorScope);
            await AddGuardiansAsync(_accountController.GetEnclosingAccountScope());

            // It is ownership of _callQueue to call SetTarget
            var callQueue = _callQueue.Value;
            RecorderLogger target =
                await recorderLoggerCreator.CreateRecorderLoggerAsync(InvalidationToken);
            // The queue has no target until this point, so calls logged earlier stay queued.
            callQueue.SetTarget(target);
        }

        protected override async Task OnActiveAsync()
        {
            // Each pass waits for the next authenticated scope and observes its tokens until that
            // scope is invalidated, then waits for the next one.
            while (IsActive)
            {
                await _accountController.WaitForNextAuthenticatedScopeAsync(InvalidationToken);
                await WhenActive(_accountController.GetAuthenticatedScope())
                    .AsyncCall<IAuthenticatedAccountController>(ObserveAccessTokensAsync)
                    .WaitForInvalidationAsync();
            }
        }

        private async Task ObserveAccessTokensAsync(
            IAuthenticatedAccountController account,
            CancellationToken ct)
        {
            await foreach (var accessToken in account.ObservableAccessToken.AllChangesAsync(ct))
            {
                // Null or empty tokens are skipped, so the queue never receives a blank token and
                // no sequence is started for one.
                if (string.IsNullOrEmpty(accessToken)) continue;
                _log.Debug($"{Name} got new access token");

                // It is ownership of _callQueue to set and query the auth token and start the call-sequence.
                if (_callQueue.Value is { } callQueue)
                {
                    // The token is set before the pending check and the start, so the sequence
                    // started next sees the new token. Pending calls are checked before
                    // StartCallSequence, so the log line reflects the queue as it was before
                    // starting.
                    await Task.Run(() => callQueue.SetAuthToken(accessToken), ct);
                    var hadPendingCalls = callQueue.HasPendingCalls();
                    var callSequenceStarted = callQueue.StartCallSequence();
                    if (callSequenceStarted && hadPendingCalls)
                    {
                        _log.Info($"{Name} starting call sequence");
                    }
                }
            }
        }

        public void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails? recordDetails = null)
        {
            _callQueue.Value?.LogInstantEvent(eventCode, recordDetails);
        }

        /// <summary>
        /// After disposal this returns a fresh observable fixed at an empty string, so callers
        /// never get null.
        /// </summary>
        public IStateObservable<string> RecorderAuthToken =>
            _callQueue.Value?.RecorderAuthToken ?? new MutableObservable<string>("", null).AsStateObservable;

        public void LogDurationEvent(BattlestarEventCode eventCode, long durationMillis)
        {
            _callQueue.Value?.LogDurationEvent(eventCode, durationMillis);
        }

        public void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
        {
            _callQueue.Value?.IncrementHighFrequencyEvent(eventCode);
        }

        public void IncrementHighFrequencyEventWithDescriptor(
            BattlestarEventCode eventCode,
            long descriptorValue)
        {
            _callQueue.Value?.IncrementHighFrequencyEventWithDescriptor(eventCode, descriptorValue);
        }

        public bool MergeSummarizedMetric(BattlestarEventCode eventCode, RecordDetails recordDetails)
        {
            // Returns false once the queue has been cleared.
            return _callQueue.Value?.MergeSummarizedMetric(eventCode, recordDetails) ?? false;
        }

        public void IncrementSummarizedMetric(
            BattlestarEventCode eventCode,
            long metricValue,
            RecordDetails? recordDetails = null)
        {
            _callQueue.Value?.IncrementSummarizedMetric(eventCode, metricValue, recordDetails);
        }

        protected override async Task OnInvalidatedAsync(Task dependentInvalidationTask)
        {
            // If the scope never became active, no token was ever delivered, so the queue is
            // dropped at once without an upload attempt.
            if (!WasActive)
            {
                _callQueue.GetAndSet(null).Dispose();
                return;
            }

            var callQueue = _callQueue.Value;
            // This follows the same check-then-start order as ObserveAccessTokensAsync, but no new
            // token is set first.
            var hadPendingCalls = callQueue.HasPendingCalls();
            var sequenceStarted = callQueue.StartCallSequence();
            if (sequenceStarted && hadPendingCalls)
            {
                _log.Info(
                    $"{Name} best-effort uploading queued logs without authentication");
            }
            // Only account removal disposes the queue here; other invalidation reasons leave it in
            // place.
            if (FindInvalidationReason() is AccountRemovedReason)
            {
                await DisposeAsync();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Disposal is only allowed once the scope is invalidated. GetAndSet hands the queue to
            // exactly one caller, so later calls find null and do nothing.
            Check.True(IsInvalidated);

            CallQueuingRecorderLogger? callQueue = _callQueue.GetAndSet(null);
            if (callQueue != null) await Task.Run(callQueue.Dispose);
        }
    }
}
